/*
 * Drives a signing pad that acts as both a pen digitizer and an extra display. Initialisation
 * opens the pad through LD1000Native, and for the LD1000F type also a second reader through ZAZ.
 * It then finds the pad's screen, shows a logo window there and starts a BackgroundWorker. The
 * worker polls pen packets, hands each to the open MainWindow and replays it as system mouse moves
 * and left-button presses on the pad's screen. PPLD1000_StartSign checks its inputs and opens one
 * MainWindow at a time, and SignEnd reports the result when that window closes. Fields such as
 * pdfWindow and isInited are shared between the caller's thread and the worker thread, and
 * PPLD1000_UnInitial tears everything down.
 */
using PDF_View_2;
using PDF_View_2.LD1000;
using PDF_View_2.LD1000F;
using PDF_View_2.LD700;
using System;
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;

namespace PdfSign
{
    /// <summary>
    /// Client for PP-LD1000 device
    /// </summary>
    public class PdfSignClient
    {
        #region Constant

        /// <summary>
        /// Matched as a substring of a display adapter's DeviceID, together with an exact
        /// DeviceString match on LD700_NAME, in the first test EnumDisplay makes for the pad's
        /// screen.
        /// </summary>
        private const string VID_NAME = "VID_17E9";
        private const string LD700_NAME = "DisplayLink USB Device";
        /// <summary>
        /// Used by the second test in EnumDisplay: matched as a substring of the DeviceID of the
        /// first monitor on an adapter, when the adapter test fails.
        /// </summary>
        private const string DEVICE_ID = "REG1118";
        /// <summary>
        /// InitLD1000 rejects any pad whose reported product name does not start with this prefix;
        /// InitLD1000Async has no such check.
        /// </summary>
        private const string PRODUCT_NAME = "PPLD1000";
        private const string VERSION = "1.0.6";
        /// <summary>
        /// Each wait loop in InitLD1000 and InitLD1000Async sleeps 100 ms between tries, so one
        /// loop waits at most about 30 × 100 ms = 3 seconds.
        /// </summary>
        private const int MAX_RETRY = 30;
        private const bool IS_TRIAL_VERSION = false;
        private readonly DateTime validateDate = new(2022, 6, 30);

        #endregion

        #region Fields

        /// <summary>
        /// Non-null while a sign session window is open; PPLD1000_StartSign returns Busy while it
        /// is set, and the worker thread reads it to forward pen packets.
        /// </summary>
        MainWindow pdfWindow;
        /// <summary>
        /// Created by ShowLogo on the pad's screen and kept until PPLD1000_UnInitial; it becomes
        /// the owner of each sign window.
        /// </summary>
        LogoWindow logoWindow;
        /// <summary>
        /// Filled by InitLD1000 or InitLD1000Async with the pad's names, pressure level, serial and
        /// digitizer axis range in MonitorBounds; StartLD1000Worker derives the scale factors from
        /// that range.
        /// </summary>
        DeviceInfo deviceInfo;
        /// <summary>
        /// Display device name of the pad's screen, set by EnumDisplay only when a match is found,
        /// and passed to the logo and sign windows and to ScreenHandler.
        /// </summary>
        string screenDeviceName;

        /// <summary>
        /// Checked by the public session calls and by the worker loop; the worker returns as soon
        /// as it reads false.
        /// </summary>
        bool isInited = false;
        /// <summary>
        /// Created once and reused across StartLD1000Worker calls until PPLD1000_UnInitial sets it
        /// to null.
        /// </summary>
        BackgroundWorker Ld1000Worker = null;
        DeviceType currentDeviceType = DeviceType.None;

        /// <summary>
        /// Press value of the previous packet; MoveMouse compares it with the current one to send
        /// one button down or up per transition. Being static, it is shared by every instance of
        /// this class.
        /// </summary>
        private static int lastP = 0;
        /// <summary>
        /// Set by StartLD1000Worker and read by MoveMouse on the worker thread: the digitizer's
        /// axis span and the virtual desktop's origin and size in pixels.
        /// </summary>
        private int digitizerWidth, digitizerHeight, allScreenLeft, allScreenTop, allScreenWidth, allScreenHeight;
        /// <summary>
        /// Pixel bounds of the pad's screen; MoveMouse scales digitizer coordinates into this
        /// rectangle.
        /// </summary>
        private Win32.RECT windowRect;
        /// <summary>
        /// Static so other classes can read it; set true only after InitZAZ succeeds for an
        /// LD1000F, and cleared by CloseOnFail and PPLD1000_UnInitial.
        /// </summary>
        internal static bool UseZAZ { get; private set; } = false;

        #endregion

        #region Event

        /// <summary>
        /// Raised when a sign window reports a save error, and raised again when the window closes,
        /// carrying the session id and either the final error code or the signature image.
        /// </summary>
        public event EventHandler<SignEndArgs> SignEnd;

        #endregion

        #region Method

        /// <summary>
        /// Initialize the PP-LD1000/1500 client.
        /// </summary>
        /// <param name="type">Device type, LD1000 or LD1500.</param>
        /// <param name="optionalLogo">Optional logo file path.</param>
        /// <returns>Error code.</returns>
        /// <remarks>
        /// If logo file is not exist, the default logo will be used.
        /// </remarks>
        public ErrorCode PPLD1000_Initial(DeviceType type,
            string optionalLogo = null)
        {
            Logger.WriteLog("PdfSignClient",
                LOG_LEVEL.LL_TRACE_LOG,
                "PPLD1000_Initial()...");

            // A second call while initialised is refused with AlreadyInitialized and leaves the
            // running session untouched, whereas PPLD1000_InitialAsync returns Success for the
            // same device type.
            if (isInited)
            {
                Logger.WriteLog("PdfSignClient",
                    LOG_LEVEL.LL_TRACE_LOG,
                    "Already initialized.");
                return ErrorCode.AlreadyInitialized;
            }

            // Opens the pad, waits for it to be ready, fills deviceInfo and looks up the pad's
            // screen name; any failure is passed to CloseOnFail so the half-opened device is
            // closed again.
            ErrorCode rtn = InitLD1000();

            if (rtn != ErrorCode.Success)
            {
                return CloseOnFail(rtn);
            }

            // Only the LD1000F type also opens the ZAZ reader; UseZAZ is set after InitZAZ
            // succeeds, so it is never true for a reader that failed to open.
            if (type == DeviceType.LD1000F)
            {
                rtn = InitZAZ();
                if (rtn != ErrorCode.Success)
                {
                    return CloseOnFail(rtn);
                }
                UseZAZ = true;
            }
            else
            {
                UseZAZ = false;
            }

            // If this or InitZAZ fails, the opened device and reader are closed and isInited stays
            // false, so the call can be retried.
            rtn = ShowLogo(optionalLogo);
            if (rtn != ErrorCode.Success)
            {
                return CloseOnFail(rtn);
            }

            // isInited is set only after everything succeeds, and before the worker starts: the
            // worker checks it in its loop and returns once it is false.
            currentDeviceType = type;
            isInited = true;

            // Computes the coordinate mapping from deviceInfo and the pad's screen, then starts
            // polling, so it must come after both are filled.
            StartLD1000Worker();

            Logger.WriteLog("PdfSignClient",
                LOG_LEVEL.LL_TRACE_LOG,
                "PPLD1000_Initial()... done.");

            return ErrorCode.Success;
        }

