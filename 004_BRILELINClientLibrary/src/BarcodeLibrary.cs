using System.Windows;
using System.Runtime.InteropServices;

namespace BRILELIN.Client.Library
{
    /// <summary>
    /// 二维码识别DLL
    /// </summary>
    public class BarcodeLibrary
    {
        /// <summary>
        /// 检查HIDUSB摄像头是否插入，成功返回1，失败则返回0
        /// </summary>
        [DllImport("ewmsoftdll.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool judgeHidCamera();

        /// <summary>
        /// 连接HIDUSB摄像头，成功返回1，失败则返回0
        /// </summary>
        [DllImport("ewmsoftdll.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool connectHidCamera();

        /// <summary>
        /// 设置摄像头补光灯状态
        /// </summary>
        [DllImport("ewmsoftdll.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool setCryz();

        /// <summary>
        /// 设置弱光补偿状态
        /// </summary>
        [DllImport("ewmsoftdll.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool setDwLight(bool b);
        /// <summary>
        /// //初始化EWMSOFT解码库
        /// </summary>
        [DllImport("ewmsoftdll.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool initDecodeLib();

        /// <summary>
        /// 初始化EWMSOFT视频库
        /// </summary>
        [DllImport("ewmsoftdll.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool initVedioLib();

        /// <summary>
        /// 释放EWMSOFT解码库资源
        /// </summary>
        [DllImport("ewmsoftdll.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool releaseDecodeLib();

        /// <summary>
        /// 释放EWMSOFT视频库资源
        /// </summary>
        [DllImport("ewmsoftdll.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool releaseVedioLib();

        /// <summary>
        /// 设置背光补偿
        /// </summary>
        [DllImport("ewmsoftdll.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool setBgLight(bool b);

        /// <summary>
        /// 获取条码|二维码
        /// </summary>
        [DllImport("ewmsoftdll.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool decodeHidCamera(bool decodeOper, byte[] bmpData, ref int decodelength, ref int codeID);

        /// <summary>
        /// 获取图像流数据
        /// </summary>
        [DllImport("ewmsoftdll.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool getBmpFromHidCamera(byte[] bmpData, ref int bmpLength);

        /// <summary>
        /// 关闭HIDUSB摄像头
        /// </summary>
        [DllImport("ewmsoftdll.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool closeHidCamera();

        /// <summary>
        /// Opens the HID camera: true only when a camera is plugged in, the decode and video
        /// libraries start and the camera connects; false when any of these fails or the camera
        /// library (ewmsoftdll.dll) is not installed.
        /// </summary>
        public static bool Open()
        {
            try
            {
                return judgeHidCamera() && initDecodeLib() && initVedioLib() && connectHidCamera();
            }
            catch (System.Exception exception) when (exception is System.DllNotFoundException || exception is System.EntryPointNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// Closes the camera and releases the decode and video libraries; true when all three
        /// succeed, false when one fails or the camera library is not installed.
        /// </summary>
        public static bool Close()
        {
            try
            {
                bool closed = closeHidCamera();
                bool decodeReleased = releaseDecodeLib();
                return releaseVedioLib() && closed && decodeReleased;
            }
            catch (System.Exception exception) when (exception is System.DllNotFoundException || exception is System.EntryPointNotFoundException)
            {
                return false;
            }
        }


        //发票信息对接库
        [DllImport("InvoiceAddonDll.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void RemoteFill(string pszBuyerName, string 
     pszBuyerTaxcode, string pszBuyerAddressPhone, string 
     pszBuyerBankNameAccount);
    }
}
