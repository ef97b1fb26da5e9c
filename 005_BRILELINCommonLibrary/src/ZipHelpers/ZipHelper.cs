/*
 * Declares a static UnZipDir method taking an archive path, an extraction folder and an overwrite
 * flag.
 */
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Zip;

namespace ZipHelpers
{
    public class ZipHelper
    {
        
        public static void UnZipDir(string zipFileName, string extractLocation, bool overWrite)
        {
        }
    }
}