        /// <summary>
        /// Initialize the PP-LD1000/1500 client asynchronously.
        /// </summary>
        /// <param name="type">Device type, LD1000 or LD1500.</param>
        /// <param name="optionalLogo">Optional logo file path.</param>
        /// <returns>Error code.</returns>
        /// <remarks>
        /// If logo file is not exist, the default logo will be used.
        /// </remarks>
        public async Task<ErrorCode> PPLD1000_InitialAsync(DeviceType type,
            string optionalLogo = null)
        {
            Logger.WriteLog("PdfSignClient",
                LOG_LEVEL.LL_TRACE_LOG,
                "PPLD1000_InitialAsync()...");

            // With the same device type an already initialised client is treated as done and
            // returns Success; any other type returns DeviceUninitalized without touching the open
            // devices.
            if (isInited)
            {
                if (type == currentDeviceType)
                {
                    return ErrorCode.Success;
                }

                //unexpected error
                return ErrorCode.DeviceUninitalized;
            }

            // Unlike InitLD1000, this path skips the driver version log and the product name
            // check.
            ErrorCode rtn = await InitLD1000Async();

            if (rtn != ErrorCode.Success)
            {
                return CloseOnFail(rtn);
            }

            // Same LD1000F branch as in PPLD1000_Initial; from here on the sequence matches that
            // method step for step.
            if (type == DeviceType.LD1000F)
            {
                rtn = InitZAZ();
                if (rtn != ErrorCode.Success)
                {
                    return CloseOnFail(rtn);
                }
                UseZAZ = true;
            }
            else
            {
                UseZAZ = false;
            }

            rtn = ShowLogo(optionalLogo);
            if (rtn != ErrorCode.Success)
            {
                return CloseOnFail(rtn);
            }

            currentDeviceType = type;
            isInited = true;

            StartLD1000Worker();

            Logger.WriteLog("PdfSignClient",
                LOG_LEVEL.LL_TRACE_LOG,
                "PPLD1000_InitialAsync()... done.");

            return ErrorCode.Success;
        }

        /// <summary>
        /// Closes the pad and the reader that a failed initialisation opened, so a retry opens
        /// them afresh, and passes the failure on.
        /// </summary>
        private static ErrorCode CloseOnFail(ErrorCode rtn)
        {
            // Any exception from the close calls is swallowed, so the caller gets the original
            // failure code; if CloseDevice throws, ZAZ.UnInit is skipped.
            try
            {
                LD1000Native.CloseDevice();
                ZAZ.UnInit();
            }
            catch { }

            // Cleared here so a failed LD1000F start does not leave other classes reading the
            // reader as in use.
            UseZAZ = false;
            return rtn;
        }

        /// <summary>
        /// Show logo window.
        /// </summary>
        /// <param name="optionalLogo">Optional logo file path.</param>
        /// <returns></returns>
        private ErrorCode ShowLogo(string optionalLogo = null)
        {
            try
            {
                // A new logo window is created on each call and placed by screenDeviceName;
                // exceptions are turned into error codes so PPLD1000_Initial can close the devices
                // through CloseOnFail.
                logoWindow = new LogoWindow(screenDeviceName, optionalLogo);
                logoWindow.Show();

                return ErrorCode.Success;
            }
            catch (IOException e)
            {
                Logger.WriteLog("LogoWindow",
                    LOG_LEVEL.LL_SUB_FUNC,
                    $"ShowLogo IOException: {e.Message}");
                return ErrorCode.IOException;
            }
            catch (InvalidOperationException e)
            {
                Logger.WriteLog("PdfSignClient",
                    LOG_LEVEL.LL_SUB_FUNC,
                    $"ShowLogo InvalidOperationException: {e}");

                return ErrorCode.InvalidOperation;
            }
            catch (Exception e)
            {
                Logger.WriteLog("PdfSignClient",
                    LOG_LEVEL.LL_SUB_FUNC,
                    $"ShowLogo error: {e}");

                return ErrorCode.OtherError;
            }
        }

        /// <summary>
        /// Set logo image.
        /// </summary>
        /// <param name="optionalLogo">Optional logo file path.</param>
        /// <returns>Error code.</returns>
        /// <remarks>
        /// Must call PPLD1000_Initial() first, otherwise it will return DeviceUninitalized.
        /// </remarks>
        public ErrorCode PPLD1000_SetLogoImage(string optionalLogo = null)
        {
            Logger.WriteLog("PdfSignClient",
                LOG_LEVEL.LL_TRACE_LOG,
                "PPLD1000_SetLogoImage()");

            // Needs both the initialised flag and a pad that still reports connected; a
            // disconnected pad returns the code from GetLD1000Status.
            if (!isInited)
            {
                return ErrorCode.DeviceUninitalized;
            }

            ErrorCode rtn = GetLD1000Status();
            if (rtn != ErrorCode.Success)
            {
                return rtn;
            }

            try
            {
                // Reloads the image in the existing logo window instead of creating a new one.
                logoWindow.LoadImage(optionalLogo);

                return ErrorCode.Success;
            }
            catch (InvalidOperationException)
            {
                return ErrorCode.InvalidOperation;
            }
            catch (Exception e)
            {
                Console.WriteLine("ShowLogo error: " + e);

                return ErrorCode.OtherError;
            }
        }

