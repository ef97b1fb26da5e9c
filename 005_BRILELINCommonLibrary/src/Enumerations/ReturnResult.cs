/*
 * Carries a code and a message as a pair of string properties. Both are null until set, and
 * nothing here checks or interprets their values.
 */
namespace BRILELIN.Common.Library.Enumerations
{
    public class ReturnResult
    {
        private string _returnCode;
        private string _returnInfo;
        public string ReturnCode
        {
            get { return _returnCode; }
            set { _returnCode = value; }
        }
        public string ReturnInfo
        {
            get { return _returnInfo; }
            set { _returnInfo = value; }
        }
    }
}
