using System;
using System.Windows;

namespace PPHttpWebSignMgr
{
    /// <summary>
    /// Holds logical/physical ratios for the primary screen, set only by GetDpiSetting and read as
    /// process-wide statics.
    /// </summary>
    public static class Util
    {
        public static double dpiXRatio = 1.0;
        public static double dpiYRatio = 1.0;

        public static double GetDpiXRatio()
        {
            return dpiXRatio;
        }

        public static double GetDpiYRatio()
        {
            return dpiYRatio;
        }

        public static void GetDpiSetting(Window wnd)
        {
            var osVersionInfo = System.Environment.OSVersion;
            // Scaling applies only when the OS reports 10.0; elsewhere both ratios stay 1.0.
            bool isWin10AndLater = ((osVersionInfo.Version.Major == 10) && (osVersionInfo.Version.Minor == 0));

            dpiXRatio = 1.0;
            dpiYRatio = 1.0;

            double logicalScreenWidth = SystemParameters.PrimaryScreenWidth;
            double physicalScreenWidth = GetPrimaryScreenPhysicalWidth();

            double logicalScreenHeight = SystemParameters.PrimaryScreenHeight;
            double physicalScreenHeight = GetPrimaryScreenPhysicalHeight();

            if (isWin10AndLater)
            {
                // For example, a 2560-pixel screen at 150% reports a logical width of 1706.67,
                // giving a ratio of about 0.667.
                dpiXRatio = logicalScreenWidth / physicalScreenWidth;
                dpiYRatio = logicalScreenHeight / physicalScreenHeight;
            }
        }

        public static int GetPrimaryScreenPhysicalWidth()
        {
            int HORZRES = 8;

            var hdc = ImportDll.CreateDC("DISPLAY", null, null, IntPtr.Zero);

            int HORZRES_value = ImportDll.GetDeviceCaps(hdc, HORZRES);
            ImportDll.DeleteDC(hdc);

            return HORZRES_value;
        }

        public static int GetPrimaryScreenPhysicalHeight()
        {
            // The physical width comes from HORZRES and the height from DESKTOPVERTRES, two
            // different measures.
            int DESKTOPVERTRES = 117;

            var hdc = ImportDll.CreateDC("DISPLAY", null, null, IntPtr.Zero);

            int VERTRES_value = ImportDll.GetDeviceCaps(hdc, DESKTOPVERTRES);
            ImportDll.DeleteDC(hdc);

            return VERTRES_value;
        }
    }
}