        /// <summary>
        /// Start sign a PDF file.
        /// </summary>
        /// <param name="param">Sign parameters.</param>
        /// <returns>Error code.</returns>
        /// <remarks>
        /// See SignParam for more information.
        /// </remarks>
        public ErrorCode PPLD1000_StartSign(SignParam param)
        {
            // param must be non-null, because its SessionId is read here before any check.
            Logger.WriteLog("PdfSignClient",
                LOG_LEVEL.LL_TRACE_LOG,
                "PPLD1000_StartSign() session=" + param.SessionId.ToString());

            // Checks run in a fixed order and the first failure wins: initialised, pad connected,
            // no open session, input file present, output path not blank, output differs from
            // input, password accepted.
            if (!isInited)
            {
                return ErrorCode.DeviceUninitalized;
            }

            ErrorCode rtn = GetLD1000Status();
            if (rtn != ErrorCode.Success)
            {
                return rtn;
            }

            if (pdfWindow != null)
            {
                Logger.WriteLog("PdfSignClient",
                    LOG_LEVEL.LL_TRACE_LOG,
                    "Sign window is not null.");

                return ErrorCode.Busy;
            }

            if (!File.Exists(param.InputFile))
            {
                return ErrorCode.FileNotFound;
            }

            if (string.IsNullOrWhiteSpace(param.OutputFile))
            {
                return ErrorCode.SaveInvalidPath;
            }

            // This is an exact string comparison, so it only catches identical path strings.
            if (param.InputFile == param.OutputFile)
            {
                return ErrorCode.OutputFileConflict;
            }

            // Only a non-empty password is tried up front; a protected file passed without a
            // password is not checked here.
            if (!string.IsNullOrEmpty(param.Password))
            {
                Logger.WriteLog("PdfSignClient",
                    LOG_LEVEL.LL_TRACE_LOG,
                    "Trying password...");

                rtn = TryLoadPdfWithPassword(param.InputFile, param.Password);
                if (rtn != ErrorCode.Success)
                {
                    return rtn;
                }

                Logger.WriteLog("PdfSignClient",
                    LOG_LEVEL.LL_TRACE_LOG,
                    "Trying password... success.");
            }

            Logger.WriteLog("PdfSignClient",
                LOG_LEVEL.LL_TRACE_LOG,
                "Starting MainWindow...");

            try
            {
                // pdfWindow is set before Show, so the worker can forward packets to the window as
                // soon as it exists.
                pdfWindow = new MainWindow(screenDeviceName, deviceInfo, param);

                // In WPF an owned window stays in front of its owner, which keeps the sign window
                // above the logo on the pad's screen.
                pdfWindow.Owner = logoWindow;
                pdfWindow.SaveErrorEvent += PdfWindow_SaveErrorEvent;
                // Both handlers are removed again in PdfWindow_Closed, so a closed window keeps no
                // reference back to this client.
                pdfWindow.Closed += PdfWindow_Closed;
                pdfWindow.Show();

                return ErrorCode.Success;
            }
            catch (Exception e)
            {
                Logger.WriteLog("PdfSignClient",
                    LOG_LEVEL.LL_SUB_FUNC,
                    $"Starting MainWindow fail, error={e}");

                return ErrorCode.OtherError;
            }
        }

        /// <summary>
        /// Start to monitor the PP-LD1000 device.
        /// </summary>
        private void StartLD1000Worker()
        {
            //cal the scaling factor
            digitizerWidth = deviceInfo.MonitorBounds.right - deviceInfo.MonitorBounds.left;
            digitizerHeight = deviceInfo.MonitorBounds.bottom - deviceInfo.MonitorBounds.top;

            // The virtual-screen metrics cover all monitors together; mouse_event with
            // MOUSEEVENTF_VIRTUALDESK maps 0..65535 across this whole area, not only across the
            // primary screen.
            int virtualScreenX = Win32.GetSystemMetrics(Win32.SystemMetric.SM_XVIRTUALSCREEN);
            int virtualScreenWidth = Win32.GetSystemMetrics(Win32.SystemMetric.SM_CXVIRTUALSCREEN);
            int virtualScreenY = Win32.GetSystemMetrics(Win32.SystemMetric.SM_YVIRTUALSCREEN);
            int virtualScreenHeight = Win32.GetSystemMetrics(Win32.SystemMetric.SM_CYVIRTUALSCREEN);

            // The virtual desktop can start left of or above the primary screen, so MoveMouse
            // takes its origin off before scaling to its width and height.
            allScreenLeft = virtualScreenX;
            allScreenTop = virtualScreenY;
            allScreenWidth = virtualScreenWidth;
            allScreenHeight = virtualScreenHeight;


            //Prepare rectangle
            Screen tempScreen = ScreenHandler.GetScreenByName(screenDeviceName);
            // Pixel bounds of the pad's screen, looked up by name; Rectangle.Right and Bottom are
            // exclusive, which is why MoveMouse clamps y to bottom - 1.
            windowRect = new()
            {
                left = tempScreen.Bounds.Left,
                top = tempScreen.Bounds.Top,
                right = tempScreen.Bounds.Right,
                bottom = tempScreen.Bounds.Bottom
            };

            // A worker left from an earlier run is reused with its handlers; PPLD1000_UnInitial
            // sets the field to null, so the next initialisation builds a fresh one.
            if (Ld1000Worker == null)
            {
                Logger.WriteLog("PdfSignClient",
                    LOG_LEVEL.LL_TRACE_LOG,
                    "Ld1000Worker is null, create one.");

                Ld1000Worker = new BackgroundWorker() 
                { 
                    WorkerReportsProgress = true,
                    WorkerSupportsCancellation = true
                };

                Ld1000Worker.DoWork += Ld1000Worker_DoWork;
                Ld1000Worker.RunWorkerCompleted += Ld1000Worker_RunWorkerCompleted;
            }

            // A run that has not ended yet is left alone and no second run is queued, since
            // BackgroundWorker throws InvalidOperationException when RunWorkerAsync is called
            // while it is busy.
            if (Ld1000Worker.IsBusy == false)
            {
                Logger.WriteLog("PdfSignClient",
                    LOG_LEVEL.LL_TRACE_LOG,
                    "Ld1000Worker starting.");

                Ld1000Worker.RunWorkerAsync();
            }
            else
            {
                Logger.WriteLog("PdfSignClient",
                    LOG_LEVEL.LL_TRACE_LOG,
                    "Ld1000Worker is already running.");
            }
        }

        /// <summary>
        /// Forwards a save failure from the sign window straight to SignEnd, using the window's own
        /// arguments.
        /// </summary>
        private void PdfWindow_SaveErrorEvent(object sender, SignEndArgs e)
        {
            SignEnd?.Invoke(this, e);
        }

