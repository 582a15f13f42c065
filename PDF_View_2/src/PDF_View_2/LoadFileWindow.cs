/*
 * Runs the app's startup and signing flow. On load it opens the LD1000 HID device through native
 * calls and polls until it reports connected. It reads the device's vendor, product, pressure,
 * axis ranges and serial into a DeviceInfo, then finds the attached display whose name matches
 * LD700_NAME and whose ID contains VID_NAME, and remembers that display's device name. If a USB
 * device with the given IDs is present, the ZAZ fingerprint module is also initialised. Signing
 * opens a MainWindow on that display and starts a BackgroundWorker that feeds it device packets;
 * closing that window, by finishing or aborting, unlocks the file buttons again.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using MediaBrush = System.Windows.Media.Brush;

using Forms = System.Windows.Forms;
using Path = System.IO.Path;
using System.ComponentModel;
using PDF_View_2.LD700;
using PDF_View_2.LD1000;
using Newtonsoft.Json;
using System.IO;
using System.Threading.Tasks;
using PDF_View_2.LD1000F;
using PdfiumViewer;
using Keys = System.Windows.Forms.Keys;
using Screen = System.Windows.Forms.Screen;
namespace PDF_View_2
{
    /// <summary>
    /// LoadFileWindow.xaml 的互動邏輯
    /// </summary>
    public partial class LoadFileWindow : Window
    {
        public const bool IsLD1000 = true;
        const string VID_NAME = "VID_17E9";
        const string LD700_NAME = "DisplayLink USB Device";
				const string MATOMO_NAME = "NASPS";
        const int MAX_RETRY = 30;

        /// <summary>
        /// Set once in LoadFileWindow_OnLoaded, only when the fingerprint USB device is found and
        /// ZAZ.Init succeeds; the private setter lets other classes read it while only this class
        /// changes it.
        /// </summary>
        public static bool UseZAZ { get; private set; } = false;

        /// <summary>
        /// The signing window of the current run: non-null from BtnSign_OnClick until
        /// PdfWindow_Closed clears it. The worker thread reads it to deliver packets, and OnClosing
        /// reads it to refuse closing while it is loaded.
        /// </summary>
        MainWindow pdfWindow;
        LogoWindow logoWindow;

        /// <summary>
        /// Filled by InitLD1000 (or InitLD700) and handed to each new MainWindow.
        /// </summary>
        DeviceInfo deviceInfo;
        /// <summary>
        /// Set by EnumDisplay to the matching display's device name and passed to LogoWindow and
        /// MainWindow; it stays null when no display matched.
        /// </summary>
        string screenDeviceName;
        /// <summary>
        /// Set by the abort button before the window is force-closed, so PdfWindow_Closed skips the
        /// cursor move and the result status; reset at the start of every sign.
        /// </summary>
        bool isAbort = false;
        /// <summary>
        /// Captured in OnLoaded and used by PdfWindow_Closed to read this window's DPI.
        /// </summary>
        IntPtr myHandle;

        /// <summary>
        /// Created on the first sign and reused for later runs.
        /// </summary>
        BackgroundWorker Ld1000Worker;

        public LoadFileWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Every failure returns before btnBrowseSource is enabled, so the user cannot start a run
        /// without a connected device. The status text is left as the failing step wrote it.
        /// </summary>
        private async void LoadFileWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            progress.Visibility = Visibility.Visible;

            // Awaited so the UI stays responsive during the retry delays inside InitLD1000.
            var connected = await InitLD1000();

            progress.Visibility = Visibility.Hidden;

            if (!connected) { return; }

            // The fingerprint device is optional: if it is absent, startup goes on without it, but
            // if it is present and fails to initialise, startup stops here.
            if (IsLD1000FExist())
            {
                if (!InitLD1000F()) { return; }
    
                UseZAZ = true;
            }

            logoWindow = new LogoWindow(screenDeviceName, null);
            logoWindow.Show();
            // The native handle is only valid once the window has been loaded, which is why it is
            // read here rather than in the constructor.
            myHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;

            btnBrowseSource.IsEnabled = true;
            UpdateStatus(PDF_View_2.Properties.Resources.MsgReady);
        }

        private void BtnBrowseSource_OnClick(object sender, RoutedEventArgs e)
        {
            using (var dlg = new Forms.OpenFileDialog())
            {
                dlg.Filter = PDF_View_2.Properties.Resources.FileFilter;
                dlg.Title = PDF_View_2.Properties.Resources.OpenFile;

                if (dlg.ShowDialog() == Forms.DialogResult.OK)
                {
                    Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_TRACE_LOG, "Selected source file=" + dlg.FileName);
                    tbSourceFile.Text = dlg.FileName;

                    try
                    {
                        // The default target sits beside the source with "-signed" appended, e.g.
                        // C:\docs\a.pdf gives C:\docs\a-signed.pdf. If this throws, the target box
                        // and buttons keep their previous state and a warning is shown.
                        string pdf_file = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName);
                        string pdf_directory_path = System.IO.Path.GetDirectoryName(dlg.FileName);
                        pdf_file += "-signed.pdf";
                        tbTargetFile.Text = System.IO.Path.Combine(pdf_directory_path, pdf_file);
                        btnBrowseTarget.IsEnabled = true;
                        btnSign.IsEnabled = true;
                        // A newly chosen source has no signed output yet, so viewing is disabled
                        // until a run saves one.
                        btnView.IsEnabled = false;
                        UpdateStatus(PDF_View_2.Properties.Resources.MsgClickStart);
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_ERROR, "BtnBrowseSource_OnClick() error: "+ex);
                        string strMessage = PDF_View_2.Properties.Resources.ERRID_NULL_OR_EMPTY_SOURCE_PDF_FILEPATH + ":\n" + dlg.FileName + "\n" + ex.Message;
                        MessageBox.Show(this, strMessage, PDF_View_2.Properties.Resources.WinTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
        }

        private void BtnBrowseTarget_OnClick(object sender, RoutedEventArgs e)
        {
            using (var dlg = new Forms.SaveFileDialog())
            {
                dlg.FileName = tbTargetFile.Text;
                dlg.Filter = PDF_View_2.Properties.Resources.FileFilter;
                dlg.Title = PDF_View_2.Properties.Resources.SaveFileTitle;

                if (dlg.ShowDialog() == Forms.DialogResult.OK)
                {
                    // Choosing the source file is rejected, so the signed PDF cannot overwrite
                    // it, and the target is left unchanged.
                    if (tbSourceFile.Text == dlg.FileName)
                    {
                        MessageBox.Show(this, PDF_View_2.Properties.Resources.SaveExistingFileError, PDF_View_2.Properties.Resources.WinTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_TRACE_LOG, "Selected target file=" + dlg.FileName);
                    tbTargetFile.Text = dlg.FileName;
                }
            }
        }

        /// <summary>
        /// The buttons locked here are unlocked only in PdfWindow_Closed. If the device check or
        /// the password check fails, nothing is locked and no window opens.
        /// </summary>
        private void BtnSign_OnClick(object sender, RoutedEventArgs e)
        {
            Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_TRACE_LOG, "BtnSign_OnClick()...");
            try
            {
                // The device is checked again because it may have been unplugged since startup; a
                // not-connected result stops the run and shows the return code.
                int rtn = LD1000.LD1000Native.GetDeviceStatus(out bool connected);
                if (!connected)
                {
                    Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_SERIOUS_ERROR, "LD1000Native.GetDeviceStatus() error=" + rtn.ToString());
                    UpdateStatus(PDF_View_2.Properties.Resources.LD1000InitialError + "(" + rtn.ToString() + ")");
                    return;
                }
            }
            catch (Exception ex)
            {
                UpdateStatus(PDF_View_2.Properties.Resources.LD700InitialError + ex.Message);
                return;
            }

            // Returns false when the file cannot be opened or the password prompt is cancelled; in
            // that case the method leaves the UI as it was. The password is null when the PDF has
            // none.
            if (!TryPdfPassword(tbSourceFile.Text, out string password)) { return; }

            isAbort = false;
            btnSign.IsEnabled = false;
            btnView.IsEnabled = false;
            btnBrowseSource.IsEnabled = btnBrowseTarget.IsEnabled = false;
            btnAbort.IsEnabled = true;
            pdfWindow = new MainWindow(screenDeviceName, deviceInfo, new PdfSign.SignParam { InputFile = tbSourceFile.Text, OutputFile = tbTargetFile.Text, Password = password });
            // Owning the window by the logo window keeps the signing window in front of it on the
            // device display.
            pdfWindow.Owner = logoWindow;
            // Subscribed before Show so the close that ends this run is always seen; the handler
            // unsubscribes itself.
            pdfWindow.Closed += PdfWindow_Closed;
            pdfWindow.Show();

            if (Ld1000Worker == null)
            {
                Ld1000Worker = new BackgroundWorker();
                Ld1000Worker.DoWork += Ld1000Worker_DoWork;
                Ld1000Worker.WorkerReportsProgress = true;
                Ld1000Worker.WorkerSupportsCancellation = true;
            }
            // RunWorkerAsync throws if the worker is already running, so a second sign leaves the
            // loop from the first run in place and just replaces pdfWindow.
            if (!Ld1000Worker.IsBusy) Ld1000Worker.RunWorkerAsync();      // start the worker thread

            UpdateStatus(PDF_View_2.Properties.Resources.MsgSigning);
            Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_TRACE_LOG, "BtnSign_OnClick()... done.");
        }

        /// <summary>
        /// isAbort is set before ForceClose, so the Closed handler that the close raises sees the
        /// abort and leaves the status at MsgAborted.
        /// </summary>
        private void BtnAbort_OnClick(object sender, RoutedEventArgs e)
        {
            btnAbort.IsEnabled = false;
            if (pdfWindow != null)
            {
                isAbort = true;
                pdfWindow.ForceClose(PdfSign.ErrorCode.Success);
                UpdateStatus(PDF_View_2.Properties.Resources.MsgAborted);
                Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_TRACE_LOG, "Aborted.");
            }
        }

        private void PdfWindow_Closed(object sender, EventArgs e)
        {
            // Each run creates a new MainWindow, so the handler is detached to avoid keeping the
            // closed one referenced.
            pdfWindow.Closed -= PdfWindow_Closed;

            Activate();     // 呼叫視窗變為最前端

            if (!isAbort)
            {
                // 將滑鼠移動到AP畫面的[解鎖文件]按鈕
                double factor = Win32.GetDpiForWindow(myHandle) / 96f;
                // WPF Left/Top are in device-independent units, while SetCursorPos takes physical
                // pixels, hence the scale by DPI/96. For example, at 144 DPI the factor is 1.5,
                // and Left=100 gives (100+30)*1.5=195.
                double moveX = ((Left + 30) * factor);//30
                double moveY = ((Top + 110) * factor);//110
                Win32.SetCursorPos((int)moveX, (int)moveY);

                // HasSaveFile tells a finished-and-saved run from one closed without saving; only
                // a saved run enables View.
                if (pdfWindow.HasSaveFile)
                {
                    btnView.IsEnabled = true;
                    UpdateStatus(PDF_View_2.Properties.Resources.MsgFinished);
                }
                else
                {
                    UpdateStatus(PDF_View_2.Properties.Resources.MsgFinishNotSaved);
                }
            }

            // Cleared so the worker stops forwarding packets and OnClosing no longer blocks on
            // this run.
            pdfWindow = null;
            btnSign.IsEnabled = true;
            btnBrowseSource.IsEnabled = btnBrowseTarget.IsEnabled = true;
            btnAbort.IsEnabled = false;
        }

        private void BtnView_OnClick(object sender, RoutedEventArgs e)
        {
            // The path is handed to Process.Start as is. A missing file gives a warning instead,
            // and so does any exception from starting it.
            if (File.Exists(tbTargetFile.Text))
            {
                try
                {
                    Process.Start(tbTargetFile.Text);
                }
                catch(Exception ex)
                {
                    MessageBox.Show(this, ex.ToString(), PDF_View_2.Properties.Resources.WinTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else
            {
                string strMessage = PDF_View_2.Properties.Resources.ERRID_NULL_OR_EMPTY_TARGET_PDF_FILEPATH + ":\n" + tbTargetFile.Text;
                MessageBox.Show(this, strMessage, PDF_View_2.Properties.Resources.WinTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// True if a present USB device has an instance ID containing both of these VID/PID
        /// strings.
        /// </summary>
        bool IsLD1000FExist()
        {
            return FindDevice("0453", "9005");
        }

        /// <summary>
        /// Returns true only when ZAZ.Init reports success; both a false result and an exception
        /// leave the fingerprint error in the status bar.
        /// </summary>
        bool InitLD1000F()
        {
            try
            {
                if (!ZAZ.Init())
                {
                    UpdateStatus(PDF_View_2.Properties.Resources.ErrorIdFingerprintInitFail);
                    return false;
                }
                return true;
            }
            catch(Exception ex)
            {
                UpdateStatus(PDF_View_2.Properties.Resources.ErrorIdFingerprintInitFail + "\n" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Opens the device, waits for it to report connected, then reads its details step by step,
        /// stopping at the first failure. openDevice and connection failures update the status bar,
        /// while failures to read details only write a log and leave the status at LD1000Initial.
        /// </summary>
        async Task<bool> InitLD1000()
        {
            Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_TRACE_LOG, "InitLD1000()...");
            try
            {
                // 作開啟 HID 裝置操作
                UpdateStatus(PDF_View_2.Properties.Resources.LD1000Initial);
                int rtn = LD1000.LD1000Native.openDevice();
                // openDevice signals success only by returning exactly 1; any other value is shown
                // in the status.
                if (rtn != 1)
                {
                    Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_SUB_FUNC, "openDevice() fail, return=" + rtn.ToString());
                    string strMessage = PDF_View_2.Properties.Resources.LD1000InitialError + "(" + rtn.ToString()+")";
                    UpdateStatus(strMessage);
                    return false;
                }

                bool connected = false;
                // Polls up to MAX_RETRY (30) times, 100 ms apart, so it waits about 3 seconds. It
                // stops early on connection, or when the call returns zero or less, which then
                // reports no device.
                for (int retryCount = 0; retryCount < MAX_RETRY; retryCount++)
                {
                    rtn = LD1000.LD1000Native.GetDeviceStatus(out connected);
                    if (rtn <= 0 || connected) { break; }
                    await Task.Delay(100);
                }
                if (!connected)
                {
                    Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_SUB_FUNC, "GetDeviceStatus() fail, return=" + rtn.ToString());
                    string strMessage = PDF_View_2.Properties.Resources.LD1000InitialError + PDF_View_2.Properties.Resources.ErrorIdNoDevice;
                    UpdateStatus(strMessage);
                    return false;
                }

                // The LD700 DeviceInfo type is reused to carry the LD1000's data to MainWindow.
                deviceInfo = new LD700.DeviceInfo();
                rtn = LD1000.LD1000Native.GetDeviceInfoString(GetDeviceInfoId.HW_GET_VENDOR, out string vendorName);
                if (rtn > 0)
                {
                    deviceInfo.VendorName = vendorName;
                }
                else
                {
                    Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_SUB_FUNC, "Get vendor name fail, return=" + rtn.ToString());
                    return false;
                }

                rtn = LD1000.LD1000Native.GetDeviceInfoString(GetDeviceInfoId.HW_GET_PRODUCT, out string productName);
                if (rtn > 0)
                {
                    deviceInfo.ProductName = productName;
                }
                else
                {
                    Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_SUB_FUNC, "Get product name fail, return=" + rtn.ToString());
                    return false;
                }

                rtn = LD1000.LD1000Native.GetDeviceInfoInt(GetDeviceInfoId.HW_GET_PRESSURE, out int pressure);
                if (rtn > 0)
                {
                    deviceInfo.PressureLevel = pressure;
                }
                else
                {
                    Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_SUB_FUNC, "Get pressure fail, return=" + rtn.ToString());
                    return false;
                }
                var axis = new LD1000.AXIS();
                // MonitorBounds holds the device's reported axis ranges, not screen pixels: the x
                // axis min/max go to left/right and the y axis min/max go to top/bottom. The same
                // AXIS struct is passed by ref to both calls.
                deviceInfo.MonitorBounds = new Win32.RECT();
                rtn = LD1000.LD1000Native.GetDeviceAxis(GetDeviceInfoId.HW_GET_AXIS_X, ref axis);
                if (rtn > 0)
                {
                    deviceInfo.MonitorBounds.left = axis.axMin;
                    deviceInfo.MonitorBounds.right = axis.axMax;
                }
                else
                {
                    Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_SUB_FUNC, "Get x axis fail, return=" + rtn.ToString());
                    return false;                }

                rtn = LD1000.LD1000Native.GetDeviceAxis(GetDeviceInfoId.HW_GET_AXIS_Y, ref axis);
                if (rtn > 0)
                {
                    deviceInfo.MonitorBounds.top = axis.axMin;
                    deviceInfo.MonitorBounds.bottom = axis.axMax;
                }
                else
                {
                    Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_SUB_FUNC, "Get y axis fail, return=" + rtn.ToString());
                    return false;                }

                rtn = LD1000.LD1000Native.GetDeviceInfoString(GetDeviceInfoId.HW_DEVICE_SERIAL, out string serial);
                if (rtn > 0)
                {
                    deviceInfo.serial = serial;
                }
                else
                {
                    Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_SUB_FUNC, "Get serial fail, return=" + rtn.ToString());
                    return false;
                }
                await Task.Delay(50);
                // The result of InitLD1000 is this result, which is true whenever display
                // enumeration does not throw, even if no display matched.
                bool ret = EnumDisplay(deviceInfo.vendorID, deviceInfo.productID);
                Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_TRACE_LOG, "InitLD1000()... done. Return=" + ret.ToString());
                return ret;
            }
            catch(Exception ex)
            {
                Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_ERROR, "InitLD1000() error: "+ex);
                UpdateStatus(PDF_View_2.Properties.Resources.LD1000InitialError + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// For the LD700 path, a return code of 0 means success, unlike the positive-means-success
        /// LD1000 calls; ErrorIdToMessage turns a failure code into the status text.
        /// </summary>
        bool InitLD700()
        {
            Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_TRACE_LOG, "InitLD700()...");
            try
            {
                int retCode = LD700Native.GetDeviceStatus();
                if (retCode != 0)
                {
                    Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_SERIOUS_ERROR, "LD700Native.GetDeviceStatus() error="+retCode.ToString());
                    UpdateStatus(PDF_View_2.Properties.Resources.LD700InitialError + ErrorId.ErrorIdToMessage(retCode));
                    return false;
                }

                deviceInfo = new DeviceInfo();
                retCode = LD700Native.GetDeviceInfo(ref deviceInfo);
                if (retCode != 0)
                {
                    Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_SERIOUS_ERROR, "LD700Native.GetDeviceInfo() error="+retCode.ToString());
                    UpdateStatus(PDF_View_2.Properties.Resources.LD700InitialError + ErrorId.ErrorIdToMessage(retCode));
                    return false;
                }

                bool ret = EnumDisplay(deviceInfo.vendorID, deviceInfo.productID);
                Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_TRACE_LOG, "InitLD700()... done. Return=" + ret.ToString());
                return ret;
            }
            catch(Exception ex)
            {
                Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_ERROR, "InitLD700() error: "+ex);
                UpdateStatus(PDF_View_2.Properties.Resources.LD700InitialError + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Walks display devices by index until EnumDisplayDevices returns false. Among displays
        /// attached to the desktop, each whose DeviceString equals LD700_NAME and whose DeviceID
        /// contains VID_NAME is logged with its current mode, and its name is stored. When several
        /// match, the last one wins.
        /// </summary>
        public bool EnumDisplay(ushort VID, ushort PID)
        {
            Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_TRACE_LOG, "EnumDisplay()...");
            string vidstr = "VID_" + VID.ToString("x");
            string pidstr = "PID_" + PID.ToString("x");

            Win32.DISPLAY_DEVICE lpDisplayDevice = new Win32.DISPLAY_DEVICE();
            // cb must hold the struct size before each call, so it is set here and again at the
            // end of every loop pass.
            lpDisplayDevice.cb = Marshal.SizeOf(lpDisplayDevice);

            try
            {
                uint dwFlags = 0;
                for (uint iDevNum = 0; Win32.EnumDisplayDevices(null, iDevNum, ref lpDisplayDevice, dwFlags); iDevNum++)
                {
                    if (lpDisplayDevice.StateFlags.HasFlag(Win32.DisplayDeviceStateFlags.AttachedToDesktop))
                    {
                        Console.WriteLine($"{iDevNum}, {lpDisplayDevice.DeviceName}, {lpDisplayDevice.DeviceString}, {lpDisplayDevice.StateFlags}, {lpDisplayDevice.DeviceID}, {lpDisplayDevice.DeviceKey}");
                        if (lpDisplayDevice.DeviceString == LD700_NAME && lpDisplayDevice.DeviceID.Contains(VID_NAME))
                        {
                            Console.WriteLine("Found LD700 at iDevNum=" + iDevNum.ToString() + " name=" + lpDisplayDevice.DeviceName);
                            Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_TRACE_LOG, "Found LD700 at iDevNum=" + iDevNum.ToString() + " name=" + lpDisplayDevice.DeviceName);

                            Win32.DEVMODE devMode = new Win32.DEVMODE();

                            // ENUM_CURRENT_SETTINGS reads the active mode; its position and size
                            // are only logged.
                            Win32.EnumDisplaySettings(lpDisplayDevice.DeviceName, Win32.ENUM_CURRENT_SETTINGS, ref devMode);

                            Console.WriteLine($"x={devMode.dmPositionX} y={devMode.dmPositionY} w={devMode.dmPelsWidth} h={devMode.dmPelsHeight}");
                            Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_TRACE_LOG, $"x={devMode.dmPositionX} y={devMode.dmPositionY} w={devMode.dmPelsWidth} h={devMode.dmPelsHeight}");
                            screenDeviceName = lpDisplayDevice.DeviceName;
                        }
                    }
                    lpDisplayDevice.cb = Marshal.SizeOf(lpDisplayDevice);
                }
                Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_TRACE_LOG, "EnumDisplay()... done.");
                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_ERROR, "EnumDisplay() error: "+ex);
                UpdateStatus(PDF_View_2.Properties.Resources.MsgDisplayError + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Resource strings may hold a literal backslash-n, which is turned into a real line break.
        /// Calls from the worker thread are marshalled to the UI thread with Invoke, which blocks
        /// the caller until the text is set.
        /// </summary>
        private void UpdateStatus(string status)
        {
            var str = status.Replace(@"\n", "\n");
            if (this.Dispatcher.CheckAccess())
            {
                tbStatus.Text = PDF_View_2.Properties.Resources.MsgStatus + str;
            }
            else
            {
                this.Dispatcher.Invoke(() => { tbStatus.Text = PDF_View_2.Properties.Resources.MsgStatus + str; });
            }
        }

        /// <summary>
        /// A plain open that succeeds returns true with a null password. Only a password-protected
        /// error leads to the prompt; any other failure returns false.
        /// </summary>
        private bool TryPdfPassword(string fileName, out string password)
        {
            password = null;

            try
            {
                var pdfDocument = PdfDocument.Load(fileName);
                if (pdfDocument != null)
                {
                    pdfDocument.Dispose();
                    return true;
                }

                return false;
            }
            catch (PdfException pdfex)
            {
                if (pdfex.Error == PdfiumViewer.PdfError.PasswordProtected && TryLoadPdfWithPassword(fileName, out password, false))
                {
                    return true;
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex);
            }
            return false;
        }

        /// <summary>
        /// Prompts for a password and tries it. Each wrong password calls this again with
        /// showWarning true, so the user is asked repeatedly until a password works or the dialog
        /// is cancelled, which returns false.
        /// </summary>
        private bool TryLoadPdfWithPassword(string fileName, out string password, bool showWarning)
        {
            password = null;
            var wndLoadPdf = new PasswordWindow(showWarning);
            wndLoadPdf.Owner = this;

            // 密碼檢查
            if (wndLoadPdf.ShowDialog() != true) { return false; }

            try
            {
                var pdfDocument = PdfDocument.Load(fileName, wndLoadPdf.Password);
                if (pdfDocument != null)
                {
                    pdfDocument.Dispose();
                    password = wndLoadPdf.Password;
                    return true;
                }
                return false;
            }
            catch (PdfException ex)
            {
                if (ex.Error == PdfiumViewer.PdfError.PasswordProtected)
                {
                    return TryLoadPdfWithPassword(fileName, out password, true);
                }
                Console.WriteLine(ex);
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex);
            }
            return false;
        }

        /// <summary>
        /// Closing is refused while a signing window is loaded, so the device is not closed under
        /// an active run.
        /// </summary>
        private void LoadFileWindow_OnClosing(object sender, CancelEventArgs e)
        {
            Console.WriteLine("Closing...");

            if (pdfWindow?.IsLoaded == true)
            {
                Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_NORMAL_LOG, "pdfWindow is loaded, will not close.");
                e.Cancel = true;
                return;
            }

            try
            {
                // ZAZ.UnInit runs even when no fingerprint device was set up. An exception from
                // CloseDevice skips it, but the logo window is closed either way.
                LD1000.LD1000Native.CloseDevice();
                ZAZ.UnInit();
            }
            catch { }
            logoWindow?.Close();
            Console.WriteLine("Closing... done.");
            Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_NORMAL_LOG, "App closed.");
        }

        /// <summary>
        /// Runs on a worker thread, pulling packet batches from the device and passing each one to
        /// the current signing window on that thread. A negative return or an exception ends the
        /// loop with Result false. While no window is open, packets are read and dropped.
        /// </summary>
        private void Ld1000Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The comparison with false also ends the loop if Ld1000Worker is null.
            while (Ld1000Worker?.CancellationPending == false)
            {
                PACKETS packets = new PACKETS();
                int rtn = 0;

                try
                {
                    rtn = LD1000.LD1000Native.getPackets(ref packets);
                }
                catch (Exception ex)
                {
                    e.Result = false;
                    e.Cancel = true;
                    Console.WriteLine(ex.ToString());
                    return;
                }

                if (rtn < 0)   // error
                {
                    e.Result = false;
                    e.Cancel = true;
                    Console.WriteLine("getPackets failed: "+rtn.ToString());
                    return;
                }

                pdfWindow?.HandleLD1000(packets);
            }
            Console.WriteLine("Ld1000Worker_DoWork cancel.");
        }

        /// <summary>
        /// Lists present devices of the "USB" enumerator across all setup classes and checks each
        /// instance ID, e.g. USB\VID_xxxx&amp;PID_yyyy\..., for both substrings. The match is
        /// case-sensitive. Exceptions are logged and give false.
        /// </summary>
        static bool FindDevice(string vid, string pid)
        {
            // The enumerator name is copied to unmanaged memory for the native call and freed in
            // finally.
            IntPtr classNameUnmanagedString = Marshal.StringToHGlobalAuto("USB");
            Guid guidDontCare = Guid.Empty;
            IntPtr hDevInfoSet = IntPtr.Zero;

            try
            {
                hDevInfoSet = Win32.SetupDiGetClassDevs(ref guidDontCare, classNameUnmanagedString, IntPtr.Zero, Win32.DIGCF_PRESENT|Win32.DIGCF_ALLCLASSES);
                Win32.SP_DEVINFO_DATA devInfoElement = new Win32.SP_DEVINFO_DATA();
                // cbSize must be set to the struct size or the enumeration call rejects the
                // struct.
                devInfoElement.cbSize = Marshal.SizeOf(devInfoElement);

                for (int i = 0; Win32.SetupDiEnumDeviceInfo(hDevInfoSet, i, ref devInfoElement); i++)
                {
                    StringBuilder devInstanceId = new StringBuilder(259);
                    int reqSize;
                    Win32.SetupDiGetDeviceInstanceId(hDevInfoSet, ref devInfoElement, devInstanceId, 259, out reqSize);

                    string str = devInstanceId.ToString();
                    string pidStr = "PID_" + pid;
                    string vidStr = "VID_" + vid;
                    if (str.Contains(pidStr) && str.Contains(vidStr))
                    {
                        return true;
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.WriteLog("LoadWindow", LOG_LEVEL.LL_ERROR, "FindDevice() error: "+ex);
            }
            finally
            {
                // Runs on every exit, including the early return on a match, so the device list
                // and the string are always released.
                Win32.SetupDiDestroyDeviceInfoList(hDevInfoSet);
                Marshal.FreeHGlobal(classNameUnmanagedString);
            }
            return false;
        }
    }
}
