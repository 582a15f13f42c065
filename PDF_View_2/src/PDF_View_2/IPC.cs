/*
 * Declares Win32 interop for passing data between windows: the WM_COPYDATA message number, its
 * sequential-layout payload struct, and registration of named window messages.
 */
using System;
using System.Runtime.InteropServices;

namespace PDF_View_2
{
    class IPC
    {
        public const int WM_COPYDATA = 0x004A; 

        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        };

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern uint RegisterWindowMessage(string lpString);
    }
}