        private void PdfWindow_Closed(object sender, EventArgs e)
        {
            // Handlers are detached first, so this closed window cannot raise further events into
            // this client.
            pdfWindow.SaveErrorEvent -= PdfWindow_SaveErrorEvent;
            pdfWindow.Closed -= PdfWindow_Closed;

            var args = new SignEndArgs
            {
                ErrorCode = pdfWindow.Error,
                SessionId = pdfWindow.sessionId
            };

            // The window's error code is passed on unchanged unless it is Success; then a saved
            // signature adds its image file and data, and a window closed without saving reports
            // CloseNotSaved.
            if (pdfWindow.Error == ErrorCode.Success)
            {
                if (pdfWindow.HasSaveFile)
                {
                    args.ImageFile = pdfWindow.ImageFile;
                    args.ImageData = pdfWindow.ImageData;
                }
                else
                {
                    args.ErrorCode = ErrorCode.CloseNotSaved;
                }
            }

            // Cleared before SignEnd is raised, so a handler can call PPLD1000_StartSign at once
            // without getting Busy.
            pdfWindow = null;
            SignEnd?.Invoke(this, args);

            // Collecting, waiting for finalizers and collecting again also reclaims the objects
            // that the finalizers released, before this handler returns.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }

        /// <summary>
        /// Abort the current sign session.
        /// </summary>
        /// <returns>Result of abort.</returns>
        public ErrorCode PPLD1000_Abort()
        {
            Logger.WriteLog("PdfSignClient",
                LOG_LEVEL.LL_TRACE_LOG,
                "PPLD1000_Abort()");

            try
            {
                // With no open session this does nothing and still returns Success. If ForceClose
                // throws, the field is not cleared and the call returns OtherError.
                pdfWindow?.ForceClose(ErrorCode.Success);
                pdfWindow = null;

                return ErrorCode.Success;
            }
            catch (Exception e)
            {
                Logger.WriteLog("PdfSignClient",
                    LOG_LEVEL.LL_SUB_FUNC,
                    $"PPLD1000_Abort() fail, error={e}");

                return ErrorCode.OtherError;
            }
        }

        internal ErrorCode PPLD1000_ClearImageFiles()
        {
            try
            {
                // Each folder is removed with all its contents and a missing folder is skipped;
                // the first failure stops the method before the other folder is tried.
                if (Directory.Exists(ImageIE.SignImagePath))
                {
                    Directory.Delete(ImageIE.SignImagePath, true);
                }
                if (Directory.Exists(ImageIE.TempPath))
                {
                    Directory.Delete(ImageIE.TempPath, true);
                }

                Logger.WriteLog("PdfSignClient",
                    LOG_LEVEL.LL_TRACE_LOG,
                    "PPLD1000_ClearImageFiles() success.");

                return ErrorCode.Success;
            }
            catch (IOException e)
            {
                Logger.WriteLog("PdfSignClient",
                    LOG_LEVEL.LL_SUB_FUNC,
                    $"PPLD1000_ClearImageFiles() IOException={e}");

                return ErrorCode.IOException;
            }
            catch (Exception e)
            {
                Logger.WriteLog("PdfSignClient",
                    LOG_LEVEL.LL_SUB_FUNC,
                    $"PPLD1000_ClearImageFiles() error={e}");

                return ErrorCode.OtherError;
            }
        }

        /// <summary>
        /// Uninitialize the PP-LD1000 client.
        /// </summary>
        /// <returns>Error code.</returns>
        public ErrorCode PPLD1000_UnInitial()
        {
            Logger.WriteLog("PdfSignClient",
                LOG_LEVEL.LL_TRACE_LOG,
                "PPLD1000_UnInitial()");

            //close pdf window
            PPLD1000_Abort();

            try
            {
                // CancelAsync only flags the worker; its loop notices on the next pass, or when
                // isInited turns false below.
                Ld1000Worker?.CancelAsync();

                // Exceptions from closing are swallowed so the file and window cleanup below still
                // runs; if CloseDevice throws, ZAZ.UnInit is skipped.
                LD1000Native.CloseDevice();

                ZAZ.UnInit();
            }
            catch { }

            // Its error code is ignored; this method reports Success whether or not the folders
            // were removed.
            PPLD1000_ClearImageFiles();

            logoWindow?.Close();
            logoWindow = null;

            // Dropping the reference makes the next StartLD1000Worker create a new worker instead
            // of reusing this one, whose loop may still be ending.
            Ld1000Worker = null;

            UseZAZ = false;
            // These steps run even when the client was never initialised, so repeated calls each
            // return Success.
            isInited = false;
            return ErrorCode.Success;
        }

        private void Ld1000Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            Logger.WriteLog("PdfSignClient",
                LOG_LEVEL.LL_TRACE_LOG,
                "Ld1000Worker_DoWork()...");

            try
            {
                Logger.WriteLog("PdfSignClient",
                    LOG_LEVEL.LL_TRACE_LOG,
                    "SetPenMouse()...");

                // A failure of SetPenMouse(MouseFlag.Off) is only logged, and polling starts
                // anyway.
                LD1000Native.SetPenMouse(MouseFlag.Off);

                Logger.WriteLog("PdfSignClient",
                    LOG_LEVEL.LL_TRACE_LOG,
                    "SetPenMouse()... done.");
            }
            catch (Exception ee)
            {
                Logger.WriteLog("PdfSignClient",
                    LOG_LEVEL.LL_MAIN_FUNC,
                    "SetPenMouse() error: " + ee);
            }

            // Loops until this worker is cancelled. It checks its own worker, not the field, so a
            // worker cancelled by PPLD1000_UnInitial ends even after a new one took the field.
            while (!((BackgroundWorker)sender).CancellationPending)
            {
                //check if exit sign window, but the thread is not exit
                if (!isInited)
                {
                    return;
                }
                // The worker also ends when PPLD1000_UnInitial has dropped the worker reference.
                if (Ld1000Worker == null)
                {
                    return;
                }

                // Each pass reads one packet. A thrown exception or a negative return sets
                // e.Result to GetPackageError and ends the worker, and RunWorkerCompleted then
                // closes any open sign window with that code.
                PACKETS packets = default;
                int rtn;
                try
                {
                    rtn = LD1000Native.getPackets(ref packets);
                }
                catch (Exception ex)
                {
                    e.Result = ErrorCode.GetPackageError;
                    Logger.WriteLog("PdfSignClient",
                        LOG_LEVEL.LL_MAIN_FUNC,
                        "getPackets() error: " + ex);
                    return;
                }

                if (rtn < 0)
                {
                    e.Result = ErrorCode.GetPackageError;
                    Logger.WriteLog("PdfSignClient",
                        LOG_LEVEL.LL_SUB_FUNC,
                        "getPackets() failed: " + rtn);
                    return;
                }

                // Read once: the UI thread may clear the field when the sign window closes.
                pdfWindow?.HandleLD1000(packets);

                //Set cursor position on virtual display
                MoveMouse(packets.X, packets.Y, packets.Press);
            }

            Logger.WriteLog("PdfSignClient",
                LOG_LEVEL.LL_TRACE_LOG,
                "Ld1000Worker_DoWork()... done.");
        }

        private void Ld1000Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // BackgroundWorker raises this on the synchronization context captured by
            // RunWorkerAsync. A normal end leaves e.Result null, and an exception escaping DoWork
            // arrives as e.Error; neither reaches the close branch, so only getPackets failures
            // close the sign window here.
            if (!e.Cancelled && e.Error == null)
            {
                var rtn = e.Result;
                if (rtn is ErrorCode)
                {
                    var result = (ErrorCode)rtn;
                    Logger.WriteLog("PdfSignClient",
                        LOG_LEVEL.LL_SUB_FUNC,
                        "Ld1000Worker_RunWorkerCompleted() code=" + result);

                    // The failure code is handed to ForceClose, and the field is cleared so a new
                    // session can start.
                    if (result != ErrorCode.Success)
                    {
                        pdfWindow?.ForceClose(result);
                        pdfWindow = null;
                    }
                }
            }
        }

