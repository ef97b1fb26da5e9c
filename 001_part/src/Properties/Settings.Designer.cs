namespace 增值税电子普通发票软件.Properties {
    
    
    // 此类是通过 Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator
    // 类自动生成的
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://update.example:7001/UpgradeService.asmx")]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        public string 增值税电子普通发票软件_UpgradeSvc_UpgradeService {
            get {
                return ((string)(this["增值税电子普通发票软件_UpgradeSvc_UpgradeService"]));
            }
        }
    }
}
