using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PDF_View_2.LD1000
{
    /// <summary>
    /// Info ids of the pad driver's getDeviceInfo* exports (the DEVINFO_* values of
    /// PPHttpWebSignMgr's ImportDll); GetDeviceAxis serves the two axis ids from the pad's
    /// left-top and right-bottom corners.
    /// </summary>
    public enum GetDeviceInfoId
    {
        HW_GET_STATUS = 1,
        HW_GET_AXIS_X = 2,
        HW_GET_AXIS_Y = 3,
        HW_GET_PRESSURE = 4,
        HW_GET_VENDOR = 5,
        HW_GET_PRODUCT = 6,
        HW_GET_DRIVER_VERSION = 7,
        HW_DEVICE_SERIAL = 8
    }

    public enum MouseFlag
    {
        Off = 0
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PACKETS
    {
        public int X, Y, Press, Angle;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct AXIS
    {
        public int axMin;
        public int axMax;
    }

    /// <summary>
    /// The pad driver (easyPen.dll), which comes with the hardware. Every call returns the
    /// driver's result: 1 or more is success.
    /// </summary>
    public static class LD1000Native
    {
        const string DLL_NAME = "easyPen.dll";
        const int DEVINFO_AXIS_LEFT_TOP = 2;
        const int DEVINFO_AXIS_RIGHT_BOTTOM = 3;

        [StructLayout(LayoutKind.Sequential)]
        struct tagAXIS
        {
            public int x;
            public int y;
        }

        [DllImport(DLL_NAME)]
        public static extern int openDevice();

        [DllImport(DLL_NAME, EntryPoint = "closeDevice")]
        public static extern int CloseDevice();

        /// <summary>
        /// Returns 1 for a new packet; a negative value means the device is gone.
        /// </summary>
        [DllImport(DLL_NAME)]
        public static extern int getPackets(ref PACKETS stPackets);

        /// <summary>
        /// Off stops the pad from moving the system mouse on its own.
        /// </summary>
        [DllImport(DLL_NAME)]
        public static extern int SetPenMouse(MouseFlag nEnableMoveMouse);

        [DllImport(DLL_NAME)]
        static extern int getDeviceInfo(int nType, out IntPtr nResult);

        [DllImport(DLL_NAME)]
        static extern int getDeviceInfoString(int nType, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder str);

        [DllImport(DLL_NAME)]
        static extern int getDeviceInfoAXIS(int nType, out tagAXIS axis);

        /// <summary>
        /// Connected when the driver answers and its status reads 0, as PPHttpWebSignMgr waits for it.
        /// </summary>
        public static int GetDeviceStatus(out bool connected)
        {
            int rtn = GetDeviceInfoInt(GetDeviceInfoId.HW_GET_STATUS, out int status);
            connected = rtn > 0 && status == 0;
            return rtn;
        }

        public static int GetDeviceInfoInt(GetDeviceInfoId id, out int value)
        {
            int rtn = getDeviceInfo((int)id, out IntPtr result);
            value = result.ToInt32();
            return rtn;
        }

        public static int GetDeviceInfoString(GetDeviceInfoId id, out string value)
        {
            StringBuilder sb = new StringBuilder(260);
            int rtn = getDeviceInfoString((int)id, sb);
            value = sb.ToString();
            return rtn;
        }

        /// <summary>
        /// The X or Y range of the pad, from its left-top and right-bottom corners.
        /// </summary>
        public static int GetDeviceAxis(GetDeviceInfoId id, ref AXIS axis)
        {
            int rtn = getDeviceInfoAXIS(DEVINFO_AXIS_LEFT_TOP, out tagAXIS leftTop);
            if (rtn <= 0)
            {
                return rtn;
            }
            rtn = getDeviceInfoAXIS(DEVINFO_AXIS_RIGHT_BOTTOM, out tagAXIS rightBottom);
            axis.axMin = id == GetDeviceInfoId.HW_GET_AXIS_X ? leftTop.x : leftTop.y;
            axis.axMax = id == GetDeviceInfoId.HW_GET_AXIS_X ? rightBottom.x : rightBottom.y;
            return rtn;
        }

        /// <summary>
        /// The driver version number, high word major and low word minor.
        /// </summary>
        public static int GetDriverVersion(out uint major, out uint minor)
        {
            int rtn = GetDeviceInfoInt(GetDeviceInfoId.HW_GET_DRIVER_VERSION, out int version);
            major = (uint)version >> 16;
            minor = (uint)version & 0xFFFF;
            return rtn;
        }
    }
}
