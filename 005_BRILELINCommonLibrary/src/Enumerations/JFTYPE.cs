/*
 * Holds the payment methods as shared read-only key/value pairs, each pairing a string code "1" to
 * "3" with its label.
 */
using System.Runtime.CompilerServices;

namespace BRILELIN.Common.Library.Enumerations
{
    /// <summary>
    /// 缴费方式
    /// </summary>
    public class JFTYPE
    {
        public static readonly MyKeyValue FirstType = new MyKeyValue("1", "POS机刷卡");
        public static readonly MyKeyValue SecondType = new MyKeyValue("2", "支票");
        public static readonly MyKeyValue ThirdType = new MyKeyValue("3", "现金");
    }
}
