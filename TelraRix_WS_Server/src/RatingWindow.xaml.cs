/*
 * Full-screen star rating window that places itself on the signing pad's display when that display
 * is found. The constructor runs EnumDisplay first, so the device name is known before
 * SourceInitialized positions the window, and then loads a photo from the application folder.
 * Clicking OK records the star value and closes with Success true. ForceClose closes with Success
 * left false and Rating left 0.
 */
using System;
using PDF_View_2;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Point = System.Windows.Point;
using Screen = System.Windows.Forms.Screen;

// ReSharper disable once CheckNamespace
namespace TelraRix_WS_Server
{
    /// <summary>
    /// RatingWindow.xaml 的互動邏輯
    /// </summary>
    public partial class RatingWindow
    {
        /// <summary>
        /// The first two names are tested together against an adapter. DEVICE_ID is tested against
        /// the id of a monitor attached to an adapter.
        /// </summary>
        private const string VID_NAME = "VID_17E9";
        private const string LD700_NAME = "DisplayLink USB Device";
        private const string DEVICE_ID = "REG1118";
        private const int WS_EX_TOOLWINDOW = 0x00000080;

        /// <summary>
        /// This stays null when no matching display is found, and GetScreenByName then falls back
        /// to the first screen.
        /// </summary>
        private string deviceName = null;
        private IntPtr windowHandle;

        public int Rating { get; private set; }
        public bool Success { get; private set; }

        public RatingWindow()
        {
            InitializeComponent();

            EnumDisplay();

            try
            {
                // read employee image
                var appPath = AppDomain.CurrentDomain.RelativeSearchPath ?? AppDomain.CurrentDomain.BaseDirectory;
                using (var stream = new FileStream(Path.Combine(appPath, "employee.png"), FileMode.Open, FileAccess.Read))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad makes the whole image load during EndInit, before the using disposes
                    // the stream. Without it the bitmap would try to read from a closed stream.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                    photo.Source = bitmap;
                }
            }
            catch (Exception e)
            {
                // A missing or unreadable image only leaves the photo empty; the window still
                // opens.
                Console.WriteLine(e);
            }
        }

        // Gets called when the Window is being created
        private void RatingWindow_OnSourceInitialized(object sender, EventArgs e)
        {
            // Get the window handle
            var interopHelper = new WindowInteropHelper(this);
            // The handle exists at this point because SourceInitialized fires after the native
            // window is created and before it is shown.
            windowHandle = interopHelper.Handle;

            // Change the extended window style to include WS_EX_TOOLWINDOW
            var ext = (int)Win32.GetWindowLong(windowHandle, Win32.GWL_EXSTYLE);
            // WS_EX_TOOLWINDOW keeps the window off the taskbar and out of Alt+Tab.
            ext |= WS_EX_TOOLWINDOW;
            Win32.SetWindowLong(windowHandle, Win32.GWL_EXSTYLE, (IntPtr)ext);

            var screen = GetScreenByName(deviceName);

            // These WPF properties are in device-independent units, while WorkingArea is in
            // pixels. MoveWindow below then sets the pixel Bounds directly, so the window covers
            // the whole screen, taskbar area included.
            Left = screen.WorkingArea.Left;
            Top = screen.WorkingArea.Top;
            Width = screen.WorkingArea.Width;
            Height = screen.WorkingArea.Height;

            Win32.MoveWindow(windowHandle, screen.Bounds.Left, screen.Bounds.Top, screen.Bounds.Width, screen.Bounds.Height, false);
        }

        private static Screen GetScreenByName(string deviceName)
        {
            var screens = Screen.AllScreens;
            foreach (var screen in screens)
            {
                if (screen.DeviceName == deviceName)
                    return screen;
            }

            // No match, a null name included, returns the first entry of AllScreens.
            return screens[0];
        }

        private bool EnumDisplay()
        {
            Logger.WriteLog("Server", LOG_LEVEL.LL_TRACE_LOG, "EnumDisplay()...");

            var d = new Win32.DISPLAY_DEVICE();
            // cb must hold the struct size before EnumDisplayDevices fills the struct.
            d.cb = Marshal.SizeOf(d);
            try
            {
                uint id;
                // Adapters are indexed from 0 until the call returns false.
                for (id = 0; Win32.EnumDisplayDevices(null, id, ref d, 0); id++)
                {
                    if (d.StateFlags.HasFlag(Win32.DisplayDeviceStateFlags.AttachedToDesktop))
                    {
                        if (d.DeviceString == LD700_NAME && d.DeviceID.Contains(VID_NAME))
                        {
                            Logger.WriteLog("Server", LOG_LEVEL.LL_TRACE_LOG, "Found LD1000 at iDevNum=" + id + " name=" + d.DeviceName);

                            var mode = new Win32.DEVMODE();
                            // The current mode is only logged, and the call's result is not
                            // checked.
                            Win32.EnumDisplaySettings(d.DeviceName, Win32.ENUM_CURRENT_SETTINGS, ref mode);
                            Logger.WriteLog("Server", LOG_LEVEL.LL_TRACE_LOG, string.Format("x={0} y={1} w={2} h={3}", mode.dmPositionX, mode.dmPositionY, mode.dmPelsWidth, mode.dmPelsHeight));

                            deviceName = d.DeviceName;
                            break;
                        }

                        // name keeps the adapter name because the next call overwrites d with the
                        // first monitor on that adapter.
                        var name = d.DeviceName;
                        if (Win32.EnumDisplayDevices(d.DeviceName, 0, ref d, 0))
                        {
                            Logger.WriteLog("PdfSignClient", LOG_LEVEL.LL_TRACE_LOG, "d2: name=" + d.DeviceName + " id=" + d.DeviceID + " key=" + d.DeviceKey + " string=" + d.DeviceString);
                            if (d.DeviceID.Contains(DEVICE_ID))
                            {
                                Logger.WriteLog("PdfSignClient", LOG_LEVEL.LL_TRACE_LOG, "Found LD1000 at iDevNum=" + id + " name=" + name + " id=" + d.DeviceID);

                                // On a monitor id match, the adapter name is kept and the method
                                // returns at once, skipping the closing log line.
                                deviceName = name;
                                return true;
                            }
                        }
                    }

                    // d is reused for both adapter and monitor queries, so its size is restored on
                    // each pass.
                    d.cb = Marshal.SizeOf(d);
                }

                Logger.WriteLog("Server", LOG_LEVEL.LL_TRACE_LOG, "EnumDisplay()... done.");

                // The method returns true whether or not a display was found; only an exception
                // gives false.
                return true;
            }
            catch (Exception e)
            {
                Logger.WriteLog("Server", LOG_LEVEL.LL_SERIOUS_ERROR, "EnumDisplay() error: " + e);

                return false;
            }
        }

        private void BtnOK_OnClick(object sender, RoutedEventArgs e)
        {
            Success = true;
            Rating = stars.RatingValue;
            Close();
        }

        public void ForceClose()
        {
            Close();
        }
    }
}
