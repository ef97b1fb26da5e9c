/*
 * Payload for a version message, carrying the local and server version strings and an update
 * status; Communication serializes it and wraps it with type SENDVERSION before encrypting it.
 */
namespace MutationPipeBRILELIN.Models
{
    public class VersionMessage
    {

        public VersionMessage()
        { }

        /// <summary>
        /// Arguments are stored exactly as given; updateStatus is not limited to the two documented
        /// values.
        /// </summary>
        public VersionMessage(string curVersion, string serverVersion, int updateStatus)
        {
            CurrentVersion = curVersion;
            ServerVersion = serverVersion;
            UpdateStatus = updateStatus;
        }

        /// <summary>
        /// 当前版本
        /// </summary>
        public string CurrentVersion { get; set; }

        /// <summary>
        /// 服务器版本
        /// </summary>
        public string ServerVersion { get; set; }

        /// <summary>
        /// 升级状态 （0：已完成 1更新中）
        /// </summary>
        public int UpdateStatus { get; set; }
    }
}