        /// <summary>
        /// Maps one digitizer sample to the pad's screen, then to the 0..65535 absolute range of
        /// the virtual desktop, and turns changes in the press value into left-button events.
        /// </summary>
        private void MoveMouse(int x, int y, int p)
        {
            //move mouse to screen
            x = x * (windowRect.right - windowRect.left) / digitizerWidth;
            // Example: a 4096 × 2560 digitizer span and a pad screen at left 1920, top 0, size
            // 1280 × 800 map x = 2048 to 2048 × 1280 / 4096 = 640 and y = 1280 to 1280 × 800 /
            // 2560 = 400. The offset below makes that 2560, 400. Multiplying before dividing keeps
            // precision in integer arithmetic.
            y = y * (windowRect.bottom - windowRect.top) / digitizerHeight;
            x += windowRect.left;
            y += windowRect.top;

            // Bottom is exclusive, so y is clamped to the last pixel row of the pad's screen.
            if (y > windowRect.bottom - 1)
            {
                y = windowRect.bottom - 1;
            }
            // allScreenWidth and allScreenHeight are set in StartLD1000Worker, so MoveMouse must
            // only run after that method has filled them.
            uint absolutePositionMouseX = (uint)((x - allScreenLeft) * 65536 / allScreenWidth);
            // Continuing the example with a virtual desktop at 0,0 of size 3200 × 800: x = 2560
            // gives 2560 × 65536 / 3200 = 52428, and y = 400 gives 400 × 65536 / 800 = 32768.
            uint absolutePositionMouseY = (uint)((y - allScreenTop) * 65536 / allScreenHeight);

            try
            {
                // Every sample moves the pointer first; a button event follows only when the press
                // value crosses zero.
                Win32.mouse_event(Win32.MouseEventFlags.MOUSEEVENTF_MOVE |
                    Win32.MouseEventFlags.MOUSEEVENTF_VIRTUALDESK |
                    Win32.MouseEventFlags.MOUSEEVENTF_ABSOLUTE,
                    absolutePositionMouseX, absolutePositionMouseY, 0, 0);

                // A non-zero to zero change sends a left button release, and a zero to non-zero
                // change sends a press; samples with an unchanged state only move the pointer.
                if (lastP != 0 && p == 0)
                {
                    Win32.mouse_event(Win32.MouseEventFlags.MOUSEEVENTF_LEFTUP |
                    Win32.MouseEventFlags.MOUSEEVENTF_VIRTUALDESK |
                    Win32.MouseEventFlags.MOUSEEVENTF_ABSOLUTE,
                    absolutePositionMouseX, absolutePositionMouseY, 0, 0);

                    Logger.WriteLog("PdfSignClient",
                        LOG_LEVEL.LL_TRACE_LOG,
                        string.Format("Mouse up at {0},{1}", x, y));
                }
                else if (lastP == 0 && p != 0)
                {
                    Win32.mouse_event(Win32.MouseEventFlags.MOUSEEVENTF_LEFTDOWN |
                        Win32.MouseEventFlags.MOUSEEVENTF_VIRTUALDESK |
                        Win32.MouseEventFlags.MOUSEEVENTF_ABSOLUTE,
                        absolutePositionMouseX, absolutePositionMouseY, 0, 0);

                    Logger.WriteLog("PdfSignClient",
                        LOG_LEVEL.LL_TRACE_LOG,
                        string.Format("Mouse down at {0},{1}", x, y));
                }
            }
            catch (Exception e)
            {
                Logger.WriteLog("PdfSignClient",
                    LOG_LEVEL.LL_MAIN_FUNC,
                    $"MoveMouse error: {e}");
            }

            // Updated even after a failed mouse_event, so the next sample is compared against this
            // packet's press value.
            lastP = p;
        }

        /// <summary>
        /// Get version of this SDK.
        /// </summary>
        /// <returns>SDK version</returns>
        public string PPLD1000_GetVersion()
        {
            // Returns the constant built into this client; it needs no device and no
            // initialisation.
            return VERSION;
        }

