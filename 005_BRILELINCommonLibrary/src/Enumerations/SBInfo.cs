/*
 * Keeps process-wide static values shared by every caller, with no locking: OS version,
 * application version, IP, MAC and a list of ENTINFO entries.
 */
using System.Collections.Generic;
using BRILELIN.Application.DataObjects;
using BRILELIN.Common.Library;
namespace BRILELIN.Common.Library.Enumerations
{
    public class SBInfo
    {
        /// <summary>
        /// The strings start empty rather than null, so a read before any set returns "".
        /// </summary>
        private static string _OSVER = string.Empty;
        private static string _APPVER = string.Empty;
        private static string _IP = string.Empty;
        private static string _MAC = string.Empty;
        private static List<ENTINFO> _ENTLIST = new List<ENTINFO>();
        public static string OSVER
        {
            get { return _OSVER; }
            set { _OSVER = value; }
        }
        public static string APPVER
        {
            get { return _APPVER; }
            set { _APPVER = value; }
        }
        public static string IP
        {
            get { return _IP; }
            set { _IP = value; }
        }
        public static string MAC
        {
            get { return _MAC; }
            set { _MAC = value; }
        }
        /// <summary>
        /// The getter hands out the live list, so callers can add to it directly. The setter swaps
        /// the reference, and holders of the old list keep the old contents.
        /// </summary>
        public static List<ENTINFO> ENTLIST
        {
            get { return _ENTLIST; }
            set { _ENTLIST = value; }
        }
    }

    /// <summary>
    /// 企业列表中的一项（报文 RESPONSE_ENTINFO）。
    /// </summary>
    public class ENTINFO
    {
    }
}
