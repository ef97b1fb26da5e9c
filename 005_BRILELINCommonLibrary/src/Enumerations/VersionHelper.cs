using System;
using System.Xml.Serialization;
using System.Windows.Forms;
using BRILELIN.Common.Library.Enumerations;


namespace BRILELIN.Common.Library.Enumerations
{
    public class VersionHelper
    {
        /// <summary>
        /// Set once when the type loads, so the file is always template\Version.xml in the
        /// program's startup folder.
        /// </summary>
        private static string localUrl = System.Windows.Forms.Application.StartupPath + @"\template\Version.xml";

        public static VersionInfo GetVersionInfo()
        {
            return null;
        }

        public static void SaveVersionInfo(VersionInfo data)
        {
        }

    }

}