        /// <summary>
        /// Get the serial number of the PP-LD1000 device.
        /// </summary>
        /// <returns></returns>
        public string PPLD1000_GetSerial()
        {
            // Returns null when the client is not initialised, when the pad reports not connected,
            // when the read returns zero or less, or when the call throws. The serial is read from
            // the device on each call, not from deviceInfo.
            if (!isInited)
            {
                return null;
            }

            if (GetLD1000Status() != ErrorCode.Success)
            {
                return null;
            }

            try
            {
                int rtn = LD1000Native.GetDeviceInfoString(
                    GetDeviceInfoId.HW_DEVICE_SERIAL, out string serialNo);

                if (rtn > 0)
                {
                    return serialNo;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                Logger.WriteLog("PdfSignClient",
                    LOG_LEVEL.LL_SUB_FUNC,
                    $"PPLD1000_GetSerial() error: {e}");
                return null;
            }
        }

        private ErrorCode InitLD1000()
        {
            Logger.WriteLog("PdfSignClient",
                LOG_LEVEL.LL_TRACE_LOG,
                "InitLD1000()...");

            try
            {
                // openDevice must return exactly 1; any other value ends initialisation with
                // DeviceOpenFail.
                int rtn = LD1000Native.openDevice();
                if (rtn != 1)
                {
                    Logger.WriteLog("PdfSignClient",
                        LOG_LEVEL.LL_SUB_FUNC,
                        "openDevice() fail, return=" + rtn);

                    return ErrorCode.DeviceOpenFail;
                }

                //try to get device status 
                bool isDeviceConnected = false;
                // Polls until the pad reports connected, or stops early when GetDeviceStatus
                // itself returns zero or less; only the connected flag is judged afterwards.
                for (int retryCount = 0; retryCount < MAX_RETRY; retryCount++)
                {
                    rtn = LD1000Native.GetDeviceStatus(out isDeviceConnected);
                    if (rtn <= 0 || isDeviceConnected)
                    {
                        break;
                    }

                    System.Threading.Thread.Sleep(100);
                }

                if (!isDeviceConnected)
                {
                    Logger.WriteLog("PdfSignClient",
                        LOG_LEVEL.LL_SUB_FUNC,
                        "GetDeviceStatus() step 1 fail, return=" + rtn);

                    return ErrorCode.DeviceOpenFail;
                }

                //try to check HW_GET_STATUS
                int deviceOpenStatus = 0;
                // Waits until HW_GET_STATUS reads 0 with a positive return; the check after the
                // loop uses the values from the last try, which is the successful one when the
                // loop broke early.
                for (int retryCount = 0; retryCount < MAX_RETRY; retryCount++)
                {
                    rtn = LD1000Native.GetDeviceInfoInt(GetDeviceInfoId.HW_GET_STATUS, out deviceOpenStatus);

                    if (rtn > 0 && deviceOpenStatus == 0)
                    {
                        break;
                    }

                    System.Threading.Thread.Sleep(100);
                }

                if (rtn <= 0 || deviceOpenStatus != 0)
                {
                    Logger.WriteLog("PdfSignClient",
                        LOG_LEVEL.LL_SUB_FUNC,
                        "GetDeviceStatus() step 2 fail, return=" +
                        rtn + ", info2=" + deviceOpenStatus);

                    return ErrorCode.DeviceOpenFail;
                }

                // Each property read must return a positive value; the first that does not ends
                // initialisation with DeviceOpenFail and leaves deviceInfo partly filled.
                deviceInfo = new DeviceInfo();
                rtn = LD1000Native.GetDeviceInfoString(GetDeviceInfoId.HW_GET_VENDOR, out string info);
                if (rtn > 0)
                {
                    deviceInfo.VendorName = info;
                }
                else
                {
                    Logger.WriteLog("PdfSignClient",
                        LOG_LEVEL.LL_SUB_FUNC,
                        "Get vendor name fail, return=" + rtn);

                    return ErrorCode.DeviceOpenFail;
                }
                rtn = LD1000Native.GetDeviceInfoString(GetDeviceInfoId.HW_GET_PRODUCT, out info);
                if (rtn > 0)
                {
                    deviceInfo.ProductName = info;
                }
                else
                {
                    Logger.WriteLog("PdfSignClient",
                        LOG_LEVEL.LL_SUB_FUNC,
                        "Get product name fail, return=" + rtn);

                    return ErrorCode.DeviceOpenFail;
                }
                rtn = LD1000Native.GetDeviceInfoInt(GetDeviceInfoId.HW_GET_PRESSURE, out int pres);
                if (rtn > 0)
                {
                    deviceInfo.PressureLevel = pres;
                }
                else
                {
                    Logger.WriteLog("PdfSignClient",
                        LOG_LEVEL.LL_SUB_FUNC,
                        "Get pressure fail, return=" + rtn);

                    return ErrorCode.DeviceOpenFail;
                }

                // The same AXIS value is reused for both axes: x min and max become MonitorBounds
                // left and right, and y min and max become top and bottom, so MonitorBounds holds
                // digitizer units, not pixels.
                var axis = new AXIS();
                deviceInfo.MonitorBounds = new Win32.RECT();
                rtn = LD1000Native.GetDeviceAxis(GetDeviceInfoId.HW_GET_AXIS_X, ref axis);
                if (rtn > 0)
                {
                    deviceInfo.MonitorBounds.left = axis.axMin;
                    deviceInfo.MonitorBounds.right = axis.axMax;
                }
                else
                {
                    Logger.WriteLog("PdfSignClient",
                        LOG_LEVEL.LL_SUB_FUNC,
                        "Get x axis fail, return=" + rtn);

                    return ErrorCode.DeviceOpenFail;
                }
                rtn = LD1000Native.GetDeviceAxis(GetDeviceInfoId.HW_GET_AXIS_Y, ref axis);
                if (rtn > 0)
                {
                    deviceInfo.MonitorBounds.top = axis.axMin;
                    deviceInfo.MonitorBounds.bottom = axis.axMax;
                }
                else
                {
                    Logger.WriteLog("PdfSignClient",
                        LOG_LEVEL.LL_SUB_FUNC,
                        "Get y axis fail, return=" + rtn);

                    return ErrorCode.DeviceOpenFail;
                }
                rtn = LD1000Native.GetDeviceInfoString(GetDeviceInfoId.HW_DEVICE_SERIAL, out info);
                if (rtn > 0)
                {
                    deviceInfo.serial = info;
                }
                else
                {
                    Logger.WriteLog("PdfSignClient",
                        LOG_LEVEL.LL_SUB_FUNC,
                        "Get serial fail, return=" + rtn);

                    return ErrorCode.DeviceOpenFail;
                }
                // Unlike the other reads, a failed driver version read is only logged and does not
                // stop initialisation.
                rtn = LD1000Native.GetDriverVersion(out uint major, out uint minor);
                if (rtn > 0)
                {
                    Logger.WriteLog("PdfSignClient",
                        LOG_LEVEL.LL_TRACE_LOG,
                        $"Driver version major={major}, minor={minor}");
                }
                else
                {
                    Logger.WriteLog("PdfSignClient",
                        LOG_LEVEL.LL_SUB_FUNC,
                        "Get driver version fail, return=" + rtn);
                }

                // Only products whose name starts with PRODUCT_NAME are accepted, and a mismatch
                // returns DeviceNotFound. The caller closes the device in that case.
                if (!deviceInfo.ProductName.StartsWith(PRODUCT_NAME))
                {
                    Logger.WriteLog("PdfSignClient",
                        LOG_LEVEL.LL_SUB_FUNC,
                        "Product name " + deviceInfo.ProductName +
                        " not start with PPLD1000!");
                    return ErrorCode.DeviceNotFound;
                }


                // The match result is only logged, and initialisation returns Success either way;
                // screenDeviceName changes only when a display matched.
                bool result = EnumDisplay(deviceInfo.vendorID, deviceInfo.productID);

                Logger.WriteLog("PdfSignClient",
                    LOG_LEVEL.LL_TRACE_LOG,
                    "InitLD1000()... done. Return=" + result);

                return ErrorCode.Success;
            }
            catch (DllNotFoundException ee)
            {
                Logger.WriteLog("PdfSignClient",
                    LOG_LEVEL.LL_MAIN_FUNC,
                    "InitLD1000() error: " + ee);

                return ErrorCode.DllLoadFail;
            }
            catch (Exception e)
            {
                Logger.WriteLog("PdfSignClient",
                    LOG_LEVEL.LL_MAIN_FUNC,
                    "InitLD1000() error: " + e);

                return ErrorCode.OtherError;
            }

        }

        private async Task<ErrorCode> InitLD1000Async()
        {
            Logger.WriteLog("PdfSignClient",
                LOG_LEVEL.LL_TRACE_LOG,
                "InitLD1000Async()...");

            try
            {
                int rtn = LD1000Native.openDevice();

                if (rtn != 1)
                {
                    Logger.WriteLog("PdfSignClient",
                        LOG_LEVEL.LL_SUB_FUNC,
                        "openDevice() fail, return=" + rtn);

                    return ErrorCode.DeviceOpenFail;
                }

                bool isDeviceConnected = false;
                for (int retryCount = 0; retryCount < MAX_RETRY; retryCount++)
                {
                    rtn = LD1000Native.GetDeviceStatus(out isDeviceConnected);

                    if (rtn <= 0 || isDeviceConnected)
                    {
                        break;
                    }

                    // Task.Delay keeps the calling thread free between tries; after each await the
                    // method resumes on the captured context, so when started on a UI thread the
                    // native calls continue there.
                    await Task.Delay(100);
                }

                if (!isDeviceConnected)
                {
                    Logger.WriteLog("PdfSignClient",
                        LOG_LEVEL.LL_SUB_FUNC,
                        "GetDeviceStatus() fail, return=" + rtn);

                    return ErrorCode.DeviceOpenFail;
                }

                // As in InitLD1000: wait until the firmware reports ready (HW_GET_STATUS 0).
                int deviceOpenStatus = 0;
                for (int retryCount = 0; retryCount < MAX_RETRY; retryCount++)
                {
                    rtn = LD1000Native.GetDeviceInfoInt(GetDeviceInfoId.HW_GET_STATUS, out deviceOpenStatus);

                    if (rtn > 0 && deviceOpenStatus == 0)
                    {
                        break;
                    }

                    await Task.Delay(100);
                }

                if (rtn <= 0 || deviceOpenStatus != 0)
                {
                    Logger.WriteLog("PdfSignClient",
                        LOG_LEVEL.LL_SUB_FUNC,
                        "GetDeviceStatus() step 2 fail, return=" +
                        rtn + ", info2=" + deviceOpenStatus);

                    return ErrorCode.DeviceOpenFail;
                }

                deviceInfo = new DeviceInfo();
                rtn = LD1000Native.GetDeviceInfoString(GetDeviceInfoId.HW_GET_VENDOR, out string info);

                if (rtn > 0)
                {
                    deviceInfo.VendorName = info;
                }
                else
                {
                    Logger.WriteLog("PdfSignClient",
                        LOG_LEVEL.LL_SUB_FUNC,
                        "Get vendor name fail, return=" + rtn);

                    return ErrorCode.DeviceOpenFail;
                }

                rtn = LD1000Native.GetDeviceInfoString(GetDeviceInfoId.HW_GET_PRODUCT, out info);

                if (rtn > 0)
                {
                    deviceInfo.ProductName = info;
                }
                else
                {
                    Logger.WriteLog("PdfSignClient",
                        LOG_LEVEL.LL_SUB_FUNC,
                        "Get product name fail, return=" + rtn);

                    return ErrorCode.DeviceOpenFail;
                }

                rtn = LD1000Native.GetDeviceInfoInt(GetDeviceInfoId.HW_GET_PRESSURE, out int pres);

                if (rtn > 0)
                {
                    deviceInfo.PressureLevel = pres;
                }
                else
                {
                    Logger.WriteLog("PdfSignClient",
                        LOG_LEVEL.LL_SUB_FUNC,
                        "Get pressure fail, return=" + rtn);

                    return ErrorCode.DeviceOpenFail;
                }

                var axis = new AXIS();
                deviceInfo.MonitorBounds = new Win32.RECT();
                rtn = LD1000Native.GetDeviceAxis(GetDeviceInfoId.HW_GET_AXIS_X, ref axis);

                if (rtn > 0)
                {
                    deviceInfo.MonitorBounds.left = axis.axMin;
                    deviceInfo.MonitorBounds.right = axis.axMax;
                }
                else
                {
                    Logger.WriteLog("PdfSignClient",
                        LOG_LEVEL.LL_SUB_FUNC,
                        "Get x axis fail, return=" + rtn);

                    return ErrorCode.DeviceOpenFail;
                }

                rtn = LD1000Native.GetDeviceAxis(GetDeviceInfoId.HW_GET_AXIS_Y, ref axis);

                if (rtn > 0)
                {
                    deviceInfo.MonitorBounds.top = axis.axMin;
                    deviceInfo.MonitorBounds.bottom = axis.axMax;
                }
                else
                {
                    Logger.WriteLog("PdfSignClient",
                        LOG_LEVEL.LL_SUB_FUNC,
                        "Get y axis fail, return=" + rtn);

                    return ErrorCode.DeviceOpenFail;
                }

                rtn = LD1000Native.GetDeviceInfoString(GetDeviceInfoId.HW_DEVICE_SERIAL, out info);

                if (rtn > 0)
                {
                    deviceInfo.serial = info;
                }
                else
                {
                    Logger.WriteLog("PdfSignClient",
                        LOG_LEVEL.LL_SUB_FUNC,
                        "Get serial fail, return=" + rtn);

                    return ErrorCode.DeviceOpenFail;
                }


                bool result = EnumDisplay(deviceInfo.vendorID, deviceInfo.productID);

                Logger.WriteLog("PdfSignClient",
                    LOG_LEVEL.LL_TRACE_LOG,
                    "InitLD1000Async()... done. Return=" + result);

                return ErrorCode.Success;
            }
            catch (DllNotFoundException e)
            {
                Logger.WriteLog("PdfSignClient",
                    LOG_LEVEL.LL_MAIN_FUNC,
                    "InitLD1000Async() error: " + e);

                return ErrorCode.DllLoadFail;
            }
            catch (Exception e)
            {
                Logger.WriteLog("PdfSignClient",
                    LOG_LEVEL.LL_MAIN_FUNC,
                    "InitLD1000Async() error: " + e);

                return ErrorCode.OtherError;
            }
        }

        private static ErrorCode GetLD1000Status()
        {
            try
            {
                // Only the connected flag decides the result; the return value of GetDeviceStatus
                // is not checked.
                LD1000Native.GetDeviceStatus(out bool isDeviceConnected);
                if (isDeviceConnected)
                {
                    return ErrorCode.Success;
                }
                else
                {
                    return ErrorCode.DeviceNotFound;
                }
            }
            catch (DllNotFoundException)
            {
                return ErrorCode.DllLoadFail;
            }
            catch (Exception)
            {
                return ErrorCode.OtherError;
            }
        }

        private static ErrorCode InitZAZ()
        {
            try
            {
                // The reader must be present as a USB device with these identifiers before
                // ZAZ.Init is tried; its absence gives DeviceNotFound, and a failed Init gives
                // DeviceOpenFail.
                if (!FindDevice("0453", "9005"))
                {
                    return ErrorCode.DeviceNotFound;
                }

                if (!ZAZ.Init())
                {
                    return ErrorCode.DeviceOpenFail;
                }

                return ErrorCode.Success;
            }
            catch (DllNotFoundException)
            {
                return ErrorCode.DllLoadFail;
            }
            catch(Exception)
            {
                return ErrorCode.OtherError;
            }
        }

        /// <summary>
        /// Searches the display adapters in index order and stops at the first that looks like the
        /// pad, storing the adapter name in screenDeviceName. The local deviceInfo struct hides the
        /// DeviceInfo field of the same name, which this method does not touch.
        /// </summary>
        private bool EnumDisplay(ushort VID, ushort PID)
        {
            Logger.WriteLog("PdfSignClient",
                LOG_LEVEL.LL_TRACE_LOG,
                "EnumDisplay()...");

            uint iDevNum = 0;
            var deviceInfo = new Win32.DISPLAY_DEVICE();
            // cb must hold the struct size before each EnumDisplayDevices call; it is set again at
            // the bottom of the loop because all the calls reuse the same struct.
            deviceInfo.cb = Marshal.SizeOf(deviceInfo);

            try
            {
                // Enumeration ends when the index passes the last adapter and EnumDisplayDevices
                // returns false.
                while (Win32.EnumDisplayDevices(null, iDevNum, ref deviceInfo, 0))
                {
                    // Only adapters attached to the desktop are tested.
                    if (deviceInfo.StateFlags.HasFlag(Win32.DisplayDeviceStateFlags.AttachedToDesktop))
                    {
                        Logger.WriteLog("PdfSignClient",
                            LOG_LEVEL.LL_TRACE_LOG,
                            string.Format("[{0}] flags={1} name={2} id={3} key={4} string={5}",
                                iDevNum,
                                deviceInfo.StateFlags,
                                deviceInfo.DeviceName,
                                deviceInfo.DeviceID,
                                deviceInfo.DeviceKey,
                                deviceInfo.DeviceString)
                            );

                        //firstly, try to use hid & name
                        if (deviceInfo.DeviceString == LD700_NAME &&
                            deviceInfo.DeviceID.Contains(VID_NAME))
                        {
                            Logger.WriteLog("PdfSignClient",
                                LOG_LEVEL.LL_TRACE_LOG,
                                "Found LD1000 at iDevNum=" + iDevNum +
                                " name=" + deviceInfo.DeviceName);

                            screenDeviceName = deviceInfo.DeviceName;
                            return true;
                        }

                        //secondly, use REG1118
                        string name = deviceInfo.DeviceName;
                        // Querying with the adapter name and index 0 returns the first monitor on
                        // that adapter and overwrites deviceInfo, which is why the adapter name
                        // was saved in name first.
                        if (Win32.EnumDisplayDevices(deviceInfo.DeviceName, 0, ref deviceInfo, 0))
                        {
                            Logger.WriteLog("PdfSignClient",
                                LOG_LEVEL.LL_TRACE_LOG,
                                "d2: name=" + deviceInfo.DeviceName +
                                " id=" + deviceInfo.DeviceID +
                                " key=" + deviceInfo.DeviceKey +
                                " string=" + deviceInfo.DeviceString);
                            if (deviceInfo.DeviceID.Contains(DEVICE_ID))
                            {
                                Logger.WriteLog("PdfSignClient",
                                    LOG_LEVEL.LL_TRACE_LOG,
                                    $"Found LD1000 at iDevNum={iDevNum} name={name} id={deviceInfo.DeviceID}");

                                screenDeviceName = name;
                                return true;
                            }
                        }
                    }

                    //continue to next device
                    deviceInfo.cb = Marshal.SizeOf(deviceInfo);
                    iDevNum++;
                }

                Logger.WriteLog("PdfSignClient",
                                LOG_LEVEL.LL_TRACE_LOG,
                                "EnumDisplay()... done.");
            }
            catch (Exception e)
            {
                Logger.WriteLog("PdfSignClient",
                    LOG_LEVEL.LL_MAIN_FUNC,
                    "EnumDisplay() error: " + e);
            }

            return false;
        }

        /// <summary>
        /// Looks through the monitors reported by the WMI class WmiMonitorID in root\WMI and
        /// returns true at the first whose decoded ProductCodeID equals the string compared below;
        /// errors are logged and give false.
        /// </summary>
        private bool EnumDisplayWMI() //base on WMI - get display properties
        {
            string wmiScope = "root\\WMI";
            string wmiQuery = $"SELECT * FROM WmiMonitorID";

            try
            {
                using var searcher = new ManagementObjectSearcher(wmiScope, wmiQuery);
                foreach (ManagementObject wmiMonitor in searcher.Get())
                {
                    // ProductCodeID is read as a ushort array and turned into text by
                    // Uint16ToString; a missing value gives null, which never equals the compared
                    // string.
                    string productid = Uint16ToString((ushort[])wmiMonitor["ProductCodeID"]);
                    string screenid = (string)wmiMonitor["InstanceName"];
                    Logger.WriteLog("PdfSignClient",
                        LOG_LEVEL.LL_TRACE_LOG,
                        $"WmiMonitorID instance name={screenid}.");

                    if (productid == "1118")
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteLog("PdfSignClient",
                    LOG_LEVEL.LL_MAIN_FUNC,
                    "EnumDisplayWMI() error: " + e);
            }
            return false;
        }

        /// <summary>
        /// Narrows each element to one byte, decodes the bytes as UTF-8 and trims NUL characters at
        /// both ends, while null or empty input gives null. Example: {65, 66, 0, 0} becomes "AB".
        /// Convert.ToByte throws OverflowException for an element above 255.
        /// </summary>
        private static string Uint16ToString(ushort[] inArray)
        {
            if (inArray == null || inArray.Length == 0)
            {
                return null;
            }

            int Len = inArray.Length;
            byte[] bytes = new byte[Len];
            for (int i = 0; i < Len; i++)
            {
                bytes[i] = Convert.ToByte(inArray[i]);
            }
            string value = Encoding.UTF8.GetString(bytes).Trim('\0');
            Console.WriteLine(value);
            return value;
        }

        /// <summary>
        /// Lists present devices of all setup classes under the USB enumerator and returns true
        /// when an instance ID contains both "VID_" + vid and "PID_" + pid; any failure is logged
        /// and gives false.
        /// </summary>
        private static bool FindDevice(string vid, string pid)
        {
            // The enumerator name is copied to unmanaged memory for SetupDiGetClassDevs and freed
            // in the finally block.
            IntPtr usb = Marshal.StringToHGlobalAuto("USB");
            Guid gGuid = Guid.Empty;
            IntPtr h = IntPtr.Zero;

            try
            {
                // 获取系统设备信息列表
                h = Win32.SetupDiGetClassDevs(ref gGuid, usb, IntPtr.Zero, Win32.DIGCF_PRESENT | Win32.DIGCF_ALLCLASSES);
                Win32.SP_DEVINFO_DATA _DevInfo = new();
                _DevInfo.cbSize = Marshal.SizeOf(_DevInfo);

                // 遍历获取到的系统设备信息列表
                for (int i = 0; Win32.SetupDiEnumDeviceInfo(h, i, ref _DevInfo); i++)
                {
                    // Instance IDs are read into a 259-character buffer; the two tags are plain
                    // case-sensitive substring tests against the ID as Windows reports it.
                    StringBuilder sb = new(259);
                    Win32.SetupDiGetDeviceInstanceId(h, ref _DevInfo, sb, 259, out _);

                    string strDevProperty = sb.ToString();
                    string strPID = "PID_" + pid;
                    string strVID = "VID_" + vid;

                    // 如果找到了匹配的信息,返回 true
                    if (strDevProperty.Contains(strPID) && strDevProperty.Contains(strVID))
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteLog("PdfSignClient",
                    LOG_LEVEL.LL_MAIN_FUNC,
                    "FindDevice() error: " + e);
            }
            finally
            {
                // Also runs on the early return after a match, so the device list and the
                // unmanaged string are released on that path too.
                Win32.SetupDiDestroyDeviceInfoList(h);
                Marshal.FreeHGlobal(usb);
            }

            return false;
        }

        /// <summary>
        /// Opens the file with the password only to prove that it can be read, then disposes the
        /// document at once.
        /// </summary>
        private static ErrorCode TryLoadPdfWithPassword(string fileName, string password)
        {
            try
            {
                var doc = PdfiumViewer.PdfDocument.Load(fileName, password);
                if (doc != null)
                {
                    doc.Dispose();
                    return ErrorCode.Success;
                }
                else
                {
                    return ErrorCode.FileOpenFail;
                }
            }
            catch (PdfiumViewer.PdfException e)
            {
                // A PasswordProtected error here means the given password was not accepted, and it
                // is reported as PdfNeedPassword; every other failure becomes FileOpenFail.
                if (e.Error == PdfiumViewer.PdfError.PasswordProtected)
                {
                    return ErrorCode.PdfNeedPassword;
                }
                else
                {
                    Console.WriteLine(e);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            return ErrorCode.FileOpenFail;
        }

        #endregion
    }
}
