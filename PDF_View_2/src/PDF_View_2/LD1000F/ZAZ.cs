using System;
using PPHttpWebSignMgr;

namespace PDF_View_2.LD1000F
{
    /// <summary>
    /// The PPLD1000F fingerprint reader (ZAZCom.dll, which comes with the hardware), opened as
    /// PPHttpWebSignMgr's InitialFPDevice opens it.
    /// </summary>
    public static class ZAZ
    {
        const int FP_IMAGE_X = 256;
        const int FP_IMAGE_Y = 288;

        static IntPtr hDevice = IntPtr.Zero;

        /// <summary>
        /// Tries the USB transport first, then UDISK.
        /// </summary>
        public static bool Init()
        {
            if (hDevice != IntPtr.Zero)
            {
                return true;
            }
            if (ZAZNative.ZAZOpenDeviceEx(ref hDevice, ZAZNative.DeviceType.USB, 0, 0, 2, 0) == 0 ||
                ZAZNative.ZAZOpenDeviceEx(ref hDevice, ZAZNative.DeviceType.UDISK, 0, 0, 2, 0) == 0)
            {
                return true;
            }
            // A handle left behind by a failed open is not taken for a live reader.
            if (hDevice != IntPtr.Zero)
            {
                ZAZNative.ZAZCloseDeviceEx(hDevice);
                hDevice = IntPtr.Zero;
            }
            return false;
        }

        public static void UnInit()
        {
            if (hDevice != IntPtr.Zero)
            {
                ZAZNative.ZAZCloseDeviceEx(hDevice);
                hDevice = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Waits up to the timeout for a finger and writes its image as a BMP file.
        /// </summary>
        public static bool CaptureImage(string bmpFilePath, uint timeoutMilliseconds)
        {
            if (hDevice == IntPtr.Zero)
            {
                return false;
            }
            // A positive answer means no finger yet: ask again until the timeout has passed.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            int result;
            while ((result = ZAZNative.ZAZGetImage(hDevice, timeoutMilliseconds)) > 0 && watch.ElapsedMilliseconds < timeoutMilliseconds)
            {
            }
            if (result != 0)
            {
                return false;
            }
            byte[] image = new byte[FP_IMAGE_X * FP_IMAGE_Y];
            int[] imageSize = new int[1];
            return ZAZNative.ZAZUpImage(hDevice, timeoutMilliseconds, image, imageSize) == 0 &&
                ZAZNative.ZAZImgData2BMP(image, bmpFilePath) == 0;
        }
    }
}
