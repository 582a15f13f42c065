using System;
using System.Runtime.InteropServices;

namespace PPHttpWebSignMgr
{
    public enum SENSOR {PS_ADSENSOR, PS_UARTSENSOR, PS_ADAuto, PS_SENSOR3, PS_SENSOR4, PS_SENSOR5, PS_SENSOR6, PS_SENSOR7, PS_SENSOR8, PS_SENSOR9 };

    public class ZAZNative
    {
        const string DLL_NAME = "ZAZCom.dll";

        /// <summary>
        /// Transports tried in order by InitialFPDevice.
        /// </summary>
        public enum DeviceType
        {
            USB = 0x01,    /*!< LD1000F III Series*/
            UDISK = 0x03
        };

        public enum LED
        {
            LED_RED   = 0x01,
            LED_GREEN = 0x02,
            LED_YELLOW= 0x03
        };

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int ZAZCloseDevice(uint p_pDevHandle);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int ZAZOpenDevice(int devscan, ref int phDevHandle);
        /// <summary>
        /// Returns 0 on success and fills the handle; the arguments after the type are used here
        /// only as fixed values.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int ZAZOpenDeviceEx(ref IntPtr phDevHandle, DeviceType deviceType, int devscan, int comNo, int baudrate, int comTimeOut);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int ZAZCloseDevice();
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, SetLastError =true)]
        public static extern int ZAZCloseDeviceEx(IntPtr pDevHandle);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int ZAZGetImage(int phDevHandle, uint p_uiMilliseconds);
        /// <summary>
        /// The IntPtr overloads are the ones used with the handle from ZAZOpenDeviceEx.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int ZAZGetImage(IntPtr phDevHandle, uint p_uiMilliseconds);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int ZAZUpImage(int phDevHandle, uint p_uiMilliseconds, [In, Out] byte[] p_pbImage, [In, Out] int[] p_piImageSize);
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int ZAZUpImage(IntPtr phDevHandle, uint p_uiMilliseconds, [In, Out] byte[] p_pbImage, [In, Out] int[] p_piImageSize);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int ZAZGenChar(int phDevHandle, uint p_uiMilliseconds, int p_iCharBufferID);
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int ZAZGenChar(IntPtr phDevHandle, uint p_uiMilliseconds, int p_iCharBufferID);

        /// <summary>
        /// The template buffer must hold FP_FEATURE_SIZE (512) bytes.
        /// </summary>
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int ZAZUpChar(int phDevHandle, uint p_uiMilliseconds, int p_iCharBufferID, [In, Out] byte[] p_pbTemplate, [In, Out] int[] p_piTemplateSize);
        [DllImport(DLL_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int ZAZUpChar(IntPtr phDevHandle, uint p_uiMilliseconds, int p_iCharBufferID, [In, Out] byte[] p_pbTemplate, [In, Out] int[] p_piTemplateSize);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int ZAZImgData2BMP([In, Out] byte[] p_pbBMP, string p_pbFilePath);

        [DllImport(DLL_NAME, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int ZAZMatch([In, Out] byte[] p_pbTemplate, [In, Out] byte[] p_pbTemplate2, int p_iTimeOut, [In, Out] ref int p_piScore);
    }
}
