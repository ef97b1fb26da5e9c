/*
 * Declares four native functions from GetPlaintInfoDLL.dll and exposes two static methods that
 * take an nsrsbh value and return an int, handing further results back through ref string
 * parameters.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace BRILELIN.Common.Library.Port
{
	public class FwsHelper
	{
		/// <summary>
		/// StringBuilder arguments are marshalled as writable ANSI buffers that the native function
		/// fills in place, so each builder must be created with enough capacity for the text
		/// written into it.
		/// </summary>
		[DllImport("GetPlaintInfoDLL.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "GetPlainInfoFunc", CharSet = CharSet.Ansi)]
		private static extern int GetPlainInfoFunc(string p0, string p1, StringBuilder p2, StringBuilder p3, StringBuilder p4, StringBuilder p5, StringBuilder p6, StringBuilder p7);

		[DllImport("GetPlaintInfoDLL.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CheckPlainInfoFunc", CharSet = CharSet.Ansi)]
		private static extern int CheckPlainInfoFunc(string p0, string p1, string p2, StringBuilder p3, StringBuilder p4, StringBuilder p5, StringBuilder p6, StringBuilder p7);

		[DllImport("GetPlaintInfoDLL.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "GetPlainInfoFunc2", CharSet = CharSet.Ansi)]
		private static extern int GetPlainInfoFunc2(string p0, StringBuilder p1);

		/// <summary>
		/// The trailing int is passed by value, unlike the seven StringBuilder buffers before it.
		/// </summary>
		[DllImport("GetPlaintInfoDLL.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ParsePlainInfoFunc", CharSet = CharSet.Ansi)]
		private static extern int ParsePlainInfoFunc(string p0, StringBuilder p1, StringBuilder p2, StringBuilder p3, StringBuilder p4, StringBuilder p5, StringBuilder p6, StringBuilder p7, int p8);

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static int PlainInfoFromFWS(string nsrsbh, ref string ptbm, ref string zcm, ref string sqm, ref string nsrmc, ref string zsmm, ref string msg)
		{
			return 0;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static int CheckPlainInfo(string nsrsbh, string zcm, ref string ptbm, ref string sqm, ref string nsrmc, ref string zsmm, ref string msg)
		{
			return 0;
		}
	}
}
