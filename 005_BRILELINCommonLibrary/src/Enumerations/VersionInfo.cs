/*
 * Holds the version number, description and server address that VersionHelper saves and loads.
 * Each property maps to an XML element of the same name.
 */
using System;
using System.Xml.Serialization;

namespace BRILELIN.Common.Library.Enumerations
{
    public class VersionInfo
    {
        /// <summary>
        /// All fields start null. XmlSerializer omits null elements when writing, so an empty
        /// record saves as an element with no children.
        /// </summary>
        private string _Version;
        private string _Description;
        private string _ServerUrl;
        /// <summary>
        /// 版本号
        /// </summary>
        [XmlElement]
        public string Version
        {
            get { return _Version; }
            set { _Version = value; }
        }
        /// <summary>
        /// 描述
        /// </summary>
        [XmlElement]
        public string Description
        {
            get { return _Description; }
            set { _Description = value; }
        }
        /// <summary>
        /// 服务器url
        /// </summary>
        [XmlElement]
        public string ServerUrl
        {
            get { return _ServerUrl; }
            set { _ServerUrl = value; }
        }
    }
}
