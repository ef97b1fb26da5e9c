/*
 * Reads and writes a VersionInfo record as XML in template\Version.xml under the program's startup
 * folder, so a saved version survives restarts.
 */
using System;
using System.Xml.Serialization;
using System.Windows.Forms;
using BRILELIN.Common.Library.Enumerations;


namespace BRILELIN.Common.Library.Enumerations
{
    public class VersionHelper
    {
        /// <summary>
        /// Fixed when the class is first used; the startup folder comes from Windows Forms.
        /// </summary>
        private static string localUrl = System.Windows.Forms.Application.StartupPath + @"\template\Version.xml";

        /// <summary>
        /// The saved version record; an empty record when the file does not exist yet.
        /// </summary>
        public static VersionInfo GetVersionInfo()
        {
            if (!System.IO.File.Exists(localUrl))
            {
                return new VersionInfo();
            }
            using (var stream = System.IO.File.OpenRead(localUrl))
            {
                // A malformed file makes Deserialize throw instead of falling back to an empty
                // record.
                return (VersionInfo)new XmlSerializer(typeof(VersionInfo)).Deserialize(stream);
            }
        }

        public static void SaveVersionInfo(VersionInfo data)
        {
            // Creates the template folder if it is missing; File.Create then overwrites any
            // earlier file.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(localUrl));
            using (var stream = System.IO.File.Create(localUrl))
            {
                new XmlSerializer(typeof(VersionInfo)).Serialize(stream, data);
            }
        }

    }

}
