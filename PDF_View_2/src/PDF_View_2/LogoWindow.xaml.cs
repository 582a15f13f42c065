/*
 * Shows a borderless logo image across one named display. The constructor loads an optional first
 * logo, and LoadImage later replaces or clears it, mapping failures to ErrorCode values. When the
 * native window exists, OnSourceInitialized stores its handle, sets one extended style bit, and
 * places the window on the chosen screen. It sizes the window to the screen's working area through
 * WPF properties, then moves the native window to the full screen bounds. windowHandle and
 * windowRect are filled only at that point.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.IO;
using PdfSign;
using Window = System.Windows.Window;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;

namespace PDF_View_2
{
    public partial class LogoWindow : Window
    {
        /// <summary>
        /// Matched against Screen.DeviceName. An unknown name falls back to the first screen in
        /// Screen.AllScreens.
        /// </summary>
        private readonly string _deviceName;

        private IntPtr windowHandle;
        /// <summary>
        /// Full monitor bounds, including any taskbar area, captured when the handle is created.
        /// </summary>
        private Win32.RECT windowRect;

        /// <summary>
        /// The logo is optional. A path that does not exist, or a file that cannot be read as an
        /// image, leaves the image empty instead of failing.
        /// </summary>
        internal LogoWindow(string deviceName, string optionalLogoFile = null)
        {
            InitializeComponent();

            _deviceName = deviceName;

            if (optionalLogoFile != null)
            {
                if (File.Exists(optionalLogoFile))
                {
                    try
                    {
                        using (var stream = new FileStream(optionalLogoFile, FileMode.Open, FileAccess.Read))
                        {
                            var bitmap = new BitmapImage();
                            bitmap.BeginInit();
                            // OnLoad reads the file completely before the stream is disposed at
                            // the end of the using block.
                            bitmap.CacheOption = BitmapCacheOption.OnLoad;
                            bitmap.StreamSource = stream;
                            bitmap.EndInit();
                            this.logo.Source = bitmap;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLog("LogoWindow", LOG_LEVEL.LL_SUB_FUNC, "LogoWindow logo Exception: " + ex);
                    }
                }
            }
        }

        /// <summary>
        /// Must run after the native handle exists, which is why it handles SourceInitialized
        /// rather than running in the constructor.
        /// </summary>
        private void LogoWindow_OnSourceInitialized(object sender, EventArgs e)
        {
            var wndHelper = new WindowInteropHelper(this);
            windowHandle = wndHelper.Handle;

            // Read, OR and write back, so the window's other extended style bits are kept.
            int exStyle = (int) Win32.GetWindowLong(windowHandle, Win32.GWL_EXSTYLE);
            exStyle |= 0x00000080;
            Win32.SetWindowLong(windowHandle, Win32.GWL_EXSTYLE, (IntPtr) exStyle);

            Screen screen = ScreenHandler.GetScreenByName(_deviceName);

            Left = screen.WorkingArea.Left;
            Top = screen.WorkingArea.Top;
            Width = screen.WorkingArea.Width;
            Height = screen.WorkingArea.Height;

            windowRect = new Win32.RECT();
            windowRect.left = screen.Bounds.Left;
            windowRect.top = screen.Bounds.Top;
            windowRect.right = screen.Bounds.Right;
            windowRect.bottom = screen.Bounds.Bottom;

            // Overrides the working-area size set above with the full bounds in pixels. The final
            // false skips an immediate repaint.
            Win32.MoveWindow(windowHandle, screen.Bounds.Left, screen.Bounds.Top, screen.Bounds.Width, screen.Bounds.Height, false);
        }

        public ErrorCode LoadImage(string logoFile)
        {
            Logger.WriteLog("LogoWindow", LOG_LEVEL.LL_TRACE_LOG, "LoadImage path=" + logoFile);
            // A null, empty or missing path clears the logo and still counts as success.
            if (string.IsNullOrEmpty(logoFile) || !File.Exists(logoFile))
            {
                logo.Source = null;
                return ErrorCode.Success;
            }

            try
            {
                using (var stream = new FileStream(logoFile, FileMode.Open, FileAccess.Read))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                    logo.Source = bitmap;
                }

                return ErrorCode.Success;
            }
            catch (IOException ioe)
            {
                logo.Source = null;
                Logger.WriteLog("LogoWindow", LOG_LEVEL.LL_SERIOUS_ERROR, "LoadImage IOException: " + ioe.Message);
                return ErrorCode.IOException;
            }
            catch (InvalidOperationException ioe)
            {
                logo.Source = null;
                Logger.WriteLog("LogoWindow", LOG_LEVEL.LL_SERIOUS_ERROR, "LoadImage InvalidOperationException: " + ioe.Message);
                return ErrorCode.InvalidOperation;
            }
            catch (Exception ex)
            {
                logo.Source = null;
                Logger.WriteLog("LogoWindow", LOG_LEVEL.LL_SUB_FUNC, "LoadImage Exception: " + ex);
                return ErrorCode.OtherError;
            }
        }
    }
}
