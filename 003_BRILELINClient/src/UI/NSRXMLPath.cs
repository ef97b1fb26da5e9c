namespace BRILELIN.Client.UI
{
    /// <summary>
    /// 纳税人xmlpath配置实体类
    /// </summary>
    public class NSRXMLPath
    {
        /// <summary>
        /// ID
        /// </summary>
        public int ID
        {
            get;
            set;
        }


        /// <summary>
        /// Checkbox是否被勾选
        /// </summary>
        public bool IsChecked
        {
            // Plain auto-properties without change notification, so bound controls don't see
            // values changed in code.
            get;
            set;

        }
        /// <summary>
        /// 纳税人xml开ocx地址
        /// </summary>
        public string XMLPath
        {
            get;
            set;
        }

        /// <summary>
        /// 本地地址纳税人识别号
        /// </summary>
        public string BYZD1
        {
            get;
            set;

        }
    }
}
