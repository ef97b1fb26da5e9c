/*
 * Declares three PKCS7 routines exported by SOFC.dll and wraps them in static methods that take
 * XML content, alongside static string fields that every caller in the process shares.
 */
using BRILELIN.Common.Library.Port;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace BRILELIN.Common.Library
{
	public class CaEncryption
	{
		/// <summary>
		/// Private static, so there is one value per process, shared by every caller; it starts as
		/// an empty string rather than null.
		/// </summary>
		private static string caServicePtbm = "";

		private static string caServiceZcm = "";

		private static string caServiceSqm = "";

		private static string caServiceUkeyNo = "";

		/// <summary>
		/// Public static and mutable, so any code can read or overwrite it, and the change is
		/// visible to all later users.
		/// </summary>
		public static string virtualTax = "";

		public static string virtualPTBM = "";

		public static string virtualZCM = "";

		/// <summary>
		/// CharSet.Ansi marshals the string arguments as ANSI byte strings, and Cdecl must match
		/// the export's calling convention; a ref byte parameter passes a pointer, so giving the
		/// first element of a byte array lets the native side write into that array.
		/// </summary>
		[DllImport("SOFC.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "aisino_PKCS7_signedAndEnvelopedMulti", CharSet = CharSet.Ansi)]
		private static extern int SignedAndEnvelopedMulti(string p0, string p1, byte[] p2, int p3, string p4, byte[] p5, int p6, ref byte p7, ref int p8);

		[DllImport("SOFC.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "aisino_PKCS7_getLastError", CharSet = CharSet.Ansi)]
		private static extern int GetPkcs7LastError();

		/// <summary>
		/// Four ref byte and ref int pairs are declared, each giving the native code a writable
		/// location.
		/// </summary>
		[DllImport("SOFC.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "aisino_PKCS7_unpackMulti", CharSet = CharSet.Ansi)]
		private static extern int UnpackMulti(string p0, byte[] p1, int p2, string p3, byte[] p4, int p5, ref byte p6, ref int p7, ref byte p8, ref int p9, ref byte p10, ref int p11, ref byte p12, ref int p13);

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void InitCaService()
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string GetCaEncodeContent(string contentXml)
		{
			return null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string GetCaDecodeContent(string contentXml, bool zip = false)
		{
			return null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static string NormalizeContent(string o)
		{
			return null;
		}
	}
}
