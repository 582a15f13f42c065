using System.Runtime.InteropServices;

namespace PDF_View_2.LD700
{
    /// <summary>
    /// What the SDK knows of the pad: its names and serial, pressure levels, and the pen's axis
    /// ranges in MonitorBounds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DeviceInfo
    {
        public ushort vendorID;
        public ushort productID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string VendorName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string ProductName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string serial;
        public int PressureLevel;
        public Win32.RECT MonitorBounds;
    }

    /// <summary>
    /// The LD700 pad driver of the older model; only LoadFileWindow.InitLD700 names it.
    /// </summary>
    public static class LD700Native
    {
        [DllImport("LD700.dll")]
        public static extern int GetDeviceStatus();

        [DllImport("LD700.dll")]
        public static extern int GetDeviceInfo(ref DeviceInfo deviceInfo);
    }
}
