/*
 * Runs hidden as a helper to a separate driver window. It opens the signature pad and, on a
 * PPLD1000F, its fingerprint reader, hosts a WebView2 page on the pad's screen, and carries out
 * the driver's requests. A request arrives as a registered window message with the command id in
 * wParam; larger parameters come as JSON in a named memory-mapped file. Each answer is a posted
 * message whose lParam packs the error code and the response id, and bulky results go into a
 * second memory-mapped file. Two BackgroundWorkers read the pad and the reader. The pen worker
 * posts pen messages back to this window, so the ink lists are changed only on the UI thread.
 * Start-up chains timers and self-posted messages: Loaded, a 10 ms timer, INITIAL_DEVICE, the
 * VID/PID check, then polling until the pad is found and opened and the workers are started.
 */
using Newtonsoft.Json;
using PPHttpWebSignMgr.Class;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using static System.Windows.Forms.Screen;

using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Diagnostics;

namespace PPHttpWebSignMgr
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Flag values handed to mouse_event; ABSOLUTE with VIRTUALDESK makes dx/dy span 0..65535
        /// across the whole virtual desktop rather than being relative moves.
        /// </summary>
        [System.Flags]
        public enum MouseEventFlags
        {
            LEFTDOWN = 0x00000002,
            LEFTUP = 0x00000004,
            MOVE = 0x00000001,
            ABSOLUTE = 0x00008000,
            VIRTUALDESK = 0x00004000
        }

        //------ MMF commands definitions ---//
        const int REQUEST_CMD_ID_NAVIGATE = 100;
        /// <summary>
        /// Request ids arrive as wParam of the registered request message; the driver process must
        /// use the same numbers.
        /// </summary>
        const int REQUEST_CMD_ID_SAVEASPDF = 101;
        const int REQUEST_CMD_ID_ZOOMIN = 102;
        const int REQUEST_CMD_ID_ZOOMOUT = 103;
        const int REQUEST_CMD_ID_ZOOMRESET = 104;
        /// <summary>
        /// SHUTDOWN is also posted by this process's own workers to its own window when a device
        /// read fails. A lost device therefore goes through the same teardown as a driver request,
        /// and the driver gets a SHUTDOWN response for it.
        /// </summary>
        const int REQUEST_CMD_ID_SHUTDOWN = 105;
        /// <summary>
        /// GET_SIGNPAD_ID answers with the serial read during detection, written to the response
        /// file.
        /// </summary>
        const int REQUEST_CMD_ID_GET_SIGNPAD_ID = 106;
        const int REQUEST_CMD_ID_UPDATE_SIGN_CANVAS_RECT = 107;
        const int REQUEST_CMD_ID_HIDE_WEB_PAGE = 108;
        const int REQUEST_CMD_ID_ENABLE_SIGNPAD_MOUSE = 109;
        const int REQUEST_CMD_ID_CLEAR_SIGN_CANVAS_OBJ_DATA = 110;
        /// <summary>
        /// The image requests take their extras in different ways. 111 reads margins and an
        /// optional PDF path from the request file. 112 reads margins from the file and takes the
        /// date-time flag in lParam. 113 takes only the flag in lParam.
        /// </summary>
        const int REQUEST_CMD_ID_GET_SIGN_IMAGE_BASE64_DATA = 111;
        const int REQUEST_CMD_ID_GET_MULTI_SIGN_IMAGE_BASE64_DATA = 112;
        const int REQUEST_CMD_ID_GET_FINAL_SIGN_IMAGE_BASE64_DATA = 113;
        const int REQUEST_CMD_ID_GET_FINAL_MULTI_SIGN_IMAGE_BASE64_DATA = 114;

        /// <summary>
        /// Response ids travel in the high word of lParam, with the error code in the low word (see
        /// MAKELPARAM).
        /// </summary>
        const int RESPONSE_CMD_ID_INITIAL_DEVICE = 1;
        /// <summary>
        /// DEVICE_PRESSURE_INFO carries the pressure level count in wParam instead of the response
        /// file.
        /// </summary>
        const int RESPONSE_CMD_ID_DEVICE_PRESSURE_INFO = 2;
        const int RESPONSE_CMD_ID_NAVIGATE = 3;
        const int RESPONSE_CMD_ID_SAVEASPDF = 4;
        const int RESPONSE_CMD_ID_ZOOMIN = 5;
        const int RESPONSE_CMD_ID_ZOOMOUT = 6;
        const int RESPONSE_CMD_ID_ZOOMRESET = 7;
        const int RESPONSE_CMD_ID_SHUTDOWN = 8;
        const int RESPONSE_CMD_ID_GET_SIGNPAD_ID = 9;
        const int RESPONSE_CMD_ID_UPDATE_SIGN_CANVAS_RECT = 10;
        const int RESPONSE_CMD_ID_HIDE_WEB_PAGE = 11;
        const int RESPONSE_CMD_ID_ENABLE_SIGNPAD_MOUSE = 12;
        const int RESPONSE_CMD_ID_CLEAR_SIGN_CANVAS_OBJ_DATA = 13;
        /// <summary>
        /// Sent only when a fingerprint reader was opened during detection, between the pressure
        /// info and the INITIAL_DEVICE answer.
        /// </summary>
        const int RESPONSE_CMD_ID_PPLD1000F_DEVICE_CONNECTED = 14;
        const int RESPONSE_CMD_ID_GET_FP_IMAGE = 15;
        const int RESPONSE_CMD_ID_GET_FINAL_SIGN_IMAGE_BASE64_DATA = 16;
        const int RESPONSE_CMD_ID_GET_FINAL_MULTI_SIGN_IMAGE_BASE64_DATA = 17;
        const int RESPONSE_CMD_ID_GET_SIGN_IMAGE_BASE64_DATA = 18;
        const int RESPONSE_CMD_ID_GET_MULTI_SIGN_IMAGE_BASE64_DATA = 19;

        /// <summary>
        /// Size of the response shared memory: a 2-byte length prefix plus UTF-8 JSON, so a reply
        /// longer than 1022 bytes does not fit.
        /// </summary>
        const int MMF_RESPONSE_CMD_RESULTS_MAX_SIZE = 1024;
        /// <summary>
        /// Capacity of the StringBuilder buffers for the device's string info.
        /// </summary>
        const int MAX_PATH = 260;

        /// <summary>
        /// Error codes travel in the low 16 bits of lParam, so a negative code arrives masked. For
        /// example, -5 reads as 0xFFFB unless it is taken as a signed 16-bit value.
        /// </summary>
        const int ERRID_NO_ERROR = 0;
        const int ERRID_INPUT_PARAMETER = -1;
        const int ERRID_EXCEPTION = -2;
        /// <summary>
        /// ERRID_ALREADY_RUNNING and ERRID_LD1000_SignPad_Not_Found share -3, so the driver can
        /// only tell them apart by context (process exit code versus a posted response).
        /// </summary>
        const int ERRID_ALREADY_RUNNING = -3;
        const int ERRID_LD1000_SignPad_Not_Found = -3;
        const int ERRID_LD1000_FailedToOpenDevice = -4;
        const int ERRID_LD1000_SignPad_Not_Connected = -5;
        const int ERRID_LD1000_FailedToSaveAsPDF = -6;
        const int ERRID_LD1000F_FailedToOpenFPDevice = -7;
        const int ERRID_LD1000_INVALID_URL = -8;
        /// <summary>
        /// Answers the final-image request when there is no ink and no template, when the native
        /// image fails, or when the image file never becomes ready.
        /// </summary>
        const int ERRID_NO_SIGN_OR_FP_DATA = -9;

        /// <summary>
        /// Pixel size of the pad's own screen; a monitor is taken to be the pad only when its
        /// 100%-scale bounds match these exactly.
        /// </summary>
        const int LD1000_SCREEN_WIDTH = 1280;
        const int LD1000_SCREEN_HEIGHT = 800;
        /// <summary>
        /// Raw digitizer range. A raw point maps to a screen pixel as raw * SCREEN / PAD; for
        /// example raw X 10846 gives 10846 * 1280 / 21692 = 640.
        /// </summary>
        const int LD1000_PAD_WIDTH = 21692;
        const int LD1000_PAD_HEIGHT = 13564;

        /// <summary>
        /// The right and bottom edges of the virtual desktop, stored as the largest screen
        /// Right/Bottom seen. They stay -1 until detection runs, and they are the divisors for
        /// absolute mouse coordinates.
        /// </summary>
        int m_nAllScreensWidth = -1;
        int m_nAllScreensHeight = -1;
        /// <summary>
        /// The pad screen's origin in the same 100%-scale units as the desktop extent, set when the
        /// pad screen is found. It places the window and offsets simulated mouse positions.
        /// </summary>
        int m_nLD1000ScreenLeft = 0;
        int m_nLD1000ScreenTop = 0;

        // External Functions
        public const int HWND_BROADCAST = 0xffff;

        /// <summary>
        /// PostMessage queues the message and returns at once without waiting for it to be handled.
        /// Every answer to the driver and every hand-off from a worker to the UI thread goes
        /// through it.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam,
           IntPtr lParam);

        /// <summary>
        /// RegisterWindowMessage returns the same id for the same string in every process, which is
        /// how the driver and this window agree on message numbers.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern uint RegisterWindowMessage(string lpString);

        /// <summary>
        /// PtInRect treats the right and bottom edges as outside the rectangle.
        /// </summary>
        [DllImport("User32.dll")]
        public static extern bool PtInRect(ref System.Drawing.Rectangle r, System.Drawing.Point p);

        /// <summary>
        /// The URL from the command line. Both "Initial" and the empty string mean no page until a
        /// NAVIGATE request arrives.
        /// </summary>
        string m_strTargetURL = "";
        /// <summary>
        /// The driver's window, where every response is posted.
        /// </summary>
        IntPtr m_PPHttpWebSignDriverMainWndHandle = System.IntPtr.Zero;

        //------ System Message wParam ---//
        uint RWM_REQUEST_CMD_TO_PPHTTPWEBSIGNMGR = RegisterWindowMessage("REQUEST_CMD_TO_PPHTTPWEBSIGNMGR");
        uint RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR = RegisterWindowMessage("RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR");
        uint SIGN_DATA_FROM_PPHTTPWEBSIGNMGR = RegisterWindowMessage("SIGN_DATA_FROM_PPHTTPWEBSIGNMGR");
        uint START_RENDER_SIGN_DATA_ON_PPHTTPWEBSIGNDRIVER = 
            RegisterWindowMessage("START_RENDER_SIGN_DATA_ON_PPHTTPWEBSIGNDRIVER");

        //------ System Message lParam ---//
        uint RWM_PPHTTPWEBSIGNMGR_INITIAL_DEVICE = RegisterWindowMessage("PPHTTPWEBSIGNMGR_INITIAL_DEVICE");
        uint RWM_PPHTTPWEBSIGNMGR_INITIAL_FP_DEVICE = RegisterWindowMessage("PPHTTPWEBSIGNMGR_INITIAL_FP_DEVICE");
        uint RWM_PPHTTPWEBSIGNMGR_INITIAL_SIGNPAD_AND_FP_DEVICE=
            RegisterWindowMessage("PPHTTPWEBSIGNMGR_INITIAL_SIGNPAD_AND_FP_DEVICE");

        /// <summary>
        /// This window's handle, set in Loaded. Workers post their pen and shutdown messages to it
        /// from their own threads.
        /// </summary>
        IntPtr m_MainWndHandle = IntPtr.Zero;
        /// <summary>
        /// After SHUTDOWN, posting WM_CLOSE makes the window close through the normal Closing path.
        /// </summary>
        uint WM_CLOSE = 0x10;
        System.Windows.Threading.DispatcherTimer m_timerInitialDevice;

        /// <summary>
        /// True while the pad is open. While it is false, most requests are answered at once with
        /// Not_Connected.
        /// </summary>
        bool m_bOpenDevice = false;
        /// <summary>
        /// The serial read at detection, returned by GET_SIGNPAD_ID.
        /// </summary>
        string m_strDeviceSerial = String.Empty;

        System.Windows.Threading.DispatcherTimer m_timerCheckIfLD1000DeviceConnected;
        /// <summary>
        /// Start of the detection wait, in Environment.TickCount milliseconds.
        /// </summary>
        int m_nLastTickCount = 0;

        /// <summary>
        /// The pen packet reader. It is null once its completion handler has run.
        /// </summary>
        BackgroundWorker m_bkgrndWorker;

        /// <summary>
        /// Opened from the driver's mapping on the first request that reads parameters, then reused
        /// until Closing.
        /// </summary>
        MemoryMappedFile m_MMF_RequestCmdParameters = null;
        MemoryMappedViewAccessor m_MMVAccessor_RequestCmdParameters = null;

        /// <summary>
        /// Created by this process on the first write and kept until Closing.
        /// </summary>
        MemoryMappedFile m_MMF_ResponseCmdResults = null;
        MemoryMappedViewAccessor m_MMVAccessor_ResponseCmdResults = null;

        /// <summary>
        /// A canvas rectangle in pad-screen pixels, as sent by the page. NAVIGATE sets every field
        /// to -1.
        /// </summary>
        public struct SignCanvasRect
        {
            public int nLeft;
            public int nTop;
            public int nWidth;
            public int nHeight;
        }

        /// <summary>
        /// This is only the initial list capacity; the list can still grow past 10.
        /// </summary>
        const int MAX_SIGN_CANVAS_OBJS = 10;
        /// <summary>
        /// One entry per sign canvas, found by the UID that UPDATE_SIGN_CANVAS_RECT sends in
        /// lParam.
        /// </summary>
        public List<_SignCanvasObj> m_SignCanvasObjList = new List<_SignCanvasObj>(MAX_SIGN_CANVAS_OBJS);

        /// <summary>
        /// A mutable struct held in a List: every change must copy the item out, edit it, and write
        /// it back by index, or the edit is lost.
        /// </summary>
        public struct _SignCanvasObj
        {
            /// <summary>
            /// Identifies the canvas across rect updates from the page.
            /// </summary>
            public int nUID;
            /// <summary>
            /// True from a pen-down on this canvas until the next pen-up, wherever the pen is
            /// lifted.
            /// </summary>
            public bool bPenDown;
            /// <summary>
            /// Set on pen-down so that the first move afterwards records the stored pen-down point.
            /// </summary>
            public bool b1stPenDown;
            /// <summary>
            /// The last raw position and pressure. Moves compare against them to find a pixel
            /// change, and they become the pen-down record.
            /// </summary>
            public int nLastRawX;
            public int nLastRawY;
            public int nLastPressure;

            /// <summary>
            /// List of ink points for this canvas. It is created lazily on the first pen move, so
            /// it may be null.
            /// </summary>
            public int nAlreadySentSignInkDataListCountToPPHttpWebSignDriver;
            public List<_SignInkData> signDataList;
            public SignCanvasRect signCanvasRect;
            /// <summary>
            /// Pen settings from the page. The width and style are written to the SVG input when
            /// this canvas holds the first ink.
            /// </summary>
            public int nPenWidthLevel;
            public int nPenStyle;
            public UInt32 nPenColor;
        }

        /// <summary>
        /// nState holds one of the TELRARIX_LD1000_PEN* byte codes.
        /// </summary>
        public struct _SignInkData
        {
            /// <summary>
            /// Raw pad coordinates, not screen pixels. Pen-up records hold zeros.
            /// </summary>
            public int nX;
            public int nY;
            public int nPressure;
            public int nState;
        }

        /// <summary>
        /// WM_USER + n keeps these private ids above the range of system messages.
        /// </summary>
        const UInt32 WM_USER = 0x400;
        /// <summary>
        /// Private messages that the pen worker thread posts to this window, so that ink handling
        /// runs on the UI thread.
        /// </summary>
        const UInt32 UDM_TELRARIX_LD1000_PENDOWN = (WM_USER + 100);
        const UInt32 UDM_TELRARIX_LD1000_PENMOVE = (WM_USER + 101);
        const UInt32 UDM_TELRARIX_LD1000_PENUP = (WM_USER + 102);
        /// <summary>
        /// Posted by the print continuation with the crop margins, so the image step runs from
        /// WndProc after printing.
        /// </summary>
        const UInt32 UDM_REQUEST_GET_SIGN_IMAGE_BASE64_DATA_ACTION = (WM_USER + 103);

        /// <summary>
        /// Set by ENABLE_SIGNPAD_MOUSE and cleared by NAVIGATE and HIDE_WEB_PAGE. The pen worker
        /// thread reads it to decide on mouse simulation.
        /// </summary>
        bool m_bEnableSignPadMouse = false;
        /// <summary>
        /// True once InitialFPDevice has opened a reader. INITIAL_DEVICE and INITIAL_FP_DEVICE take
        /// it, together with a zero handle, to mean the reader must be opened again.
        /// </summary>
        bool m_bHWIsLD1000F = false;

        BackgroundWorker m_bkgrndFingerPrintWorker;
        /// <summary>
        /// The third command-line argument, passed to the native renderer when it starts.
        /// </summary>
        bool m_bEnableErrorLog = false;

        /// <summary>
        /// USB ids checked by ImportDll.CheckIfTheHWConnected before any detection starts.
        /// </summary>
        const int LD1000_LD1000F_Signature_Device_VID = 0x2F52;
        const int LD1000_LD1000F_Signature_Device_PID = 0xA626;
        /// <summary>
        /// Point state codes stored in _SignInkData.nState and checked when the vector file is
        /// written.
        /// </summary>
        byte TELRARIX_LD1000_PENDOWN = 0x01;
        byte TELRARIX_LD1000_PENMOVE = 0x02;
        byte TELRARIX_LD1000_PENUP = 0x03;

        readonly object criticalLock = new object();

        /// <summary>
        /// Read by NAVIGATE and INITIAL_SIGNPAD_AND_FP_DEVICE. The reopen timer clears it when it
        /// finishes, whether or not the pad opened.
        /// </summary>
        bool m_bSignPadDeviceAlreadyOpened = false;
        System.Windows.Threading.DispatcherTimer m_timerCreateFPBackgroundWorker;
        System.Windows.Threading.DispatcherTimer m_timerCreateSignPadAndFPBackgroundWorker;

        const int MIN_PEN_WIDTH_LEVEL = 1;
        const int MAX_PEN_WIDTH_LEVEL = 10;
        const int MIN_PEN_STYLE = 1;
        const int MAX_PEN_STYLE = 2;
        const int PEN_STYLE_WITH_PRESSURE = 1;
        const int PEN_STYLE_FIX = 2;
        /// <summary>
        /// Pressure scale written for the external SVG converter, next to the pad's own maximum.
        /// </summary>
        const int SVG_MAX_PRESSURE = 20;

        /// <summary>
        /// The pad's pressure level count from detection, written to the SVG input as HWPtMaxP.
        /// </summary>
        int m_nSignPadMaxPressure;
        /// <summary>
        /// Set from lParam by the final-image and multi-image requests, and the date-time stamp is
        /// added only while it is true. GET_SIGN_IMAGE uses whatever value the last of those
        /// requests left.
        /// </summary>
        bool m_bEnableDateTimeInfo = false;

        /// <summary>
        /// The fingerprint reader's handle. Zero means the reader is closed.
        /// </summary>
        IntPtr m_hFPDevice = System.IntPtr.Zero;
        /// <summary>
        /// The reader's image is 256 x 288 bytes, one byte per pixel, and its template buffer is
        /// 512 bytes.
        /// </summary>
        int FP_IMAGE_X = 256;
        int FP_IMAGE_Y = 288;
        int FP_FEATURE_SIZE = 512;

        /// <summary>
        /// The delay before the fingerprint worker starts after the reader opens, and the tick of
        /// the pad-and-reader reopen timer.
        /// </summary>
        int m_nDelayTimeB4CreateFPBackgroundWorker = 1000;
        int m_nDelayTimeB4CreateSignPadAndFPBackgroundWorker = 50;
        /// <summary>
        /// Base64 of the latest template. The fingerprint worker thread writes it, and the image
        /// responses on the UI thread read it.
        /// </summary>
        string m_strFPFeatureBase64Data = String.Empty;

        /// <summary>
        /// Bounding box of the ink in pad-screen pixels. The 9999 / -1 pair means "empty", so the
        /// first point replaces all four values.
        /// </summary>
        int m_nCropSignImageLeft = 9999;
        int m_nCropSignImageTop = 9999;
        int m_nCropSignImageRight = -1;
        int m_nCropSignImageBottom = -1;

        /// <summary>
        /// Where AddDateTimeStringInsideImage writes its output. It stays empty until the first
        /// stamp.
        /// </summary>
        string m_strSignImageWithDateTimeStringFilePath = String.Empty;

        /// <summary>
        /// Hidden, borderless and without a taskbar entry. Expects exactly three arguments (URL,
        /// driver window handle, log flag) and exits otherwise.
        /// </summary>
        public MainWindow()
        {
            // The log switch is read first, so the rest of start-up can be logged.
            if (GetDumpLogState())
            {
                DebugWriter.DebugOn();
            }
            else
            {
                DebugWriter.DebugOff();
            }
            DebugWriter.WriteLog("MainWindow() enter...");

            this.ShowInTaskbar = false;
            this.WindowStyle = WindowStyle.None;
            this.WindowStartupLocation = WindowStartupLocation.Manual;
            this.ResizeMode = ResizeMode.NoResize;
            InitializeComponent();

            //
            // check if application is already running
            //
            if (System.Diagnostics.Process.GetProcessesByName(System.Diagnostics.Process.GetCurrentProcess().ProcessName).Length > 1)
            {
                // Another process with this executable's name is running, so this copy stops with
                // ERRID_ALREADY_RUNNING as its exit code.
                DebugWriter.WriteLog("MainWindow(), Application is already running, exit now !!!");
                Close();
                Environment.Exit(ERRID_ALREADY_RUNNING);
            }

            // GetCommandLineArgs puts the program path at index 0, so three real arguments give a
            // length of 4.
            if ((System.Environment.GetCommandLineArgs().Length - 1) == 3)
            {
                string[] args = System.Environment.GetCommandLineArgs();

                m_strTargetURL = args[1];
                // The handle arrives as decimal text and is parsed with Convert.ToInt32, so it
                // must fit in 32 bits.
                m_PPHttpWebSignDriverMainWndHandle = new System.IntPtr(Convert.ToInt32(args[2]));
                // Convert.ToBoolean accepts only "True" or "False" here, in any case, and throws
                // for any other text.
                m_bEnableErrorLog = Convert.ToBoolean(args[3]);
                string strDebugInfo = String.Empty;
                strDebugInfo = String.Format("Initial url={0}, driverWnd={1}, DumpLog={2}",
                    m_strTargetURL, m_PPHttpWebSignDriverMainWndHandle.ToString(), m_bEnableErrorLog);
                DebugWriter.WriteLog("MainWindow(), " + strDebugInfo);
            }
            else
            {
                DebugWriter.WriteLog("MainWindow(), ERRID_INPUT_PARAMETER, exit now !!!");
                Close();
                Environment.Exit(ERRID_INPUT_PARAMETER);
            }
            // The handlers are attached only when the arguments are valid; the other path has
            // already called Environment.Exit.
            Loaded += new RoutedEventHandler(MainWindow_Loaded);
            Closing += MainWindow_Closing;
            DebugWriter.WriteLog("MainWindow() - leave !");
        }

        /// <summary>
        /// Teardown order: stop the workers and close the devices first, then release the shared
        /// memory, then the native renderer.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            DebugWriter.WriteLog("MainWindow_Closing() enter...");
            ShutdownSignPadAndFPDeviceDrivers();

            if (m_MMVAccessor_RequestCmdParameters != null)
            {
                m_MMVAccessor_RequestCmdParameters.Dispose();
            }
            if (m_MMF_RequestCmdParameters != null)
            {
                m_MMF_RequestCmdParameters.Dispose();
            }
            if (m_MMVAccessor_ResponseCmdResults != null)
            {
                m_MMVAccessor_ResponseCmdResults.Dispose();
            }
            if (m_MMF_ResponseCmdResults != null)
            {
                m_MMF_ResponseCmdResults.Dispose();
            }
            // The native renderer is released after the devices. ClearSignCanvasObjData(false)
            // then drops every canvas as well as its ink.
            TelraRixDrv_UnInitialize();
            ClearSignCanvasObjData(false);
            DebugWriter.WriteLog("MainWindow_Closing() - leave !");
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            DebugWriter.WriteLog("MainWindow_Loaded() enter...");

            //retrieve window handle
            System.IntPtr handle = (new System.Windows.Interop.WindowInteropHelper(this)).Handle;

            // Stored before any timer runs, because every self-posted message targets this handle.
            m_MainWndHandle = handle;
            // Hooks the Win32 message loop so the registered and private messages reach WndProc.
            HwndSource.FromHwnd(handle).AddHook(WndProc);

            //
            // start a timer to initial device
            //
            DebugWriter.WriteLog("MainWindow_Loaded(), start a timer to initial device...");
            // Device start-up is deferred until after Loaded, so the window handle exists before
            // the initial-device message is posted to it.
            m_timerInitialDevice = new System.Windows.Threading.DispatcherTimer();
            m_timerInitialDevice.Tick += m_timerInitialDevice_Tick;
            m_timerInitialDevice.Interval = TimeSpan.FromMilliseconds(10);   //after 10ms, call m_timerInitialDevice_Tick()
            m_timerInitialDevice.IsEnabled = true;

            DebugWriter.WriteLog("MainWindow_Loaded() - leave !");
        }

        /// <summary>
        /// Dispatches driver requests, pen events and start-up steps. Every recognised message
        /// returns 1; anything else returns 0 and is left unhandled.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // The command id is in wParam. The bool that ProcessRequestCmdFromPPHttpWebSignDriver
            // returns is not used here, so every request returns 1.
            if (msg == RWM_REQUEST_CMD_TO_PPHTTPWEBSIGNMGR)
            {
                ProcessRequestCmdFromPPHttpWebSignDriver(wParam, lParam);
                return new IntPtr(1);
            }
            else if ((int)UDM_TELRARIX_LD1000_PENDOWN == msg)
            {
                OnPenDown(wParam, lParam);
                return new IntPtr(1);
            }
            else if ((int)UDM_TELRARIX_LD1000_PENMOVE == msg)
            {
                OnPenMove(wParam, lParam);
                return new IntPtr(1);
            }
            else if ((int)UDM_TELRARIX_LD1000_PENUP == msg)
            {
                OnPenUp(wParam, lParam);
                return new IntPtr(1);
            }
            else if (msg == RWM_PPHTTPWEBSIGNMGR_INITIAL_DEVICE)
            {
                DebugWriter.WriteLog("WndProc(), Rx RWM_PPHTTPWEBSIGNMGR_INITIAL_DEVICE...");

                // A repeat INITIAL_DEVICE while the pad is already open: discard the fingerprint
                // and ink captured so far before reporting ready again.
                if (m_bOpenDevice)
                {
                    // The fingerprint image from the previous session is deleted.
                    if (File.Exists(m_strTempFPImageFilePath))
                    {
                        File.Delete(m_strTempFPImageFilePath);
                    }
                    // -1 lets the next capture of any quality become the kept one, since the
                    // quality score is never negative.
                    m_nLastFPImageQuality = -1;
                    m_strFPFeatureBase64Data = String.Empty;
                    // true keeps the canvases and their rects, and only their ink goes.
                    ClearSignCanvasObjData(true);
                }

                // On VID/PID failure, CheckIfTheDeviceIsConnectedByVidPid has already posted
                // Not_Connected, so this path sends nothing more.
                if (CheckIfTheDeviceIsConnectedByVidPid())
                {
                    //
                    // device already initialed
                    //
                    if (m_bOpenDevice)
                    {
                        //
                        // Bug-fix: disable the mouse of LD1000 while open the js_sdk device
                        ImportDll.SetPenMouse(0);
                        // The flag is cleared first, so InitialFPDevice can set it again only when
                        // a reader actually opens.
                        if (m_bHWIsLD1000F && (m_hFPDevice == System.IntPtr.Zero))
                        {
                            m_bHWIsLD1000F = false;
                            if (InitialFPDevice())
                            {
                                DebugWriter.WriteLog("WndProc(), InitialFPDevice() OK...");
                                DebugWriter.WriteLog("WndProc(), start a timer to create m_bkgrndFingerPrintWorker thread...");
                                m_timerCreateFPBackgroundWorker = new System.Windows.Threading.DispatcherTimer();
                                m_timerCreateFPBackgroundWorker.Tick += timerCreateFPBackgroundWorker_Tick;
                                // The fingerprint worker starts after a delay (1000 ms by default)
                                // instead of right after the open.
                                m_timerCreateFPBackgroundWorker.Interval = TimeSpan.FromMilliseconds(
                                    m_nDelayTimeB4CreateFPBackgroundWorker);
                                m_timerCreateFPBackgroundWorker.Start();
                            }
                            else
                            {
                                DebugWriter.WriteLog("WndProc(), ERRID_LD1000F_FailedToOpenFPDevice !");
                                PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                                    RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                                    m_MainWndHandle, MAKELPARAM(ERRID_LD1000F_FailedToOpenFPDevice,
                                    RESPONSE_CMD_ID_INITIAL_DEVICE));
                                return new IntPtr(1);
                            }
                        }
                        DebugWriter.WriteLog("WndProc(), INITIAL_DEVICE ok...");
                        // A repeat INITIAL_DEVICE with the pad already open answers success
                        // without running detection again.
                        PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                            RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                            m_MainWndHandle, MAKELPARAM(ERRID_NO_ERROR, RESPONSE_CMD_ID_INITIAL_DEVICE));
                    }
                    else
                    {
                        //
                        // start a timer to pre check if LD1000 has connected
                        //
                        DebugWriter.WriteLog("WndProc(), start a timer to pre check if LD1000 Device is connected...");
                        // The pad may not be enumerated yet, so detection polls every 50 ms. The
                        // start tick feeds the 5-second timeout.
                        m_timerCheckIfLD1000DeviceConnected = new System.Windows.Threading.DispatcherTimer();
                        m_timerCheckIfLD1000DeviceConnected.Tick += timerCheckIfLD1000DeviceConnected_Tick;
                        m_timerCheckIfLD1000DeviceConnected.Interval = TimeSpan.FromMilliseconds(50);
                        m_nLastTickCount = Environment.TickCount;
                        m_timerCheckIfLD1000DeviceConnected.Start();
                    }
                }
                return new IntPtr(1);
            }
            else if (msg == RWM_PPHTTPWEBSIGNMGR_INITIAL_FP_DEVICE)
            {
                DebugWriter.WriteLog("WndProc(), Rx RWM_PPHTTPWEBSIGNMGR_INITIAL_FP_DEVICE...");

                // Opens the fingerprint reader again only when the hardware had one and its handle
                // has since been closed (for example by HIDE_WEB_PAGE).
                if (m_bHWIsLD1000F && (m_hFPDevice == System.IntPtr.Zero))
                {
                    m_bHWIsLD1000F = false;

                    if (InitialFPDevice())
                    {
                        DebugWriter.WriteLog("WndProc(), InitialFPDevice() OK under INITIAL_FP_DEVICE msg ");
                        DebugWriter.WriteLog("WndProc(), start a timer to create m_bkgrndFingerPrintWorker thread...");
                        m_timerCreateFPBackgroundWorker = new System.Windows.Threading.DispatcherTimer();
                        m_timerCreateFPBackgroundWorker.Tick += timerCreateFPBackgroundWorker_Tick;
                        m_timerCreateFPBackgroundWorker.Interval = TimeSpan.FromMilliseconds(
                            m_nDelayTimeB4CreateFPBackgroundWorker);
                        m_timerCreateFPBackgroundWorker.Start();
                    }
                    else
                    {
                        DebugWriter.WriteLog("WndProc(), ERRID_LD1000F_FailedToOpenFPDevice !");
                        PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                            RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                            m_MainWndHandle, MAKELPARAM(ERRID_LD1000F_FailedToOpenFPDevice,
                            RESPONSE_CMD_ID_INITIAL_DEVICE));
                    }
                }
                return new IntPtr(1);
            }
            else if (msg == UDM_REQUEST_GET_SIGN_IMAGE_BASE64_DATA_ACTION)
            {
                DebugWriter.WriteLog("WndProc(), Rx UDM_REQUEST_GET_SIGN_IMAGE_BASE64_DATA_ACTION...");
                // The crop margins travel in wParam and lParam, re-posted after the PDF print
                // completes.
                int nHorMargin = wParam.ToInt32();
                int nVerMargin = lParam.ToInt32();
                // The margins come through unchanged from the request file.
                RequestGetSignImageBase64DataAction(nHorMargin, nVerMargin);
                return new IntPtr(1);
            }
            else if (msg == RWM_PPHTTPWEBSIGNMGR_INITIAL_SIGNPAD_AND_FP_DEVICE)
            {
                DebugWriter.WriteLog("WndProc(), Rx RWM_PPHTTPWEBSIGNMGR_INITIAL_SIGNPAD_AND_FP_DEVICE...");

                // Starts the pad and reader again only when they were opened before and are now
                // closed.
                if (m_bSignPadDeviceAlreadyOpened && (!m_bOpenDevice))
                {
                    DebugWriter.WriteLog("WndProc(), start a timer to create m_bkgrndWorker and m_bkgrndFingerPrintWorker threads...");
                    m_timerCreateSignPadAndFPBackgroundWorker = new System.Windows.Threading.DispatcherTimer();
                    m_timerCreateSignPadAndFPBackgroundWorker.Tick += timerCreateSignPadAndFPBackgroundWorker_Tick;
                    m_timerCreateSignPadAndFPBackgroundWorker.Interval = TimeSpan.FromMilliseconds(
                        m_nDelayTimeB4CreateSignPadAndFPBackgroundWorker);
                    m_timerCreateSignPadAndFPBackgroundWorker.Start();
                }
                return new IntPtr(1);
            }

            // Any other message returns zero, leaving it to WPF.
            return IntPtr.Zero;
        }

        /// <summary>
        /// Polls until exactly zero devices are reported as available, then identifies the pad by
        /// product name and screen size. It gives up with Not_Connected after 5 seconds.
        /// </summary>
        private void timerCheckIfLD1000DeviceConnected_Tick(object sender, EventArgs e)
        {
            DebugWriter.WriteLog("timerCheckIfLD1000DeviceConnected_Tick() enter...");
            System.IntPtr nNum = System.IntPtr.Zero;

            // The wait ends when the call succeeds and the count reads 0; a non-zero count keeps
            // it polling.
            if ((ImportDll.getDeviceInfo(ImportDll.DEVINFO_COUNT, out nNum) > 0) && (nNum.ToInt32() == 0))
            {
                // The timer is stopped and dropped before the slow part, so a later tick cannot
                // start detection a second time.
                m_timerCheckIfLD1000DeviceConnected.Stop();
                m_timerCheckIfLD1000DeviceConnected = null;
                DebugWriter.WriteLog("timerCheckIfLD1000DeviceConnected_Tick(), " +
                    "m_timerCheckIfLD1000DeviceConnected = null !");
                StringBuilder name = new StringBuilder(MAX_PATH);
                // The vendor string and the driver version are read only for the log.
                ImportDll.getDeviceInfoString(ImportDll.DEVINFO_STR_VENDOR, name);
                string strVendor = name.ToString();
                DebugWriter.WriteLog("timerCheckIfLD1000DeviceConnected_Tick(), strVendor=" + strVendor);

                StringBuilder product = new StringBuilder(MAX_PATH);
                ImportDll.getDeviceInfoString(ImportDll.DEVINFO_STR_PRODUCT, product);
                string strProduct = product.ToString();
                DebugWriter.WriteLog("timerCheckIfLD1000DeviceConnected_Tick(), strProduct=" + strProduct);

                IntPtr nDriverVersion = IntPtr.Zero;
                ImportDll.getDeviceInfo(ImportDll.DEVINFO_DRIVER_VERSION, out nDriverVersion);
                int nDriverVersionResult = nDriverVersion.ToInt32();
                DebugWriter.WriteLog("timerCheckIfLD1000DeviceConnected_Tick(), nDriverVersion=" + nDriverVersionResult.ToString());

                StringBuilder serial = new StringBuilder(MAX_PATH);
                ImportDll.getDeviceInfoString(ImportDll.DEVINFO_STR_SERIAL, serial);
                // The serial is kept for GET_SIGNPAD_ID.
                m_strDeviceSerial = serial.ToString();
                DebugWriter.WriteLog("timerCheckIfLD1000DeviceConnected_Tick(), m_strDeviceSerial=" + m_strDeviceSerial);

                ImportDll.tagAXIS axisLeftTop = new ImportDll.tagAXIS();
                ImportDll.getDeviceInfoAXIS(ImportDll.DEVINFO_AXIS_LEFT_TOP, out axisLeftTop);

                ImportDll.tagAXIS axisRightBottom = new ImportDll.tagAXIS();
                ImportDll.getDeviceInfoAXIS(ImportDll.DEVINFO_AXIS_RIGHT_BOTTOM, out axisRightBottom);

                IntPtr nPressure = IntPtr.Zero;
                ImportDll.getDeviceInfo(ImportDll.DEVINFO_PRESSURE, out nPressure);
                // The device reports its top pressure value; one is added to give the pressure
                // level count sent to the driver.
                int nPressureResult = nPressure.ToInt32() + 1;

                // For example, a reported top value of 1023 gives a level count of 1024.
                DebugWriter.WriteLog("timerCheckIfLD1000DeviceConnected_Tick(), nPressure=" + nPressureResult.ToString());

                // Stays false unless a screen of the pad's size is found below, and only for the
                // two known product names.
                bool bLD1000SignPadConnected = false;

                // Sets Util.dpiXRatio/dpiYRatio, which are used below to bring screen bounds back
                // to 100% scale.
                Util.GetDpiSetting(this);

                DebugWriter.WriteLog("timerCheckIfLD1000DeviceConnected_Tick(), strProduct=" + strProduct);
                int nCurrentScrPhysical100PercentBoundsRight = 0;
                int nCurrentScrPhysical100PercentBoundsBottom = 0;
                int nCurrentScrPhysical100PercentBoundsWidth = 0;
                int nCurrentScrPhysical100PercentBoundsHeight = 0;
                
                bool bIsWin10AndLater = false;
                // Any other product name skips the screen search and ends with SignPad_Not_Found.
                if ((strProduct == "PPLD1000") || (strProduct == "PPLD1000F"))
                {
                    // A PPLD1000F whose fingerprint reader cannot open fails the whole start-up.
                    if ((strProduct == "PPLD1000F") && (!InitialFPDevice()))
                    {
                        // The window is hidden before this start-up error is reported, as on every
                        // other failure path of detection.
                        Visibility = Visibility.Collapsed;
                        PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                            RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                            m_MainWndHandle, MAKELPARAM(ERRID_LD1000F_FailedToOpenFPDevice,
                            RESPONSE_CMD_ID_INITIAL_DEVICE));
                        DebugWriter.WriteLog("timerCheckIfLD1000DeviceConnected_Tick(), ERRID_LD1000F_FailedToOpenFPDevice !");
                        // The timer is already stopped, so detection stays ended until the driver
                        // asks again.
                        return;
                    }

                    var osVersionInfo = System.Environment.OSVersion;

                    bool isWin7 = ((osVersionInfo.Version.Major == 6) && (osVersionInfo.Version.Minor == 1));
                    bool isWin8 = ((osVersionInfo.Version.Major == 6) && (osVersionInfo.Version.Minor == 2));
                    bool isWin8dot1 = ((osVersionInfo.Version.Major == 6) && (osVersionInfo.Version.Minor == 3));
                    // Only 10.0 counts as "10 and later"; scaling is applied just on that version.
                    bIsWin10AndLater = ((osVersionInfo.Version.Major == 10) && (osVersionInfo.Version.Minor == 0));

                    // Every screen is scanned even after the pad is found, because each one can
                    // raise the desktop extent.
                    foreach (System.Windows.Forms.Screen scrn in AllScreens)
                    {
                        System.Windows.Forms.Screen currentScr = scrn;
                        string infoMsg = String.Empty;
                        infoMsg = String.Format("currentScr.Bounds.Right={0}, " +
                            "Bottom={1}, Width={2}, Height={3}",
                            currentScr.Bounds.Right, currentScr.Bounds.Bottom,
                            currentScr.Bounds.Width, currentScr.Bounds.Height);
                        DebugWriter.WriteLog("timerCheckIfLD1000DeviceConnected_Tick(), " + infoMsg);
                        
                        // Screen bounds are pixels, so on 10.0 they are divided by the DPI ratio
                        // before they are compared with the pad size. At 150%, a 1920x1200 screen
                        // gives 1280x800 and matches.
                        if (bIsWin10AndLater)
                        {
                            nCurrentScrPhysical100PercentBoundsRight =
                                (int)((double)currentScr.Bounds.Right / Util.dpiXRatio);
                            nCurrentScrPhysical100PercentBoundsBottom =
                                (int)((double)currentScr.Bounds.Bottom / Util.dpiYRatio);
                            nCurrentScrPhysical100PercentBoundsWidth =
                                (int)((double)currentScr.Bounds.Width / Util.dpiXRatio);
                            nCurrentScrPhysical100PercentBoundsHeight =
                                (int)((double)currentScr.Bounds.Height / Util.dpiYRatio);
                        }
                        else
                        {
                            nCurrentScrPhysical100PercentBoundsRight = currentScr.Bounds.Right;
                            nCurrentScrPhysical100PercentBoundsBottom = currentScr.Bounds.Bottom;
                            nCurrentScrPhysical100PercentBoundsWidth = currentScr.Bounds.Width;
                            nCurrentScrPhysical100PercentBoundsHeight = currentScr.Bounds.Height;
                        }
                        infoMsg = String.Format("nCurrentScrPhysical100PercentBoundsRight={0}, " +
                            "Bottom={1}, Width={2}, Height={3}",
                            nCurrentScrPhysical100PercentBoundsRight, nCurrentScrPhysical100PercentBoundsBottom,
                            nCurrentScrPhysical100PercentBoundsWidth, nCurrentScrPhysical100PercentBoundsHeight);
                        DebugWriter.WriteLog("timerCheckIfLD1000DeviceConnected_Tick(), " + infoMsg);
 
                        // The largest Right/Bottom over all screens becomes the virtual desktop
                        // extent used for absolute mouse scaling.
                        if (m_nAllScreensWidth < (nCurrentScrPhysical100PercentBoundsRight))
                        {
                            m_nAllScreensWidth = (nCurrentScrPhysical100PercentBoundsRight);
                        }
                        if (m_nAllScreensHeight < (nCurrentScrPhysical100PercentBoundsBottom))
                        {
                            m_nAllScreensHeight = (nCurrentScrPhysical100PercentBoundsBottom);
                        }
                        infoMsg = String.Format("m_nAllScreensWidth={0}, m_nAllScreensHeight={1}",
                            m_nAllScreensWidth, m_nAllScreensHeight);
                        DebugWriter.WriteLog("timerCheckIfLD1000DeviceConnected_Tick(), " + infoMsg);

                        // The pad's screen is the one whose scaled size is exactly 1280x800. When
                        // several match, the last one wins.
                        if (nCurrentScrPhysical100PercentBoundsWidth == LD1000_SCREEN_WIDTH &&
                            nCurrentScrPhysical100PercentBoundsHeight == LD1000_SCREEN_HEIGHT)
                        {
                            if (bIsWin10AndLater)
                            {
                                // Window Left and Top are in device-independent units, hence the
                                // division by the ratio.
                                this.Left = currentScr.Bounds.Left / Util.dpiXRatio;
                                this.Top = currentScr.Bounds.Top / Util.dpiYRatio;
                            }
                            else
                            {
                                this.Left = currentScr.Bounds.Left;
                                this.Top = currentScr.Bounds.Top;
                            }

                            // "Initial" is the placeholder URL: the window is placed but not
                            // maximised until a real navigation arrives.
                            if (m_strTargetURL != "Initial")
                            {
                                this.WindowState = WindowState.Maximized;
                            }

                            bLD1000SignPadConnected = true;
                            // Taken from the window position, so the origin is in the same
                            // 100%-scale units as the desktop extent.
                            m_nLD1000ScreenLeft = (int)this.Left;
                            m_nLD1000ScreenTop = (int)this.Top;

                            infoMsg = String.Format("bLD1000SignPadConnected==TRUE, " +
                                "m_nLD1000ScreenLeft={0}, m_nLD1000ScreenTop={1}",
                                m_nLD1000ScreenLeft, m_nLD1000ScreenTop);

                            DebugWriter.WriteLog("timerCheckIfLD1000DeviceConnected_Tick(), " + infoMsg);
                        }
                    }
                }

                if (bLD1000SignPadConnected == true)
                {
                    DebugWriter.WriteLog("timerCheckIfLD1000DeviceConnected_Tick(), " +
                        "bLD1000SignPadConnected == true...");

                    // openDevice returns 1 on success; any other value is reported as
                    // FailedToOpenDevice.
                    if (ImportDll.openDevice() == 1)
                    {
                        // The pad is open. From here on, requests are served instead of answered
                        // with Not_Connected.
                        m_bOpenDevice = true;

                        DebugWriter.WriteLog("timerCheckIfLD1000DeviceConnected_Tick(), m_bOpenDevice == true...");

                        //
                        // Bug-fix: disable the mouse of LD1000 while open the js_sdk device
                        //
                        ImportDll.SetPenMouse(0);

                        // The DPI ratio is passed to the renderer only on 10.0; every other
                        // version gets 1.0.
                        if (bIsWin10AndLater)
                        {
                            // The renderer gets short (16-bit) screen origin and pressure values;
                            // larger coordinates would wrap.
                            TelraRixDrv_Initialize(m_bEnableErrorLog,
                                (short)m_nLD1000ScreenLeft, (short)m_nLD1000ScreenTop, (short)nPressureResult,
                                (float)Util.dpiXRatio);
                        }
                        else
                        {
                            TelraRixDrv_Initialize(m_bEnableErrorLog,
                                (short)m_nLD1000ScreenLeft, (short)m_nLD1000ScreenTop, (short)nPressureResult,
                                1.00F);
                        }
                        // Kept for the SVG input written with the sign images.
                        m_nSignPadMaxPressure = nPressureResult;

                        // The pen worker starts before the responses are posted, so it is already
                        // reading when the driver hears INITIAL_DEVICE.
                        m_bkgrndWorker = new BackgroundWorker();
                        m_bkgrndWorker.WorkerSupportsCancellation = true;

                        m_bkgrndWorker.DoWork += new DoWorkEventHandler(BkgrndWorker_DoWork);
                        m_bkgrndWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BkgrndWorker_RunWorkerCompleted);
                        m_bkgrndWorker.RunWorkerAsync();

                        // True when a reader has been opened, here or earlier.
                        if (m_bHWIsLD1000F)
                        {
                            m_bkgrndFingerPrintWorker = new BackgroundWorker();
                            m_bkgrndFingerPrintWorker.WorkerSupportsCancellation = true;
                            m_bkgrndFingerPrintWorker.DoWork += new DoWorkEventHandler(BkgrndFingerPrintWorker_DoWork);
                            m_bkgrndFingerPrintWorker.RunWorkerCompleted +=
                                new RunWorkerCompletedEventHandler(BkgrndFingerPrintWorker_RunWorkerCompleted);
                            m_bkgrndFingerPrintWorker.RunWorkerAsync();
                        }

                        // The pressure level count is sent in wParam. PPLD1000F connected and
                        // INITIAL_DEVICE ok follow, in that order.
                        PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                            RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                            (IntPtr)nPressureResult, MAKELPARAM(ERRID_NO_ERROR, RESPONSE_CMD_ID_DEVICE_PRESSURE_INFO));

                        if (m_bHWIsLD1000F)
                        {
                            PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                                RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                                IntPtr.Zero, MAKELPARAM(0, RESPONSE_CMD_ID_PPLD1000F_DEVICE_CONNECTED));
                        }

                        PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                            RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                            m_MainWndHandle, MAKELPARAM(ERRID_NO_ERROR, RESPONSE_CMD_ID_INITIAL_DEVICE));

                        // WebView2 starts only after the device opens, so a failed start-up never
                        // loads a page.
                        InitialWebView2();

                        DebugWriter.WriteLog("timerCheckIfLD1000DeviceConnected_Tick(), after call InitialWebView2()...");
                    }
                    else
                    {
                        Visibility = Visibility.Collapsed;
                        PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                            RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                            m_MainWndHandle, MAKELPARAM(ERRID_LD1000_FailedToOpenDevice,
                            RESPONSE_CMD_ID_INITIAL_DEVICE));
                        DebugWriter.WriteLog("timerCheckIfLD1000DeviceConnected_Tick(), ERRID_LD1000_FailedToOpenDevice !");
                    }
                }
                else
                {
                    // Reached when no screen of the pad's size was found or the product name was
                    // not recognised.
                    Visibility = Visibility.Collapsed;
                    
                    PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                        RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                        m_MainWndHandle, MAKELPARAM(ERRID_LD1000_SignPad_Not_Found,
                        RESPONSE_CMD_ID_INITIAL_DEVICE));
                    DebugWriter.WriteLog("timerCheckIfLD1000DeviceConnected_Tick(), ERRID_LD1000_SignPad_Not_Found !");
                }
            }
            else
            {
                // TickCount wraps every ~49.7 days; the subtraction still gives the right elapsed
                // time across the wrap.
                if (System.Environment.TickCount - m_nLastTickCount > 5000)
                {
                    Visibility = Visibility.Collapsed;

                    m_timerCheckIfLD1000DeviceConnected.Stop();
                    m_timerCheckIfLD1000DeviceConnected = null;
                    PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                        RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                        m_MainWndHandle, MAKELPARAM(ERRID_LD1000_SignPad_Not_Connected,
                        RESPONSE_CMD_ID_INITIAL_DEVICE));
                    DebugWriter.WriteLog("timerCheckIfLD1000DeviceConnected_Tick(), ERRID_LD1000_SignPad_Not_Connected !");
                }
            }
            DebugWriter.WriteLog("timerCheckIfLD1000DeviceConnected_Tick() - leave !");
        }

        /// <summary>
        /// Worker thread: reads pen packets and turns them into synthetic mouse input plus posted
        /// pen messages. Any read result &lt;= 0 asks the UI thread to shut down.
        /// </summary>
        private void BkgrndWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            DebugWriter.WriteLog("BkgrndWorker_DoWork() enter...");

            // One packet buffer is reused for every read.
            ImportDll.tagPACKETS packets = new ImportDll.tagPACKETS();
            int nReturn;

            bool bPenDown = false;
            bool bPenDownOnCanvasRect = false;

            // CancellationPending is checked only between reads, so a cancel takes effect after
            // the current getPackets returns.
            while (!m_bkgrndWorker.CancellationPending)
            {
                // Results of 0 or less end the loop with a shutdown request, 1 is a packet, and
                // any other positive value is skipped.
                nReturn = ImportDll.getPackets(out packets);
                if (nReturn <= 0)
                {
                    DebugWriter.WriteLog("BkgrndWorker_DoWork(), b4 call PostMessage(...REQUEST_CMD_ID_SHUTDOWN...) with nResult=" + nReturn.ToString());
                    // Posted to this process's own window, so teardown runs on the UI thread
                    // through the SHUTDOWN request, which also answers the driver and closes the
                    // window.
                    PostMessage(m_MainWndHandle, RWM_REQUEST_CMD_TO_PPHTTPWEBSIGNMGR,
                        (IntPtr)REQUEST_CMD_ID_SHUTDOWN, (IntPtr)0);
                    break;
                }

                if (nReturn == 1)
                {
                    // Both coordinates are checked against one fixed marker value; a packet
                    // carrying it is skipped.
                    if (packets.X != -123456789 && packets.Y != -123456789)
                    {
                        // Mouse simulation runs on this worker thread before the pen message is
                        // posted.
                        SimulateMouseEvent(packets.X, packets.Y, packets.Press, ref bPenDownOnCanvasRect);

                        // Press > 0 means the pen is down. Only the first down packet posts
                        // PENDOWN; the following ones post PENMOVE.
                        if (packets.Press > 0)
                        {
                            // bPenDown belongs to this loop and is separate from
                            // bPenDownOnCanvasRect, which tracks the simulated mouse button.
                            if (!bPenDown)
                            {
                                bPenDown = true;
                                // X goes in the low word and Y in the high word. Both must fit in
                                // 16 bits; the pad range (max 21692) does.
                                PostMessage(m_MainWndHandle, UDM_TELRARIX_LD1000_PENDOWN,
                                    MAKEWPARAM(packets.X, packets.Y), (IntPtr)(packets.Press));
                            }
                            else
                            {
                                PostMessage(m_MainWndHandle, UDM_TELRARIX_LD1000_PENMOVE,
                                    MAKEWPARAM(packets.X, packets.Y), (IntPtr)(packets.Press));
                            }
                        }
                        else
                        {
                            if (bPenDown)
                            {
                                bPenDown = false;
                                // Only one PENUP is sent per stroke, and hover packets with no
                                // pressure post nothing.
                                PostMessage(m_MainWndHandle, UDM_TELRARIX_LD1000_PENUP,
                                    MAKEWPARAM(packets.X, packets.Y), (IntPtr)(packets.Press));
                            }
                        }
                    }
                }
            }

            // e.Cancel is always set, so RunWorkerCompleted reports Cancelled even after a
            // shutdown caused by a read error.
            e.Cancel = true;
            DebugWriter.WriteLog("BkgrndWorker_DoWork() - leave !");
        }

        private void BkgrndWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            DebugWriter.WriteLog("BkgrndWorker_RunWorkerCompleted() enter...");

            // e.Cancelled is true whenever DoWork returns normally, since DoWork always sets
            // e.Cancel.
            if (e.Cancelled)
            {
               DebugWriter.WriteLog("BkgrndWorker_RunWorkerCompleted(), e.Cancelled == true !");
            }
            else if (e.Error != null)
            {
                DebugWriter.WriteLog("BkgrndWorker_RunWorkerCompleted(), e.Error != null !");
            }
            else
            {
                DebugWriter.WriteLog("BkgrndWorker_RunWorkerCompleted(), other case !");
            }

            // Runs on the UI thread; the field is cleared so later code knows the worker is gone.
            m_bkgrndWorker.Dispose();
            // Cleared here, so later code treats the pen worker as gone.
            m_bkgrndWorker = null;
            DebugWriter.WriteLog("BkgrndWorker_RunWorkerCompleted() - leave !");
        }

        /// <summary>
        /// Moves, and clicks only when needed, the real mouse cursor to the pen point. This happens
        /// only while the pad mouse is enabled and the point lies outside every sign canvas.
        /// </summary>
        private void SimulateMouseEvent(Int32 nX, Int32 nY, Int32 nPress, ref bool bPenDown)
        {
            // Raw pad units become pad-screen pixels by integer division. Raw Y 6782 gives 6782 *
            // 800 / 13564 = 400.
            int nCurrentScreenX = nX * LD1000_SCREEN_WIDTH / LD1000_PAD_WIDTH;
            int nCurrentScreenY = nY * LD1000_SCREEN_HEIGHT / LD1000_PAD_HEIGHT;
            System.Drawing.Point ptCurrentScreenXY = new System.Drawing.Point(nCurrentScreenX, nCurrentScreenY);

            // Adding the pad screen's origin gives desktop coordinates.
            nCurrentScreenX = m_nLD1000ScreenLeft + nCurrentScreenX;
            nCurrentScreenY = m_nLD1000ScreenTop + nCurrentScreenY;

            // The hit test uses coordinates relative to the pad screen, while the injected
            // position uses desktop coordinates.
            bool bValidSignatureArea = CheckIfAllowSimulateMouseEvent(ptCurrentScreenXY);
            if (bValidSignatureArea)
            {
                // Scales to the 0..65535 range. For example, x 1920 on a 3200-wide desktop gives
                // 1920 * 65536 / 3200 = 39321. The divisor must be set (positive) by detection
                // first.
                int absX = (nCurrentScreenX * 65536) / m_nAllScreensWidth;
                int absY = (nCurrentScreenY * 65536) / m_nAllScreensHeight;

                // A move is always sent first, so a press lands where the pen is.
                mouse_event((int)(MouseEventFlags.MOVE | MouseEventFlags.ABSOLUTE | MouseEventFlags.VIRTUALDESK), absX, absY, 0, 0);

                if (nPress > 0)
                {
                    // The ref flag is the simulated button state, which the worker keeps across
                    // packets, so one down and one up are sent per stroke.
                    if (!bPenDown)
                    {
                        bPenDown = true;
                        mouse_event((int)(MouseEventFlags.LEFTDOWN | MouseEventFlags.ABSOLUTE | MouseEventFlags.VIRTUALDESK), absX, absY, 0, 0);
                    }
                }
                else
                {
                    if (bPenDown)
                    {
                        bPenDown = false;
                        mouse_event((int)(MouseEventFlags.LEFTUP | MouseEventFlags.ABSOLUTE | MouseEventFlags.VIRTUALDESK), absX, absY, 0, 0);
                    }
                }
            }
            else if (nPress <= 0 && bPenDown)
            {
                // A press that began outside the canvases is released where the cursor was left.
                bPenDown = false;
                mouse_event((int)MouseEventFlags.LEFTUP, 0, 0, 0, 0);
            }
        }

        [DllImport("user32.dll")]
        static extern void mouse_event(int dwFlags, int dx, int dy, int dwData, int dwExtraInfo);

        IntPtr MAKEWPARAM(int nLow, int nHigh)
        {
            // Low word masked to 16 bits, high word shifted in; values at or above 0x8000 in the
            // high word come out negative.
            return new IntPtr(((nLow) & 0xFFFF) | ((nHigh) << 16));
        }

        /// <summary>
        /// Packs the error code into the low word and the response id into the high word.
        /// Not_Connected (-5) with id 1 gives 0x0001FFFB. MAKEWPARAM packs X 640 and Y 400 the same
        /// way, as 0x01900280.
        /// </summary>
        IntPtr MAKELPARAM(int nLow, int nHigh)
        {
            return new IntPtr(((nLow) & 0xFFFF) | ((nHigh) << 16));
        }

        UInt16 MAKEWORD(byte bLow, byte bHigh)
        {
            return (UInt16)(bLow | (bHigh << 8));
        }

        /// <summary>
        /// Handles one driver command, given its id in wParam and sometimes a value in lParam.
        /// Parameters come from shared memory as JSON; every path posts a response to the driver.
        /// </summary>
        bool ProcessRequestCmdFromPPHttpWebSignDriver(IntPtr wParam, IntPtr lParam)
        {
            // Every handled case sets this to true. An unknown command id returns false, and no
            // response is posted for it.
            bool bRetry = false;

            switch (wParam.ToInt32())
            {
                case REQUEST_CMD_ID_NAVIGATE:
                    DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), Rx REQUEST_CMD_ID_NAVIGATE, m_bOpenDevice=" +
                        m_bOpenDevice.ToString() + ", m_bSignPadDeviceAlreadyOpened=" + m_bSignPadDeviceAlreadyOpened.ToString());
                    // Navigation resets the session: the sign window, the fingerprint image and
                    // template, the ink, and the canvas rects are all cleared before the new page
                    // loads.
                    if (m_bOpenDevice || m_bSignPadDeviceAlreadyOpened)
                    {
                        // Mouse simulation stops first, so no clicks reach the page while it is
                        // replaced.
                        m_bEnableSignPadMouse = false;
                        TelraRixDrv_ClearSignWnd();
                        TelraRixDrv_HideSignWnd();

                        // The old fingerprint image, its quality bar and its template go with the
                        // old page.
                        if (File.Exists(m_strTempFPImageFilePath))
                        {
                            File.Delete(m_strTempFPImageFilePath);
                        }
                        m_nLastFPImageQuality = -1;
                        m_strFPFeatureBase64Data = String.Empty;

                        ClearSignCanvasObjData(true);
                        // Rects are set to -1 instead of removed, so the canvases keep their UIDs
                        // while the pen hit tests miss them until the new page sends its rects.
                        ResetSignCanvasRectData();

                        string jsonParameters = MMFReadRequestCmdParameters();
                        PPHttpWebSignMgr_RequestParameters requestParas =
                            JsonConvert.DeserializeObject<PPHttpWebSignMgr_RequestParameters>(jsonParameters);

                        int nCmdID = requestParas.nCmdID;
                        string strURL = requestParas.strParameter1;
                        DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), Rx REQUEST_CMD_ID_NAVIGATE, strURL="
                            + strURL);

                        bool bValidURL = true;

                        try
                        {
                            if (strURL != "Initial")
                            {
                                DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), strURL != 'Initial'...");
                                this.Left = m_nLD1000ScreenLeft;
                                this.Top = m_nLD1000ScreenTop;

                                // Only a string containing a scheme separator is accepted;
                                // anything else gets INVALID_URL without navigating.
                                if (strURL.Contains("://") || strURL.Contains(":/"))
                                {
                                    // Maximised on the pad screen, because the window was moved to
                                    // the pad's origin just before.
                                    this.WindowState = WindowState.Maximized;
                                }
                                else
                                {
                                    bValidURL = false;
                                    DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), " +
                                        "Rx REQUEST_CMD_ID_NAVIGATE, Caught Invalid URL !");
                                    // This break leaves the switch case from inside try, so
                                    // finally still runs and posts the one INVALID_URL answer.
                                    break;
                                }
                            }

                            DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), b4 call webView.Source = new Uri(strURL)...");
                            // Setting Source starts navigation and returns at once; the NAVIGATE
                            // response does not wait for the page to load.
                            webView.Source = new Uri(strURL);
                            DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), after call webView.Source = new Uri(strURL) !");
                            string infoMsg = String.Format("this.Left={0}, Top={1}", this.Left, this.Top);
                            DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), " +
                                "Rx REQUEST_CMD_ID_NAVIGATE, " + infoMsg);
                        }
                        catch (Exception ex)
                        {
                            bValidURL = false;
                            DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), " +
                                "Rx REQUEST_CMD_ID_NAVIGATE, webView.Source Exception ! [Err Msg = " + ex.Message + "]");
                        }
                        finally
                        {
                            if (bValidURL)
                            {
                                // After a good navigation, ask for the fingerprint reader to be
                                // opened again (it may have been closed by HIDE_WEB_PAGE).
                                PostMessage(m_MainWndHandle, RWM_PPHTTPWEBSIGNMGR_INITIAL_FP_DEVICE,
                                    IntPtr.Zero, IntPtr.Zero); //Initial Fingerprint Device only...
                                PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                                    RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                                    m_MainWndHandle, MAKELPARAM(ERRID_NO_ERROR, RESPONSE_CMD_ID_NAVIGATE));
                            }
                            else
                            {
                                PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                                    RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                                    m_MainWndHandle, MAKELPARAM(ERRID_LD1000_INVALID_URL,
                                    RESPONSE_CMD_ID_NAVIGATE));
                            }
                        }
                        DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), " +
                            "Rx REQUEST_CMD_ID_NAVIGATE, bValidURL = " + bValidURL.ToString());
                    }
                    else
                    {
                        PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                            RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                            m_MainWndHandle, MAKELPARAM(ERRID_LD1000_SignPad_Not_Connected,
                            RESPONSE_CMD_ID_NAVIGATE));
                        DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), " +
                            "Rx REQUEST_CMD_ID_NAVIGATE, ERRID_LD1000_SignPad_Not_Connected !");
                    }
                    // The response was posted in finally or in the else branch, whichever ran.
                    bRetry = true;
                    break;

                case REQUEST_CMD_ID_SAVEASPDF:
                    DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), Rx REQUEST_CMD_ID_SAVEASPDF, m_bOpenDevice=" +
                        m_bOpenDevice.ToString());
                    if (m_bOpenDevice)
                    {
                        // Only the output path from the request file is used.
                        string jsonParameters = MMFReadRequestCmdParameters();
                        PPHttpWebSignMgr_RequestParameters requestParas =
                            JsonConvert.DeserializeObject<PPHttpWebSignMgr_RequestParameters>(jsonParameters);

                        int nCmdID = requestParas.nCmdID;
                        string strOutputPDFFilePath = requestParas.strParameter1;
                        DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), Rx REQUEST_CMD_ID_SAVEASPDF, strOutputPDFFilePath="
                            + strOutputPDFFilePath);

                        // Fire-and-forget async: the SAVEASPDF response is posted later by
                        // WV2PrintToPDF.
                        WV2PrintToPDF(strOutputPDFFilePath);
                    }
                    else
                    {
                        // Without an open pad, the request is refused at once with Not_Connected.
                        PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                            RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                            m_MainWndHandle, MAKELPARAM(ERRID_LD1000_SignPad_Not_Connected,
                            RESPONSE_CMD_ID_SAVEASPDF));
                        DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), " +
                            "Rx REQUEST_CMD_ID_SAVEASPDF, ERRID_LD1000_SignPad_Not_Connected !");
                    }
                    bRetry = true;
                    break;

                case REQUEST_CMD_ID_ZOOMIN:
                    if (m_bOpenDevice)
                    {
                        // Each request steps the zoom by 0.05, where 1.0 is normal size, so two
                        // ZOOMIN requests from 1.0 give 1.1.
                        webView.ZoomFactor += 0.05;
                        PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                            RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                            m_MainWndHandle, MAKELPARAM(ERRID_NO_ERROR, RESPONSE_CMD_ID_ZOOMIN));
                    }
                    else
                    {
                        PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                            RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                            m_MainWndHandle, MAKELPARAM(ERRID_LD1000_SignPad_Not_Connected,
                            RESPONSE_CMD_ID_ZOOMIN));
                    }
                    bRetry = true;
                    break;

                case REQUEST_CMD_ID_ZOOMOUT:
                    if (m_bOpenDevice)
                    {
                        webView.ZoomFactor -= 0.05;
                        PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                            RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                            m_MainWndHandle, MAKELPARAM(ERRID_NO_ERROR, RESPONSE_CMD_ID_ZOOMOUT));

                    }
                    else
                    {
                        PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                            RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                            m_MainWndHandle, MAKELPARAM(ERRID_LD1000_SignPad_Not_Connected,
                            RESPONSE_CMD_ID_ZOOMOUT));
                    }
                    bRetry = true;
                    break;

                case REQUEST_CMD_ID_ZOOMRESET:
                    if (m_bOpenDevice)
                    {
                        // The zoom returns to normal size.
                        webView.ZoomFactor = 1.00;
                        PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                            RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                            m_MainWndHandle, MAKELPARAM(ERRID_NO_ERROR, RESPONSE_CMD_ID_ZOOMRESET));
                    }
                    else
                    {
                        PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                            RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                            m_MainWndHandle, MAKELPARAM(ERRID_LD1000_SignPad_Not_Connected,
                            RESPONSE_CMD_ID_ZOOMRESET));
                    }
                    bRetry = true;
                    break;

                case REQUEST_CMD_ID_SHUTDOWN:
                    DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), Rx REQUEST_CMD_ID_SHUTDOWN, m_bOpenDevice=" +
                        m_bOpenDevice.ToString());
                    // The devices close before the response. WM_CLOSE then runs Closing, which
                    // calls the shutdown again and finds the devices already closed.
                    ShutdownSignPadAndFPDeviceDrivers();
                    PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                        RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                        m_MainWndHandle, MAKELPARAM(ERRID_NO_ERROR, RESPONSE_CMD_ID_SHUTDOWN));
                    // Posted, not sent, so the SHUTDOWN response is already queued to the driver
                    // before this window starts closing.
                    PostMessage(m_MainWndHandle, WM_CLOSE, (System.IntPtr)0, (System.IntPtr)0);
                    DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), Rx REQUEST_CMD_ID_SHUTDOWN, after PostMessage(m_MainWndHandle, WM_CLOSE, (IntPtr)0, (IntPtr)0) !");
                    bRetry = true;
                    break;

                case REQUEST_CMD_ID_GET_SIGNPAD_ID:
                    DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), Rx REQUEST_CMD_ID_GET_SIGNPAD_ID, m_bOpenDevice=" +
                        m_bOpenDevice.ToString());
                    if (m_bOpenDevice)
                    {
                        //response signpad id
                        PPHttpWebSignMgr_ResponseResults responseResults = new PPHttpWebSignMgr_ResponseResults();
                        responseResults.nCmdID = RESPONSE_CMD_ID_GET_SIGNPAD_ID;
                        responseResults.strResult1 = m_strDeviceSerial;
                        DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), Rx REQUEST_CMD_ID_GET_SIGNPAD_ID, m_strDeviceSerial="
                            + m_strDeviceSerial);
                        string jsonResults = JsonConvert.SerializeObject(responseResults);

                        // The serial goes into the response file before the message is posted, so
                        // it is there when the driver handles the message.
                        MMFWriteResponseCmdResults(jsonResults);
                        PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                            RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                            m_MainWndHandle, MAKELPARAM(ERRID_NO_ERROR, RESPONSE_CMD_ID_GET_SIGNPAD_ID));
                    }
                    else
                    {
                        PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                            RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                            m_MainWndHandle, MAKELPARAM(ERRID_LD1000_SignPad_Not_Connected,
                            RESPONSE_CMD_ID_GET_SIGNPAD_ID));
                        DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), Rx REQUEST_CMD_ID_GET_SIGNPAD_ID, ERRID_LD1000_SignPad_Not_Connected !");
                    }
                    bRetry = true;
                    break;

                case REQUEST_CMD_ID_UPDATE_SIGN_CANVAS_RECT:
                    DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), " +
                        "Rx REQUEST_CMD_ID_UPDATE_SIGN_CANVAS_RECT, m_bOpenDevice=" +
                        m_bOpenDevice.ToString());
                    if (m_bOpenDevice)
                    {
                        string jsonParameters = MMFReadRequestCmdParameters();
                        PPHttpWebSignMgr_RequestParameters requestParas =
                            JsonConvert.DeserializeObject<PPHttpWebSignMgr_RequestParameters>(jsonParameters);

                        int nCmdID = requestParas.nCmdID;
                        DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), " +
                            "Rx REQUEST_CMD_ID_UPDATE_SIGN_CANVAS_RECT, requestParas.nSignCanvasPenWidthLevel=" +
                            requestParas.nSignCanvasPenWidthLevel.ToString());

                        // Values are cut to 16 bits for the native renderer, while the managed
                        // copy below keeps the full ints.
                        TelraRixDrv_UpdateSignWndPosition(
                            (short)requestParas.nSignCanvasRectLeft, (short)requestParas.nSignCanvasRectTop,
                            (short)requestParas.nSignCanvasRectWidth, (short)requestParas.nSignCanvasRectHeight,
                            (short)requestParas.nSignCanvasPenWidthLevel, (short)requestParas.nSignCanvasPenStyle,
                            requestParas.nSignCanvasPenColor);

                        // lParam carries the canvas UID. An unknown UID adds a new canvas and
                        // resets the crop box.
                        int nUID = lParam.ToInt32();
                        // The index is looked up after the renderer has already been given the new
                        // rect.
                        int nIndex = GetIndexInSignCanvasObjList(nUID);
                        DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), after call " +
                            "GetIndexInSignCanvasObjList(), nIndex=" + nIndex.ToString());

                        if (nIndex >= 0)
                        {
                            _SignCanvasObj signCanvasObj = m_SignCanvasObjList[nIndex];

                            signCanvasObj.nUID = nUID;
                            signCanvasObj.signCanvasRect.nLeft = requestParas.nSignCanvasRectLeft;
                            signCanvasObj.signCanvasRect.nTop = requestParas.nSignCanvasRectTop;
                            signCanvasObj.signCanvasRect.nWidth = requestParas.nSignCanvasRectWidth;
                            signCanvasObj.signCanvasRect.nHeight = requestParas.nSignCanvasRectHeight;
                            signCanvasObj.nPenWidthLevel = requestParas.nSignCanvasPenWidthLevel;
                            signCanvasObj.nPenStyle = requestParas.nSignCanvasPenStyle;
                            signCanvasObj.nPenColor = requestParas.nSignCanvasPenColor;

                            string infoMsg = String.Format("signCanvasObj.nUID={0}, signCanvasRect.nLeft={1}, " +
                                "nTop={2}, nWidth={3}, nHeight={4}",
                                signCanvasObj.nUID,
                                signCanvasObj.signCanvasRect.nLeft, signCanvasObj.signCanvasRect.nTop,
                                signCanvasObj.signCanvasRect.nWidth, signCanvasObj.signCanvasRect.nHeight);
                            DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), " +
                                "Rx REQUEST_CMD_ID_UPDATE_SIGN_CANVAS_RECT, " + infoMsg);

                            infoMsg = String.Format("signCanvasObj.nPenWidthLevel={0}, " +
                                "nPenStyle={1}, nPenColor={2:X}",
                                signCanvasObj.nPenWidthLevel, signCanvasObj.nPenStyle, signCanvasObj.nPenColor);
                            DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), " +
                                "Rx REQUEST_CMD_ID_UPDATE_SIGN_CANVAS_RECT, " + infoMsg);

                            if (signCanvasObj.signDataList != null)
                            {
                                infoMsg = String.Format("signCanvasObj.signDataList.Count={0}",
                                    signCanvasObj.signDataList.Count);
                                DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), " +
                                    "Rx REQUEST_CMD_ID_UPDATE_SIGN_CANVAS_RECT, " + infoMsg);
                            }

                            // Write the edited struct copy back; without this the update is lost.
                            m_SignCanvasObjList[nIndex] = signCanvasObj;
                        }
                        else
                        {
                            _SignCanvasObj signCanvasObj = new _SignCanvasObj();

                            signCanvasObj.nUID = nUID;
                            signCanvasObj.signCanvasRect.nLeft = requestParas.nSignCanvasRectLeft;
                            signCanvasObj.signCanvasRect.nTop = requestParas.nSignCanvasRectTop;
                            signCanvasObj.signCanvasRect.nWidth = requestParas.nSignCanvasRectWidth;
                            signCanvasObj.signCanvasRect.nHeight = requestParas.nSignCanvasRectHeight;
                            signCanvasObj.nPenWidthLevel = requestParas.nSignCanvasPenWidthLevel;
                            signCanvasObj.nPenStyle = requestParas.nSignCanvasPenStyle;
                            signCanvasObj.nPenColor = requestParas.nSignCanvasPenColor;

                            string infoMsg = String.Format("signCanvasObj.nUID={0}, signCanvasRect.nLeft={1}, " +
                                "nTop={2}, nWidth={3}, nHeight={4}",
                                signCanvasObj.nUID,
                                signCanvasObj.signCanvasRect.nLeft, signCanvasObj.signCanvasRect.nTop,
                                signCanvasObj.signCanvasRect.nWidth, signCanvasObj.signCanvasRect.nHeight);
                            DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), " +
                                "Rx REQUEST_CMD_ID_UPDATE_SIGN_CANVAS_RECT, " + infoMsg);

                            infoMsg = String.Format("signCanvasObj.nPenWidthLevel={0}, " +
                                "nPenStyle={1}, nPenColor={2:X}",
                                signCanvasObj.nPenWidthLevel, signCanvasObj.nPenStyle, signCanvasObj.nPenColor);
                            DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), " +
                                "Rx REQUEST_CMD_ID_UPDATE_SIGN_CANVAS_RECT, " + infoMsg);

                            m_SignCanvasObjList.Add(signCanvasObj);
                            m_nCropSignImageLeft = 9999;
                            m_nCropSignImageTop = 9999;
                            m_nCropSignImageRight = -1;
                            m_nCropSignImageBottom = -1;
                        }

                        // Answered the same way for a new canvas and an updated one.
                        PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                            RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                            m_MainWndHandle, MAKELPARAM(ERRID_NO_ERROR, RESPONSE_CMD_ID_UPDATE_SIGN_CANVAS_RECT));

                    }
                    else
                    {
                        PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                            RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                            m_MainWndHandle, MAKELPARAM(ERRID_LD1000_SignPad_Not_Connected,
                            RESPONSE_CMD_ID_UPDATE_SIGN_CANVAS_RECT));
                        DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), " +
                            "Rx REQUEST_CMD_ID_UPDATE_SIGN_CANVAS_RECT, ERRID_LD1000_SignPad_Not_Connected !");
                    }
                    bRetry = true;
                    break;

                case REQUEST_CMD_ID_HIDE_WEB_PAGE:
                    DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), Rx REQUEST_CMD_ID_HIDE_WEB_PAGE, m_bOpenDevice=" +
                        m_bOpenDevice.ToString());
                    if (m_bOpenDevice)
                    {
                        //
                        //hide sign wnd and clear data...
                        //
                        TelraRixDrv_ClearSignWnd();
                        TelraRixDrv_HideSignWnd();
                        m_bEnableSignPadMouse = false;
                        // The reader closes only if it is open. m_bHWIsLD1000F stays true, so a
                        // later NAVIGATE or INITIAL_FP_DEVICE opens it again.
                        if (m_hFPDevice != System.IntPtr.Zero)
                        {
                            if (m_bkgrndFingerPrintWorker != null)
                            {
                                DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), after call m_bkgrndFingerPrintWorker.CancelAsync()...");
                                m_bkgrndFingerPrintWorker.CancelAsync();
                                // Gives the fingerprint worker a short time to see cancellation
                                // before its device handle is closed beneath it.
                                System.Threading.Thread.Sleep(100);
                            }
                            ZAZNative.ZAZCloseDeviceEx(m_hFPDevice);
                            m_hFPDevice = System.IntPtr.Zero;
                            DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), after call ZAZNative.ZAZCloseDeviceEx(m_hFPDevice) -> shutdown fingerprint module !");
                        }

                        // The page is hidden by blanking it and shrinking the window to 1x1, not
                        // by closing the window.
                        webView.Source = new Uri("about:blank");
                        this.WindowState = WindowState.Normal;
                        this.Width = 1;
                        this.Height = 1;
                        // UpdateWindowPos makes the hosted browser window follow the new 1x1 size.
                        webView.UpdateWindowPos();
                        DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), Rx REQUEST_CMD_ID_HIDE_WEB_PAGE, after call webView.UpdateWindowPos()...");
                        PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                            RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                            IntPtr.Zero, MAKELPARAM(ERRID_NO_ERROR, RESPONSE_CMD_ID_HIDE_WEB_PAGE));
                    }
                    else
                    {
                        PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                            RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                            m_MainWndHandle, MAKELPARAM(ERRID_LD1000_SignPad_Not_Connected,
                            RESPONSE_CMD_ID_HIDE_WEB_PAGE));
                        DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), " +
                            "Rx REQUEST_CMD_ID_HIDE_WEB_PAGE, ERRID_LD1000_SignPad_Not_Connected !");
                    }
                    bRetry = true;
                    break;

                case REQUEST_CMD_ID_ENABLE_SIGNPAD_MOUSE:
                    DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), " +
                        "Rx REQUEST_CMD_ID_ENABLE_SIGNPAD_MOUSE, m_bOpenDevice=" +
                        m_bOpenDevice.ToString());
                    if (m_bOpenDevice)
                    {
                        //
                        // Bug-fix: disable the mouse of LD1000 while open the js_sdk device
                        //
                        ImportDll.SetPenMouse(0);

                        // Any non-zero lParam enables mouse simulation.
                        m_bEnableSignPadMouse = Convert.ToBoolean(lParam.ToInt32());
                        DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), " +
                            "Rx REQUEST_CMD_ID_ENABLE_SIGNPAD_MOUSE, m_bEnableSignPadMouse=" +
                            m_bEnableSignPadMouse.ToString());
                        PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                            RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                            IntPtr.Zero,
                            MAKELPARAM(ERRID_NO_ERROR, RESPONSE_CMD_ID_ENABLE_SIGNPAD_MOUSE));
                    }
                    else
                    {
                        PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                            RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                            m_MainWndHandle, MAKELPARAM(ERRID_LD1000_SignPad_Not_Connected,
                            RESPONSE_CMD_ID_ENABLE_SIGNPAD_MOUSE));
                        DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), " +
                            "Rx REQUEST_CMD_ID_ENABLE_SIGNPAD_MOUSE, ERRID_LD1000_SignPad_Not_Connected !");
                    }
                    bRetry = true;
                    break;

                case REQUEST_CMD_ID_CLEAR_SIGN_CANVAS_OBJ_DATA:

                    DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), " +
                        "Rx REQUEST_CMD_ID_CLEAR_SIGN_CANVAS_OBJ_DATA, m_bOpenDevice=" +
                        m_bOpenDevice.ToString());
                    if (m_bOpenDevice)
                    {
                        // Clearing drops the fingerprint image, its quality bar and its template
                        // along with the ink, but keeps the canvases and their rects.
                        if (File.Exists(m_strTempFPImageFilePath))
                        {
                            File.Delete(m_strTempFPImageFilePath);
                        }
                        m_nLastFPImageQuality = -1;

                        // The renderer's sign window is cleared as well as the stored ink.
                        TelraRixDrv_ClearSignWnd();
                        m_strFPFeatureBase64Data = String.Empty;

                        ClearSignCanvasObjData(true);
                        DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), " +
                            "Rx REQUEST_CMD_ID_CLEAR_SIGN_CANVAS_OBJ_DATA, after call ClearSignCanvasObjData(true)...");

                        PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                            RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                            IntPtr.Zero,
                            MAKELPARAM(ERRID_NO_ERROR, RESPONSE_CMD_ID_CLEAR_SIGN_CANVAS_OBJ_DATA));
                    }
                    else
                    {
                        PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                            RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                            m_MainWndHandle, MAKELPARAM(ERRID_LD1000_SignPad_Not_Connected,
                            RESPONSE_CMD_ID_CLEAR_SIGN_CANVAS_OBJ_DATA));
                        DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), " +
                            "Rx REQUEST_CMD_ID_CLEAR_SIGN_CANVAS_OBJ_DATA, ERRID_LD1000_SignPad_Not_Connected !");
                    }
                    bRetry = true;
                    break;

                case REQUEST_CMD_ID_GET_FINAL_SIGN_IMAGE_BASE64_DATA:
                    // Non-zero lParam asks for the date/time text to be stamped on the image.
                    m_bEnableDateTimeInfo = (lParam.ToInt32() == 0) ? false : true;
                    DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), Rx REQUEST_CMD_ID_GET_FINAL_SIGN_IMAGE_BASE64_DATA, m_bOpenDevice=" +
                        m_bOpenDevice.ToString() + ", m_bEnableDateTimeInfo=" + m_bEnableDateTimeInfo.ToString());
                    if (m_bOpenDevice)
                    {
                        if (IsThereAnySignOrFPData())
                        {
                            string strFinalSignFPImageFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                            // Fixed output path shared with the driver; each request overwrites
                            // it.
                            strFinalSignFPImageFilePath += "\\pptempfsi.png";

                            // -1/-1 margins are passed to the native call.
                            bool bResult = TelraRixDrv_GetFinalSignImage(strFinalSignFPImageFilePath, -1, -1);
                            DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), after call TelraRixDrv_GetFinalSignImage(), bResult=" +
                                bResult.ToString());
                            if (bResult)
                            {
                                // If the file is not ready within 3 s, the driver is told there is
                                // no image.
                                if (CheckIfTheFileIsReady(strFinalSignFPImageFilePath))
                                {                                    
                                    // The stamped copy goes to its own file. Its result is not
                                    // checked, and the driver is told of success once the plain
                                    // image is ready.
                                    if (m_bEnableDateTimeInfo)
                                    {
                                        AddDateTimeStringInsideImage(strFinalSignFPImageFilePath);
                                    }                                    
                                    PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                                        RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                                        IntPtr.Zero,
                                        MAKELPARAM(ERRID_NO_ERROR, RESPONSE_CMD_ID_GET_FINAL_SIGN_IMAGE_BASE64_DATA));
                                }
                                else
                                {
                                    PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                                        RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                                        IntPtr.Zero,
                                        MAKELPARAM(ERRID_NO_SIGN_OR_FP_DATA, RESPONSE_CMD_ID_GET_FINAL_SIGN_IMAGE_BASE64_DATA));
                                }
                            }
                            else
                            {
                                PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                                    RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                                    IntPtr.Zero,
                                    MAKELPARAM(ERRID_NO_SIGN_OR_FP_DATA, RESPONSE_CMD_ID_GET_FINAL_SIGN_IMAGE_BASE64_DATA));
                            }
                        }
                        else
                        {
                            PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                                RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                                IntPtr.Zero,
                                MAKELPARAM(ERRID_NO_SIGN_OR_FP_DATA, RESPONSE_CMD_ID_GET_FINAL_SIGN_IMAGE_BASE64_DATA));
                        }
                    }
                    else
                    {
                        PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                            RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                            m_MainWndHandle, MAKELPARAM(ERRID_LD1000_SignPad_Not_Connected,
                            RESPONSE_CMD_ID_GET_FINAL_SIGN_IMAGE_BASE64_DATA));
                        DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), Rx REQUEST_CMD_ID_GET_FINAL_SIGN_IMAGE_BASE64_DATA, ERRID_LD1000_SignPad_Not_Connected !");
                    }
                    bRetry = true;
                    break;

                case REQUEST_CMD_ID_GET_SIGN_IMAGE_BASE64_DATA:
                    DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), Rx REQUEST_CMD_ID_GET_SIGN_IMAGE_BASE64_DATA, m_bOpenDevice=" +
                        m_bOpenDevice.ToString());
                    if (m_bOpenDevice)
                    {
                        // The sign window is hidden before the image is made, on both paths that
                        // follow.
                        TelraRixDrv_HideSignWnd();

                        string jsonParameters = MMFReadRequestCmdParameters();
                        PPHttpWebSignMgr_RequestParameters requestParas =
                            JsonConvert.DeserializeObject<PPHttpWebSignMgr_RequestParameters>(jsonParameters);

                        int nCmdID = requestParas.nCmdID;

                        string strOutputPDFFilePath = requestParas.strParameter1;
                        DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), strOutputPDFFilePath=" + strOutputPDFFilePath);

                        int nCropImageHorizontalMargin = requestParas.nCropImageHorizontalMargin;
                        int nCropImageVerticalMargin = requestParas.nCropImageVerticalMargin;
                        string infoMsg = String.Format("nCropImageHorizontalMargin={0}, nCropImageVerticalMargin={1}",
                            nCropImageHorizontalMargin, nCropImageVerticalMargin);
                            
                        DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), " + infoMsg);

                        // When a PDF path is given, the image step runs only after printing; the
                        // async print posts UDM_REQUEST_GET_SIGN_IMAGE_BASE64_DATA_ACTION when it
                        // is done.
                        if (!String.IsNullOrEmpty(strOutputPDFFilePath))
                        {
                            RequestGetSignImageBase64DataAction_WV2PrintToPDF(strOutputPDFFilePath, 
                                nCropImageHorizontalMargin, nCropImageVerticalMargin);
                        }
                        else
                        {
                            RequestGetSignImageBase64DataAction(nCropImageHorizontalMargin, nCropImageVerticalMargin);
                        }
                    }
                    else
                    {
                        PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                            RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                            m_MainWndHandle, MAKELPARAM(ERRID_LD1000_SignPad_Not_Connected,
                            RESPONSE_CMD_ID_GET_SIGN_IMAGE_BASE64_DATA));
                        DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), Rx REQUEST_CMD_ID_GET_SIGN_IMAGE_BASE64_DATA, ERRID_LD1000_SignPad_Not_Connected !");
                    }
                    bRetry = true;
                    break;

                case REQUEST_CMD_ID_GET_MULTI_SIGN_IMAGE_BASE64_DATA:
                    m_bEnableDateTimeInfo = (lParam.ToInt32() == 0) ? false : true;
                    DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), Rx REQUEST_CMD_ID_GET_MULTI_SIGN_IMAGE_BASE64_DATA, m_bOpenDevice=" +
                        m_bOpenDevice.ToString() + ", m_bEnableDateTimeInfo=" + m_bEnableDateTimeInfo.ToString());
                    if (m_bOpenDevice)
                    {
                        TelraRixDrv_HideSignWnd();

                        string jsonParameters = MMFReadRequestCmdParameters();

                        PPHttpWebSignMgr_RequestParameters requestParas =
                            JsonConvert.DeserializeObject<PPHttpWebSignMgr_RequestParameters>(jsonParameters);

                        int nCmdID = requestParas.nCmdID;

                        int nCropImageHorizontalMargin = requestParas.nCropImageHorizontalMargin;
                        int nCropImageVerticalMargin = requestParas.nCropImageVerticalMargin;
                        string infoMsg = String.Format("nCropImageHorizontalMargin={0}, nCropImageVerticalMargin={1}",
                            nCropImageHorizontalMargin, nCropImageVerticalMargin);
                        DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), " + infoMsg);

                        string strFinalSignFPImageFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                        strFinalSignFPImageFilePath += "\\pptempfsi.png";

                        // Margins are cut to short. bResult is only logged, and the response below
                        // does not depend on it.
                        bool bResult = TelraRixDrv_GetFinalSignImage(strFinalSignFPImageFilePath,
                            (short)nCropImageHorizontalMargin, (short)nCropImageVerticalMargin);
                        DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), after call TelraRixDrv_GetFinalSignImage(), bResult=" +
                            bResult.ToString());

                        if (m_bEnableDateTimeInfo)
                        {
                            AddDateTimeStringInsideImage(strFinalSignFPImageFilePath);
                        }

                        // Writes the vector input and runs the converter, waiting up to ~3 s for
                        // its file. The UI thread blocks meanwhile.
                        SaveSignImageDataAsSVGFile();

                        PPHttpWebSignMgr_ResponseResults responseResults = new PPHttpWebSignMgr_ResponseResults();
                        responseResults.nCmdID = RESPONSE_CMD_ID_GET_MULTI_SIGN_IMAGE_BASE64_DATA;
                        // strResult1 carries the fingerprint template, which is empty when no
                        // print was captured. The sign images themselves are left in their shared
                        // files.
                        responseResults.strResult1 = m_strFPFeatureBase64Data;
                        DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), " +
                            "Rx REQUEST_CMD_ID_GET_MULTI_SIGN_IMAGE_BASE64_DATA, m_strFPFeatureBase64Data.Length=" +
                            m_strFPFeatureBase64Data.Length.ToString());
                        string jsonResults = JsonConvert.SerializeObject(responseResults);

                        // The result is written to the response file before the message is posted.
                        MMFWriteResponseCmdResults(jsonResults);

                        PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                            RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                            IntPtr.Zero,
                            MAKELPARAM(ERRID_NO_ERROR, RESPONSE_CMD_ID_GET_MULTI_SIGN_IMAGE_BASE64_DATA));
                    }
                    else
                    {
                        PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                            RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                            m_MainWndHandle, MAKELPARAM(ERRID_LD1000_SignPad_Not_Connected,
                            RESPONSE_CMD_ID_GET_MULTI_SIGN_IMAGE_BASE64_DATA));
                        DebugWriter.WriteLog("ProcessRequestCmdFromPPHttpWebSignDriver(), Rx REQUEST_CMD_ID_GET_MULTI_SIGN_IMAGE_BASE64_DATA, ERRID_LD1000_SignPad_Not_Connected !");
                    }
                    bRetry = true;
                    break;                
            }
            return bRetry;
        }

        /// <summary>
        /// Request block layout: a UInt16 byte length at offset 0, then that many UTF-8 JSON bytes
        /// from offset 2. The driver must have created the mapping first, or OpenExisting throws.
        /// </summary>
        private string MMFReadRequestCmdParameters()
        {
            if (m_MMF_RequestCmdParameters == null)
            {
                m_MMF_RequestCmdParameters = MemoryMappedFile.OpenExisting("PPHttpWebSignMgr_RequestCmdParameters");
            }
            if (m_MMVAccessor_RequestCmdParameters == null)
            {
                // A view over the whole mapping, kept for later requests.
                m_MMVAccessor_RequestCmdParameters = m_MMF_RequestCmdParameters.CreateViewAccessor();
            }

            string strJSON = string.Empty;

            if (m_MMF_RequestCmdParameters != null && m_MMVAccessor_RequestCmdParameters != null)
            {
                // The length prefix decides how many bytes are read; a prefix of 45 reads bytes 2
                // to 46.
                int nDataLen = m_MMVAccessor_RequestCmdParameters.ReadUInt16(0);
                byte[] buffer = new byte[nDataLen];

                m_MMVAccessor_RequestCmdParameters.ReadArray(2, buffer, 0, buffer.Length);

                // The bytes are decoded as UTF-8, matching how the response side encodes its JSON.
                strJSON = System.Text.Encoding.UTF8.GetString(buffer);
            }
            return strJSON;
        }

        /// <summary>
        /// Prints the current page to PDF, then always posts the image request to itself, whether
        /// printing succeeded or failed.
        /// </summary>
        private async void RequestGetSignImageBase64DataAction_WV2PrintToPDF(
            string strOutputPDFFilePath, int nHorMargin, int nVerMargin)
        {
            DebugWriter.WriteLog("RequestGetSignImageBase64DataAction_WV2PrintToPDF() enter, strOutputPDFFilePath=" +
                strOutputPDFFilePath);
            try
            {
                // A new environment is created only to build print settings; the print itself uses
                // the webView's existing one.
                CoreWebView2Environment browserenvironment = 
                    await CoreWebView2Environment.CreateAsync(null, null, null);
                CoreWebView2PrintSettings printSettings = null;
                printSettings = browserenvironment.CreatePrintSettings();
                // Zero margins so the page prints edge to edge.
                printSettings.MarginLeft = 0.0;
                printSettings.MarginTop = 0.0;
                printSettings.MarginRight = 0.0;
                printSettings.MarginBottom = 0.0;
                // webView.CoreWebView2 is null until InitialWebView2 has finished, and the
                // exception that follows is caught below.
                bool isSuccessful = await webView.CoreWebView2.PrintToPdfAsync(strOutputPDFFilePath,
                    printSettings);
                if (isSuccessful)
                {
                    DebugWriter.WriteLog("RequestGetSignImageBase64DataAction_WV2PrintToPDF(), after call webView.CoreWebView2.PrintToPdfAsync(), isSuccessful==true...");
                }
                else
                {
                    DebugWriter.WriteLog("RequestGetSignImageBase64DataAction_WV2PrintToPDF(), after call webView.CoreWebView2.PrintToPdfAsync(), isSuccessful==false !");
                }
            }
            catch (Exception ex)
            {
                string strErrMsg = ex.Message;
                DebugWriter.WriteLog("RequestGetSignImageBase64DataAction_WV2PrintToPDF(), strErrMsg=" + strErrMsg);
            }

            PostMessage(m_MainWndHandle, UDM_REQUEST_GET_SIGN_IMAGE_BASE64_DATA_ACTION,
                (IntPtr)nHorMargin, (IntPtr)nVerMargin);
            DebugWriter.WriteLog("RequestGetSignImageBase64DataAction_WV2PrintToPDF() - leave !");
        }

        /// <summary>
        /// Sends SAVEASPDF success or failure once printing finishes. An exception is only logged,
        /// and no response is sent.
        /// </summary>
        private async void WV2PrintToPDF(string strOutputPDFFilePath)
        {
            DebugWriter.WriteLog("WV2PrintToPDF() enter, strOutputPDFFilePath=" + strOutputPDFFilePath);
            try
            {
                CoreWebView2Environment browserenvironment = 
                    await CoreWebView2Environment.CreateAsync(null, null, null);
                CoreWebView2PrintSettings printSettings = null;
                printSettings = browserenvironment.CreatePrintSettings();
                // The same zero-margin settings as the print for the image request.
                printSettings.MarginLeft = 0.0;
                printSettings.MarginTop = 0.0;
                printSettings.MarginRight = 0.0;
                printSettings.MarginBottom = 0.0;
                bool isSuccessful = await webView.CoreWebView2.PrintToPdfAsync(strOutputPDFFilePath, 
                    printSettings);
                if (isSuccessful)
                {
                    DebugWriter.WriteLog("WV2PrintToPDF(), after call webView.CoreWebView2.PrintToPdfAsync(), isSuccessful==true...");
                    PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                        RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                        m_MainWndHandle, MAKELPARAM(ERRID_NO_ERROR, RESPONSE_CMD_ID_SAVEASPDF));
                    DebugWriter.WriteLog("WV2PrintToPDF(), RESPONSE_CMD_ID_SAVEASPDF with ERRID_NO_ERROR");
                }
                else
                {
                    DebugWriter.WriteLog("WV2PrintToPDF(), after call webView.CoreWebView2.PrintToPdfAsync(), isSuccessful==false !");
                    PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                        RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                        m_MainWndHandle, MAKELPARAM(ERRID_LD1000_FailedToSaveAsPDF,
                        RESPONSE_CMD_ID_SAVEASPDF));
                    DebugWriter.WriteLog("WV2PrintToPDF(), RESPONSE_CMD_ID_SAVEASPDF with ERRID_LD1000_FailedToSaveAsPDF");
                }
            }
            catch (Exception ex)
            {
                string strErrMsg = ex.Message;
                DebugWriter.WriteLog("WV2PrintToPDF(), strErrMsg=" + strErrMsg);
            }
            DebugWriter.WriteLog("WV2PrintToPDF() - leave !");
        }

        /// <summary>
        /// Response block layout matches the request block: a UInt16 length, then UTF-8 bytes at
        /// offset 2. This process creates the mapping on first use.
        /// </summary>
        private void MMFWriteResponseCmdResults(string strData)
        {
            DebugWriter.WriteLog("MMFWriteResponseCmdResults() enter...");
            try
            {
                if (m_MMF_ResponseCmdResults == null)
                {
                    DebugWriter.WriteLog("MMFWriteResponseCmdResults(), m_MMF_ResponseCmdResults == null, MemoryMappedFile.CreateNew()...");
                    // CreateNew throws if a mapping with this name already exists. The exception
                    // is only logged, and nothing is written.
                    m_MMF_ResponseCmdResults = MemoryMappedFile.CreateNew("PPHttpWebSignMgr_ResponseCmdResults",
                        MMF_RESPONSE_CMD_RESULTS_MAX_SIZE);
                }

                if (m_MMVAccessor_ResponseCmdResults == null)
                {
                    DebugWriter.WriteLog("MMFWriteResponseCmdResults(), m_MMVAccessor_ResponseCmdResults == null, m_MMF_ResponseCmdResults.CreateViewAccessor()...");
                    m_MMVAccessor_ResponseCmdResults = m_MMF_ResponseCmdResults.CreateViewAccessor();
                }

                if (m_MMF_ResponseCmdResults != null && m_MMVAccessor_ResponseCmdResults != null)
                {
                    var byteString = System.Text.Encoding.UTF8.GetBytes(strData);
                    // The length is written as a ushort; 60 bytes of JSON write 60 at offset 0 and
                    // the bytes from offset 2.
                    m_MMVAccessor_ResponseCmdResults.Write(0, (ushort)byteString.Length);
                    m_MMVAccessor_ResponseCmdResults.WriteArray(2, byteString, 0, byteString.Length);
                    DebugWriter.WriteLog("MMFWriteResponseCmdResults(), after call m_MMVAccessor_ResponseCmdResults.WriteArray()...");
                }
            }
            catch (Exception ex)
            {
                string strErrMsg = ex.Message;
                DebugWriter.WriteLog("MMFWriteResponseCmdResults(), exception, err : " + strErrMsg);
            }

            DebugWriter.WriteLog("MMFWriteResponseCmdResults() - leave !");
        }

        /// <summary>
        /// Starts a stroke on the canvas under the point. The first ink point is recorded only on
        /// the next move, from the stored last values.
        /// </summary>
        private void OnPenDown(System.IntPtr wParam, System.IntPtr lParam)
        {
            int nRawXY = wParam.ToInt32();
            // Unpacks what the pen worker packed with MAKEWPARAM: X in the low 16 bits, Y in the
            // high.
            int nRawY = nRawXY >> 16;
            int nRawX = nRawXY & 0x0000ffff;
            int nPressure = lParam.ToInt32();

            // The same integer scaling as SimulateMouseEvent, so raw X 21692 gives 1280.
            int nCurrentScreenX = nRawX * LD1000_SCREEN_WIDTH / LD1000_PAD_WIDTH;
            int nCurrentScreenY = nRawY * LD1000_SCREEN_HEIGHT / LD1000_PAD_HEIGHT;
            System.Drawing.Point ptCurrentScreenXY = new System.Drawing.Point(nCurrentScreenX, nCurrentScreenY);

            int nIndex;
            // Only the first canvas that contains the point takes the stroke.
            bool bValidSignArea = CheckIfAllowSignature(ptCurrentScreenXY, out nIndex);

            if (bValidSignArea)
            {
                // The renderer is given the raw values, not screen pixels.
                TelraRixDrv_RenderRawDataOnSignWnd((Int16)UDM_TELRARIX_LD1000_PENDOWN,
                    (Int16)nRawX, (Int16)nRawY, (Int16)nPressure);

                _SignCanvasObj signCanvasObj = m_SignCanvasObjList[nIndex];
                signCanvasObj.nLastRawX = nRawX;
                signCanvasObj.nLastRawY = nRawY;
                signCanvasObj.nLastPressure = nPressure;
                // b1stPenDown and bPenDown together make the next move on this canvas begin the
                // stroke's record list.
                signCanvasObj.b1stPenDown = true;
                signCanvasObj.bPenDown = true;
                m_SignCanvasObjList[nIndex] = signCanvasObj;

                // Widens the ink bounding box (pad-screen pixels) used for cropping and the SVG UI
                // area.
                if (nCurrentScreenX < m_nCropSignImageLeft)
                {
                    m_nCropSignImageLeft = nCurrentScreenX;
                }

                if (nCurrentScreenX > m_nCropSignImageRight)
                {
                    m_nCropSignImageRight = nCurrentScreenX;
                }

                if (nCurrentScreenY < m_nCropSignImageTop)
                {
                    m_nCropSignImageTop = nCurrentScreenY;
                }

                if (nCurrentScreenY > m_nCropSignImageBottom)
                {
                    m_nCropSignImageBottom = nCurrentScreenY;
                }                
            }
        }

        /// <summary>
        /// Adds a point only when the pixel position changes. Moves over no canvas, or with no
        /// stroke begun, are ignored.
        /// </summary>
        private void OnPenMove(System.IntPtr wParam, System.IntPtr lParam)
        {
            int nRawXY = wParam.ToInt32();
            int nRawY = nRawXY >> 16;
            int nRawX = nRawXY & 0x0000ffff;
            int nPressure = lParam.ToInt32();

            int nCurrentScreenX = nRawX * LD1000_SCREEN_WIDTH / LD1000_PAD_WIDTH;
            int nCurrentScreenY = nRawY * LD1000_SCREEN_HEIGHT / LD1000_PAD_HEIGHT;
            System.Drawing.Point ptCurrentScreenXY = new System.Drawing.Point(nCurrentScreenX, nCurrentScreenY);

            int nIndex;
            bool bValidSignArea = CheckIfAllowSignature(ptCurrentScreenXY, out nIndex);

            if (bValidSignArea)
            {
                // A move onto a canvas where no pen-down happened is dropped, so a stroke never
                // starts part-way into a canvas.
                if (!(m_SignCanvasObjList[nIndex].bPenDown))
                {
                    return;
                }

                int nLastRawX = m_SignCanvasObjList[nIndex].nLastRawX;
                int nLastRawY = m_SignCanvasObjList[nIndex].nLastRawY;
                int nLastPressure = m_SignCanvasObjList[nIndex].nLastPressure;

                // The first move after a pen-down adds the stored pen-down point, so each stroke
                // starts with a PENDOWN record.
                if (m_SignCanvasObjList[nIndex].b1stPenDown)
                {
                    _SignCanvasObj signCanvasObj = m_SignCanvasObjList[nIndex];
                    signCanvasObj.b1stPenDown = false;
                    if (signCanvasObj.signDataList == null)
                    {
                        signCanvasObj.signDataList = new List<_SignInkData>();
                    }
                    _SignInkData signInkData = new _SignInkData();
                    signInkData.nX = nLastRawX;
                    signInkData.nY = nLastRawY;
                    signInkData.nPressure = nLastPressure;
                    signInkData.nState = TELRARIX_LD1000_PENDOWN;
                    signCanvasObj.signDataList.Add(signInkData);
                    m_SignCanvasObjList[nIndex] = signCanvasObj;
                }

                // Compared in screen pixels. Raw X 17 and 33 both give pixel 1, since 21760 /
                // 21692 and 42240 / 21692 both round down to 1.
                int nLastCurrentScreenX = nLastRawX * LD1000_SCREEN_WIDTH / LD1000_PAD_WIDTH;
                int nLastCurrentScreenY = nLastRawY * LD1000_SCREEN_HEIGHT / LD1000_PAD_HEIGHT;

                bool bRecordMoveData = false;
                // Raw jitter that stays inside the same screen pixel is neither drawn nor
                // recorded, but it still updates the last values.
                if ((nCurrentScreenX != nLastCurrentScreenX) ||
                    (nCurrentScreenY != nLastCurrentScreenY))
                {
                    TelraRixDrv_RenderRawDataOnSignWnd((Int16)UDM_TELRARIX_LD1000_PENMOVE,
                        (Int16)nRawX, (Int16)nRawY, (Int16)nPressure);

                    bRecordMoveData = true;
                    if (nCurrentScreenX < m_nCropSignImageLeft)
                    {
                        m_nCropSignImageLeft = nCurrentScreenX;
                    }

                    if (nCurrentScreenX > m_nCropSignImageRight)
                    {
                        m_nCropSignImageRight = nCurrentScreenX;
                    }

                    if (nCurrentScreenY < m_nCropSignImageTop)
                    {
                        m_nCropSignImageTop = nCurrentScreenY;
                    }

                    if (nCurrentScreenY > m_nCropSignImageBottom)
                    {
                        m_nCropSignImageBottom = nCurrentScreenY;
                    }
                }
                
                // The last values are updated on every move, even one that stays in the same
                // pixel, so jitter is measured from the latest raw point.
                _SignCanvasObj signCanvasObjEx = m_SignCanvasObjList[nIndex];
                signCanvasObjEx.nLastRawX = nRawX;
                signCanvasObjEx.nLastRawY = nRawY;
                signCanvasObjEx.nLastPressure = nPressure;
                if (bRecordMoveData)
                {
                    _SignInkData signInkData = new _SignInkData();
                    signInkData.nX = nRawX;
                    signInkData.nY = nRawY;
                    signInkData.nPressure = nPressure;
                    signInkData.nState = TELRARIX_LD1000_PENMOVE;
                    // signDataList is never null here, because the first-move branch created it
                    // for this stroke.
                    signCanvasObjEx.signDataList.Add(signInkData);
                }
                m_SignCanvasObjList[nIndex] = signCanvasObjEx;                
            }
        }

        /// <summary>
        /// Ends the stroke on the first canvas marked pen-down, wherever the pen is lifted. The
        /// record has zero coordinates; the SVG writer fills in the previous point.
        /// </summary>
        private void OnPenUp(System.IntPtr wParam, System.IntPtr lParam)
        {
            int nRawXY = wParam.ToInt32();
            int nRawY = nRawXY >> 16;
            int nRawX = nRawXY & 0x0000ffff;
            int nPressure = lParam.ToInt32();

            int nIndex = -1;
            // The first canvas marked pen-down is taken, so only one canvas is ever closed per
            // lift.
            for (int i = 0; i < m_SignCanvasObjList.Count; i++)
            {
                if (m_SignCanvasObjList[i].bPenDown)
                {
                    nIndex = i;
                    break;
                }
            }

            if (nIndex >= 0)
            {
                _SignCanvasObj signCanvasObj = m_SignCanvasObjList[nIndex];

                signCanvasObj.bPenDown = false;
                _SignInkData signInkData = new _SignInkData();
                signInkData.nX = 0;
                signInkData.nY = 0;
                signInkData.nPressure = 0;
                signInkData.nState = TELRARIX_LD1000_PENUP;
                // On a canvas with no list yet, a tap that never moved records nothing.
                if (signCanvasObj.signDataList != null)
                {
                    signCanvasObj.signDataList.Add(signInkData);
                }

                m_SignCanvasObjList[nIndex] = signCanvasObj;

                // The renderer's pen-up always gets zero coordinates and pressure.
                TelraRixDrv_RenderRawDataOnSignWnd((Int16)UDM_TELRARIX_LD1000_PENUP, 0, 0, 0);
            }
        }

        private bool CheckIfAllowSimulateMouseEvent(System.Drawing.Point ptCurrentScreenXY)
        {
            bool bValidSimulateMouseArea = false;

            // With mouse simulation off, no packet moves the cursor.
            if (m_bEnableSignPadMouse)
            {
                bValidSimulateMouseArea = true;
                // A point inside any canvas is left to the ink path instead of the mouse.
                foreach (var item in m_SignCanvasObjList)
                {
                    _SignCanvasObj signCanvasObj = item;

                    // Rectangle takes width and height, but the right and bottom edges are passed
                    // here; PtInRect then reads the struct as left, top, right, bottom.
                    System.Drawing.Rectangle rect = new System.Drawing.Rectangle(
                        signCanvasObj.signCanvasRect.nLeft, signCanvasObj.signCanvasRect.nTop,
                        signCanvasObj.signCanvasRect.nLeft + signCanvasObj.signCanvasRect.nWidth,
                        signCanvasObj.signCanvasRect.nTop + signCanvasObj.signCanvasRect.nHeight);

                    if (PtInRect(ref rect, ptCurrentScreenXY))
                    {
                        bValidSimulateMouseArea = false;
                        break;
                    }
                }
            }

            return bValidSimulateMouseArea;
        }

        /// <summary>
        /// Returns the index of the first canvas containing the point, or -1. Rects reset to -1
        /// contain nothing.
        /// </summary>
        private bool CheckIfAllowSignature(System.Drawing.Point ptCurrentScreenXY, out int nSignCanvasID)
        {
            bool bValidSignArea = false;

            nSignCanvasID = -1;
            for (int i = 0; i < m_SignCanvasObjList.Count; i++)
            {
                System.Drawing.Rectangle rect = new System.Drawing.Rectangle(
                    m_SignCanvasObjList[i].signCanvasRect.nLeft, m_SignCanvasObjList[i].signCanvasRect.nTop,
                    m_SignCanvasObjList[i].signCanvasRect.nLeft + m_SignCanvasObjList[i].signCanvasRect.nWidth,
                    m_SignCanvasObjList[i].signCanvasRect.nTop + m_SignCanvasObjList[i].signCanvasRect.nHeight);

                if (PtInRect(ref rect, ptCurrentScreenXY))
                {
                    nSignCanvasID = i;
                    bValidSignArea = true;
                    break;
                }
            }

            return bValidSignArea;
        }

        /// <summary>
        /// A linear search by UID. It returns -1 when the UID is absent, which makes
        /// UPDATE_SIGN_CANVAS_RECT add a canvas.
        /// </summary>
        private int GetIndexInSignCanvasObjList(int nUID)
        {
            int nIndex = -1;

            for (int i = 0; i < m_SignCanvasObjList.Count; i++)
            {
                if (m_SignCanvasObjList[i].nUID == nUID)
                {
                    nIndex = i;
                    break;
                }
            }

            return nIndex;
        }

        //
        // WebView2 Part Here...
        //
        private async void InitialWebView2()
        {
            DebugWriter.WriteLog("InitialWebView2() enter...");
            try
            {
                // Browser data goes under the all-users application data folder.
                string strWV2CacheFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                strWV2CacheFolderPath += "\\PPHttpWebSignMgr.exe.WebView2";

                CoreWebView2EnvironmentOptions options =
                    new CoreWebView2EnvironmentOptions("--disable-features=BlockInsecurePrivateNetworkRequests");
                CoreWebView2Environment environment = 
                    await CoreWebView2Environment.CreateAsync(null, strWV2CacheFolderPath, options);
                // The control is tied to this environment before Source is set, because setting
                // Source first would start the control with a default environment.
                await webView.EnsureCoreWebView2Async(environment);   //will create WebView2 cache in ProgramData...

                DebugWriter.WriteLog("InitialWebView2(), strWV2CacheFolderPath=" + strWV2CacheFolderPath);
                DebugWriter.WriteLog("InitialWebView2(), m_strTargetURL=" + m_strTargetURL);
                // Both "" and "Initial" mean no startup navigation.
                if (m_strTargetURL != "" && m_strTargetURL != "Initial")
                {
                    webView.Source = new Uri(m_strTargetURL);
                }
            }
            catch (Exception ex)
            {
                // Any failure is only logged, and no startup navigation happens.
                string strErrMsg = ex.Message;
                DebugWriter.WriteLog("InitialWebView2(), strErrMsg=" + strErrMsg);
            }

            DebugWriter.WriteLog("InitialWebView2() - leave !");
        }

        private void ResetSignCanvasRectData()
        {
            for (int i = 0; i < m_SignCanvasObjList.Count; i++)
            {
                // Copy, edit and write back for each item, because the entries are structs.
                _SignCanvasObj signCanvasObj = m_SignCanvasObjList[i];
                signCanvasObj.signCanvasRect.nLeft = -1;
                signCanvasObj.signCanvasRect.nTop = -1;
                signCanvasObj.signCanvasRect.nWidth = -1;
                signCanvasObj.signCanvasRect.nHeight = -1;
                m_SignCanvasObjList[i] = signCanvasObj;
            }
        }

        /// <summary>
        /// Always empties the ink lists and resets the crop box. With false, it also removes every
        /// canvas.
        /// </summary>
        private void ClearSignCanvasObjData(bool bClearSignDataListOnly)
        {
            foreach (var item in m_SignCanvasObjList)
            {
                // The copy shares the list object, so Clear also empties the stored list. Unlike
                // the rect edits, this needs no write-back.
                _SignCanvasObj signCanvasObj = item;
                if (signCanvasObj.signDataList != null)
                {
                    if (signCanvasObj.signDataList.Count > 0)
                    {
                        signCanvasObj.signDataList.Clear();
                    }
                }
            }
            m_nCropSignImageLeft = 9999;
            m_nCropSignImageTop = 9999;
            m_nCropSignImageRight = -1;
            m_nCropSignImageBottom = -1;

            if (!bClearSignDataListOnly)
            {
                m_SignCanvasObjList.Clear();
            }
        }

        //
        // Fingerprint Part Here...
        //
        private bool InitialFPDevice()
        {
            // Tries the USB transport first, then UDISK. Sets m_bHWIsLD1000F only on success, and
            // never clears it itself.
            DebugWriter.WriteLog("InitialFPDevice(), enter...");

            // ref lets the library fill in the handle, which stays set when the open succeeds.
            int nResult = ZAZNative.ZAZOpenDeviceEx(ref m_hFPDevice,ZAZNative.DeviceType.USB, 0, 0, 2, 0);
            DebugWriter.WriteLog("InitialFPDevice(), after call ZAZOpenDeviceEx(USB), nResult=" + nResult.ToString());
            if (nResult == 0)
            {
                DebugWriter.WriteLog("InitialFPDevice(), after call ZAZOpenDeviceEx(USB), nResult == 0...");
                m_bHWIsLD1000F = true;
            }
            else
            {
                nResult = ZAZNative.ZAZOpenDeviceEx(ref m_hFPDevice, ZAZNative.DeviceType.UDISK, 0, 0, 2, 0);
                DebugWriter.WriteLog("InitialFPDevice(), after call ZAZOpenDeviceEx(UDISK), nResult=" + nResult.ToString());
                if (nResult == 0)
                {
                    DebugWriter.WriteLog("InitialFPDevice(), after call ZAZOpenDeviceEx(UDISK), nResult == 0...");
                    m_bHWIsLD1000F = true;
                }
            }

            // A handle left behind by a failed open is closed so it is not taken for a live
            // reader.
            if (!m_bHWIsLD1000F && m_hFPDevice != System.IntPtr.Zero)
            {
                DebugWriter.WriteLog("InitialFPDevice(), m_bHWIsLD1000F==false, m_hFPDevice != IntPtr.Zero, b4 call ZAZNative.ZAZCloseDeviceEx(m_hFPDevice) !");
                ZAZNative.ZAZCloseDeviceEx(m_hFPDevice);
                m_hFPDevice = System.IntPtr.Zero;
            }

            if (m_hFPDevice != System.IntPtr.Zero)
            {
                DebugWriter.WriteLog("InitialFPDevice(), m_hFPDevice != IntPtr.Zero...");
            }
            else
            {
                DebugWriter.WriteLog("InitialFPDevice(), m_hFPDevice == IntPtr.Zero !!!");
            }

            DebugWriter.WriteLog("InitialFPDevice() - leave with m_bHWIsLD1000F=" + m_bHWIsLD1000F.ToString());

            // The result reports m_bHWIsLD1000F, so it is true whenever any earlier call had set
            // the flag and nothing has cleared it since.
            return m_bHWIsLD1000F;
        }

        string m_strTempFPRedImageFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
            "\\tempFPRedImage";
        int m_nTempFPRedImageCount = 1;

        /// <summary>
        /// The latest kept capture as a BMP. It is shown on the sign window and deleted on
        /// navigate, clear and re-init.
        /// </summary>
        string m_strTempFPImageFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
            "\\tempFPImage.bmp";
        /// <summary>
        /// The best quality so far, written by the fingerprint worker; -1 accepts any capture.
        /// </summary>
        int m_nLastFPImageQuality = -1;

        /// <summary>
        /// Worker thread: captures fingerprints and keeps only an image better than the best so
        /// far. The displayed image and the template follow the best capture. A negative result
        /// from any step asks for shutdown; a positive one retries.
        /// </summary>
        private void BkgrndFingerPrintWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            DebugWriter.WriteLog("BkgrndFingerPrintWorker_DoWork(), enter...");

            int nResult = -1;
            // uint.MaxValue is passed as the timeout to every reader call.
            uint uiMilliseconds = uint.MaxValue;
            int[] pnImageSize = new int[1];

            int nFPImageX = FP_IMAGE_X;
            int nFPImageY = FP_IMAGE_Y;
            // One byte per pixel, 256 x 288.
            byte[] image = new byte[nFPImageX * nFPImageY];

            int nFPFeatureSize = FP_FEATURE_SIZE;
            int nImgQuality;
            int[] pnMilliseconds = new int[1];
            byte[] tempFPFeature = new byte[nFPFeatureSize];

            DebugWriter.WriteLog("BkgrndFingerPrintWorker_DoWork(), b4 call while (!m_bkgrndFingerPrintWorker.CancellationPending)...");
            while (!m_bkgrndFingerPrintWorker.CancellationPending)
            {
                // 0 means a finger image. A positive value means no finger yet, and the loop asks
                // again. A negative value stops the worker.
                nResult = ZAZNative.ZAZGetImage(m_hFPDevice, uiMilliseconds);
                if (nResult == 0)
                {
                    DebugWriter.WriteLog("BkgrndFingerPrintWorker_DoWork(), b4 call ZAZNative.ZAZUpImage()...");
                    nResult = ZAZNative.ZAZUpImage(m_hFPDevice, uiMilliseconds, image, pnImageSize);
                    if (nResult == 0)
                    {
                        DebugWriter.WriteLog("BkgrndFingerPrintWorker_DoWork(), b4 call ZAZGetImgQuality()...");
                        // Scored on the raw buffer before any file is written.
                        nImgQuality = ZAZGetImgQuality(nFPImageX, nFPImageY, image);
                        // The quality must strictly improve; the bar is reset to -1 by navigate,
                        // clear and re-init.
                        if (nImgQuality <= m_nLastFPImageQuality)
                        {
                            // A capture that is no better than the kept one is dropped before
                            // anything is written.
                            continue;
                        }

                        m_nLastFPImageQuality = nImgQuality;

                        DebugWriter.WriteLog("BkgrndFingerPrintWorker_DoWork(), b4 call ZAZNative.ZAZImgData2BMP()...");
                        nResult = ZAZNative.ZAZImgData2BMP(image, m_strTempFPImageFilePath);
                        if (nResult == 0)
                        {
                            // The sign window shows the file that was just written.
                            TelraRixDrv_RenderFPImageOnSignWnd(m_strTempFPImageFilePath);

                            // The old template is cleared before the new one is made, so a failure
                            // part way leaves no stale template behind.
                            m_strFPFeatureBase64Data = String.Empty; //clear original data first ...

                            DebugWriter.WriteLog("BkgrndFingerPrintWorker_DoWork(), b4 call ZAZNative.ZAZGenChar()...");
                            // The template is made in the reader's buffer 1 and then read back
                            // into tempFPFeature.
                            nResult = ZAZNative.ZAZGenChar(m_hFPDevice, uiMilliseconds, 1);
                            if (nResult == 0)
                            {
                                DebugWriter.WriteLog("BkgrndFingerPrintWorker_DoWork(), b4 call ZAZNative.ZAZUpChar()...");
                                nResult = ZAZNative.ZAZUpChar(m_hFPDevice, uiMilliseconds, 1, tempFPFeature, pnMilliseconds);
                                if (nResult == 0)
                                {
                                    // The whole 512-byte buffer is encoded, which gives 684 base64
                                    // characters.
                                    m_strFPFeatureBase64Data = Convert.ToBase64String(tempFPFeature);
                                    continue;
                                }
                                else
                                {
                                    DebugWriter.WriteLog("BkgrndFingerPrintWorker_DoWork(), after call ZAZNative.ZAZUpChar() Failed ! nResult=" + nResult.ToString());
                                    if (nResult >= 0)
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        PostMessage(m_MainWndHandle, RWM_REQUEST_CMD_TO_PPHTTPWEBSIGNMGR,
                                            (IntPtr)REQUEST_CMD_ID_SHUTDOWN, (IntPtr)0);
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                DebugWriter.WriteLog("BkgrndFingerPrintWorker_DoWork(), after call ZAZNative.ZAZGenChar() Failed ! nResult=" + nResult.ToString());
                                if (nResult >= 0)
                                {
                                    continue;
                                }
                                else
                                {
                                    PostMessage(m_MainWndHandle, RWM_REQUEST_CMD_TO_PPHTTPWEBSIGNMGR,
                                        (IntPtr)REQUEST_CMD_ID_SHUTDOWN, (IntPtr)0);
                                    break;
                                }
                            }
                        }
                        else
                        {
                            DebugWriter.WriteLog("BkgrndFingerPrintWorker_DoWork(), after call ZAZNative.ZAZImgData2BMP() Failed ! nResult=" + nResult.ToString());
                            if (nResult >= 0)
                            {
                                continue;
                            }
                            else
                            {
                                PostMessage(m_MainWndHandle, RWM_REQUEST_CMD_TO_PPHTTPWEBSIGNMGR,
                                    (IntPtr)REQUEST_CMD_ID_SHUTDOWN, (IntPtr)0);
                                break;
                            }
                        }
                    }
                    else
                    {
                        DebugWriter.WriteLog("BkgrndFingerPrintWorker_DoWork(), after call ZAZNative.ZAZUpImage() Failed ! nResult=" + nResult.ToString());
                        if (nResult >= 0)
                        {
                            continue;
                        }
                        else
                        {
                            PostMessage(m_MainWndHandle, RWM_REQUEST_CMD_TO_PPHTTPWEBSIGNMGR,
                                (IntPtr)REQUEST_CMD_ID_SHUTDOWN, (IntPtr)0);
                            break;
                        }
                    }
                }
                else if (nResult < 0)
                {
                    DebugWriter.WriteLog("BkgrndFingerPrintWorker_DoWork(), b4 call PostMessage(...RREQUEST_CMD_ID_SHUTDOWN...)...");
                    PostMessage(m_MainWndHandle, RWM_REQUEST_CMD_TO_PPHTTPWEBSIGNMGR,
                        (IntPtr)REQUEST_CMD_ID_SHUTDOWN, (IntPtr)0);
                    break;
                }
            }

            // As in the pen worker, Cancel is set on every exit from the loop.
            e.Cancel = true;
            DebugWriter.WriteLog("BkgrndFingerPrintWorker_DoWork() - leave !");
        }

        private void BkgrndFingerPrintWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            DebugWriter.WriteLog("BkgrndFingerPrintWorker_RunWorkerCompleted(), enter...");

            // Runs on the UI thread. The null marks the worker as gone for HIDE_WEB_PAGE and the
            // shutdown.
            m_bkgrndFingerPrintWorker.Dispose();
            m_bkgrndFingerPrintWorker = null;
            DebugWriter.WriteLog("BkgrndFingerPrintWorker_RunWorkerCompleted() - leave !");
        }

        /// <summary>
        /// Counts edge-like spots: on a sparse grid, the sum of the differences from four
        /// neighbours must reach 100. The row stride is 256 bytes, while the loop bound includes y
        /// == height.
        /// </summary>
        private int ZAZGetImgQuality(int width, int height, byte[] p_pbImage)
        {
            int x, y, ret = 0;
            // Rows are sampled at y = 15, 55, ... 255 for a height of 288, and each row has 43
            // samples, since (256 - 15) / 5 = 48 and x runs from 5 to 47. The score therefore runs
            // from 0 to 301.
            for (y = 15; y <= height; y += 40)
            {
                int start, wp, value;
                start = 256 * y + 20;
                wp = (width - 15) / 5;
                for (x = 5; x < wp; x++)
                {
                    // Each sample compares the centre of a 5x5 block, two rows down and two
                    // columns right of start, with the block's four corners.
                    value = p_pbImage[start + 512 + 2];
                    if ((Math.Abs(value - p_pbImage[start]) + Math.Abs(value - p_pbImage[start + 4])
                        + Math.Abs(value - p_pbImage[start + 1024]) + Math.Abs(value - p_pbImage[start + 1028])) >= 100)
                    {
                        ret++;
                    }
                    // Each sample steps five pixels to the right.
                    start += 5;
                }
            }
            return ret;
        }

        /// <summary>
        /// Makes a vertically flipped ARGB copy. Pure white becomes transparent, and every other
        /// pixel gets red forced to 255.
        /// </summary>
        private void ConvertAsRedFPImage(string strImageFilePath)
        {
            using (var originalBitmap = new System.Drawing.Bitmap(strImageFilePath))
            {
                using (var newBitmap = new System.Drawing.Bitmap(originalBitmap.Width, originalBitmap.Height,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    for (int i = 0; i < originalBitmap.Width; i++)
                    {
                        for (int j = 0; j < originalBitmap.Height; j++)
                        {
                            System.Drawing.Color originalPixel = originalBitmap.GetPixel(i, j);
                            System.Drawing.Color newPixel = System.Drawing.Color.FromArgb(0, 255, 255, 255);
                            if (originalPixel.R == 255 && originalPixel.G == 255 && originalPixel.B == 255)
                            {
                                newPixel = System.Drawing.Color.FromArgb(0, 255, 255, 255);
                            }
                            else
                            {
                                newPixel = System.Drawing.Color.FromArgb(255, 255, originalPixel.G, originalPixel.B);
                            }

                            newBitmap.SetPixel(i, originalBitmap.Height - 1 - j , newPixel);
                        }
                    }
                    newBitmap.Save(m_strTempFPRedImageFilePath + m_nTempFPRedImageCount.ToString() + ".png",
                        System.Drawing.Imaging.ImageFormat.Png);
                }
            }            
        }

        private bool CheckIfTheDeviceIsConnectedByVidPid()
        {
            DebugWriter.WriteLog("CheckIfTheDeviceIsConnectedByVidPid(), enter...");
            
            // Only the USB ids are checked here. The product name and the screen size are checked
            // later, by detection.
            bool bRet = ImportDll.CheckIfTheHWConnected(LD1000_LD1000F_Signature_Device_VID, 
                LD1000_LD1000F_Signature_Device_PID);
            DebugWriter.WriteLog("CheckIfTheDeviceIsConnectedByVidPid(), bRet=" + bRet.ToString());
            if (!bRet)
            {
                PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                    RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                    m_MainWndHandle, MAKELPARAM(ERRID_LD1000_SignPad_Not_Connected,
                    RESPONSE_CMD_ID_INITIAL_DEVICE));
                DebugWriter.WriteLog("CheckIfTheDeviceIsConnectedByVidPid(), ERRID_LD1000_SignPad_Not_Connected due to vid/pid not found !");
            }

            DebugWriter.WriteLog("CheckIfTheDeviceIsConnectedByVidPid() - leave !");

            return bRet;
        }
        private bool GetDumpLogState()
        {
            IniFile ini = new IniFile(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\PPHttpWebSignDriver.ini");
            string g_bEnableDumpLog = ini.Read("DumpLog", "Settings");

            // Logging is enabled only by a DumpLog value of "yes" (any case) under [Settings]; a
            // missing key reads as "".
            if (g_bEnableDumpLog.Equals("yes", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        private void m_timerInitialDevice_Tick(object sender, EventArgs e)
        {
            DebugWriter.WriteLog("m_timerInitialDevice_Tick() enter...");
            // One-shot timer; it is disabled before anything else so it cannot fire again.
            m_timerInitialDevice.IsEnabled = false;
            m_timerInitialDevice = null;

            DebugWriter.WriteLog("m_timerInitialDevice_Tick(), broadcast message to first instance process...");
            // Posts to its own window, so start-up runs through WndProc like a driver-triggered
            // re-init.
            PostMessage(m_MainWndHandle, RWM_PPHTTPWEBSIGNMGR_INITIAL_DEVICE, (IntPtr)RESPONSE_CMD_ID_INITIAL_DEVICE,
                (IntPtr)ERRID_NO_ERROR);
            DebugWriter.WriteLog("m_timerInitialDevice_Tick() - leave !");
        }

        private void timerCreateFPBackgroundWorker_Tick(object sender, EventArgs e)
        {
            DebugWriter.WriteLog("timerCreateFPBackgroundWorker_Tick() enter...");
            // A one-shot timer, disabled and dropped on its first tick.
            m_timerCreateFPBackgroundWorker.IsEnabled = false;
            m_timerCreateFPBackgroundWorker = null;

            DebugWriter.WriteLog("timerCreateFPBackgroundWorker_Tick(), b4 create m_bkgrndFingerPrintWorker...");
            // The worker reads the m_hFPDevice that was opened before this timer started.
            m_bkgrndFingerPrintWorker = new BackgroundWorker();
            m_bkgrndFingerPrintWorker.WorkerSupportsCancellation = true;
            m_bkgrndFingerPrintWorker.DoWork += new DoWorkEventHandler(BkgrndFingerPrintWorker_DoWork);
            m_bkgrndFingerPrintWorker.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(BkgrndFingerPrintWorker_RunWorkerCompleted);
            m_bkgrndFingerPrintWorker.RunWorkerAsync();
            DebugWriter.WriteLog("timerCreateFPBackgroundWorker_Tick(), after create m_bkgrndFingerPrintWorker !!!");

            DebugWriter.WriteLog("timerCreateFPBackgroundWorker_Tick() - leave !");
        }

        private bool IsThereAnySignOrFPData()
        {
            DebugWriter.WriteLog("IsThereAnySignOrFPData() enter...");
            bool bRet = false;

            // Ink on any canvas counts; failing that, a non-empty template does.
            for (int i = 0; i < m_SignCanvasObjList.Count; i++)
            {
                if (m_SignCanvasObjList[i].signDataList != null)
                {
                    if (m_SignCanvasObjList[i].signDataList.Count > 0)
                    {
                        bRet = true;
                        break;
                    }
                }
            }

            if (!bRet)
            {
                if (!String.IsNullOrEmpty(m_strFPFeatureBase64Data))
                {
                    bRet = true;
                }
            }
            DebugWriter.WriteLog("IsThereAnySignOrFPData() - leave with bRet=" + bRet.ToString());

            return bRet;
        }

        /// <summary>
        /// Writes the first canvas holding ink to ppsvgmgr.ini, then runs ppsvgmgr.exe and waits up
        /// to ~3 s until it can open the SVG exclusively. Returns false on no ink or a negative
        /// rect.
        /// </summary>
        private bool SaveSignImageDataAsSVGFile()
        {
            DebugWriter.WriteLog("SaveSignImageDataAsSVGFile() enter...");
            bool bRet = false;
            int nIndex = -1;
            // Only the first canvas holding ink is written, and ink on later canvases is left out.
            for (int i = 0; i < m_SignCanvasObjList.Count; i++)
            {
                if (m_SignCanvasObjList[i].signDataList != null)
                {
                    if (m_SignCanvasObjList[i].signDataList.Count > 0)
                    {
                        nIndex = i;
                        break;
                    }
                }
            }

            DebugWriter.WriteLog("SaveSignImageDataAsSVGFile(), nIndex=" + nIndex.ToString());
            if (nIndex < 0)
            {
                DebugWriter.WriteLog("SaveSignImageDataAsSVGFile() - leave false due to nIndex < 0 !");
                return bRet;
            }

            //
            // create & fill ppsvgmgr.ini
            _SignCanvasObj currentSignCanvasObj = m_SignCanvasObjList[nIndex];
            int nSignCanvasRectLeft = currentSignCanvasObj.signCanvasRect.nLeft;
            int nSignCanvasRectTop = currentSignCanvasObj.signCanvasRect.nTop;

            int nSignCanvasRectWidth = currentSignCanvasObj.signCanvasRect.nWidth;
            int nSignCanvasRectHeight = currentSignCanvasObj.signCanvasRect.nHeight;

            int nSignCanvasPenWidthResult = currentSignCanvasObj.nPenWidthLevel;
            int nSignCanvasPenStyle = currentSignCanvasObj.nPenStyle;

            // A rect set to -1 by NAVIGATE fails this check.
            if (nSignCanvasRectWidth < 0 || nSignCanvasRectHeight < 0)
            {
                DebugWriter.WriteLog("SaveSignImageDataAsSVGFile() - leave false due to (nSignCanvasRectWidth < 0) || (nSignCanvasRectHeight < 0) !");
                return bRet;
            }

            if (currentSignCanvasObj.signDataList != null)
            {
                int nTotalHWSignPts = currentSignCanvasObj.signDataList.Count;
                DebugWriter.WriteLog("SaveSignImageDataAsSVGFile(), nTotalSignInkDataCount=" + nTotalHWSignPts.ToString());

                string strPPSVGMgrIniFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                strPPSVGMgrIniFilePath += "\\ppsvgmgr.ini";
                DebugWriter.WriteLog("SaveSignImageDataAsSVGFile(), strPPSVGMgrIniFilePath=" + strPPSVGMgrIniFilePath);

                string infoMsg = String.Format("nSignCanvasRectLeft={0}, Top={1}, m_nCropSignImageLeft={2}, Top={3}, Right={4}, Bottom={5}",
                    nSignCanvasRectLeft, nSignCanvasRectTop, m_nCropSignImageLeft, m_nCropSignImageTop,
                    m_nCropSignImageRight, m_nCropSignImageBottom);
                DebugWriter.WriteLog("SaveSignImageDataAsSVGFile(), " + infoMsg);

                string outputLine = String.Empty;

                // The StreamWriter replaces any earlier ppsvgmgr.ini.
                using (var outputStream = new StreamWriter(strPPSVGMgrIniFilePath))
                {
                    //write output to PPSVGMgr.ini
                    outputLine = "[Settings]";
                    outputStream.WriteLine(outputLine);

                    // Pen style is written 0-based (1 becomes 0).
                    outputLine = String.Format("PenStyle={0}", (nSignCanvasPenStyle - 1));
                    outputStream.WriteLine(outputLine);

                    outputLine = String.Format("PenWidth={0}", nSignCanvasPenWidthResult);
                    outputStream.WriteLine(outputLine);

                    outputLine = String.Format("PenWidthLevels={0}", MAX_PEN_WIDTH_LEVEL);
                    outputStream.WriteLine(outputLine);

                    outputLine = String.Format("SVGMaxP={0}", SVG_MAX_PRESSURE);
                    outputStream.WriteLine(outputLine);

                    // The UI area starts 10 px above and left of the ink box, kept at 0 or more.
                    outputLine = String.Format("UIArea_Left={0}", Math.Max(0, m_nCropSignImageLeft - 10));
                    outputStream.WriteLine(outputLine);

                    outputLine = String.Format("UIArea_Top={0}", Math.Max(0, m_nCropSignImageTop - 10));
                    outputStream.WriteLine(outputLine);

                    // The UI area's size is the full pad screen, 1280x800, while its origin
                    // follows the ink.
                    outputLine = String.Format("UIArea_Width={0}", LD1000_SCREEN_WIDTH);
                    outputStream.WriteLine(outputLine);

                    outputLine = String.Format("UIArea_Height={0}", LD1000_SCREEN_HEIGHT);
                    outputStream.WriteLine(outputLine);

                    // The hardware area covers the whole raw range, 0 to 21692 by 0 to 13564.
                    outputLine = String.Format("HWArea_Left={0}", 0);
                    outputStream.WriteLine(outputLine);

                    outputLine = String.Format("HWArea_Top={0}", 0);
                    outputStream.WriteLine(outputLine);

                    outputLine = String.Format("HWArea_Width={0}", LD1000_PAD_WIDTH);
                    outputStream.WriteLine(outputLine);

                    outputLine = String.Format("HWArea_Height={0}", LD1000_PAD_HEIGHT);
                    outputStream.WriteLine(outputLine);

                    outputLine = String.Format("HWPtMaxP={0}", m_nSignPadMaxPressure);
                    outputStream.WriteLine(outputLine);

                    // HWTotalPts counts every record, pen-ups included, to match the 1-based keys
                    // below.
                    outputLine = String.Format("HWTotalPts={0}", nTotalHWSignPts);
                    outputStream.WriteLine(outputLine);

                    //
                    // write content to ppsvgmgr.ini output file
                    //
                    int nRawX = 0;
                    int nRawY = 0;
                    int nPressure = 0;

                    int nLastRawX = 0;
                    int nLastRawY = 0;
                    int nLastPressure = 0;

                    // Keys are numbered from 1, so the third record writes HWPtX3, HWPtY3, HWPtP3
                    // and HWPtUp3.
                    for (int i = 0; i < nTotalHWSignPts; i++)
                    {
                        _SignInkData signInkData = currentSignCanvasObj.signDataList[i];

                        nRawX = signInkData.nX;
                        nRawY = signInkData.nY;
                        nPressure = signInkData.nPressure;

                        // Pen-up records carry no coordinates, so the previous point is written
                        // again with an Up=1 flag.
                        if (signInkData.nState == TELRARIX_LD1000_PENUP)
                        {
                            outputLine = String.Format("HWPtX{0}={1}", (i + 1), nLastRawX);
                            outputStream.WriteLine(outputLine);
                            outputLine = String.Format("HWPtY{0}={1}", (i + 1), nLastRawY);
                            outputStream.WriteLine(outputLine);
                            outputLine = String.Format("HWPtP{0}={1}", (i + 1), nLastPressure);
                            outputStream.WriteLine(outputLine);
                            outputLine = String.Format("HWPtUp{0}=1", (i + 1));
                        }
                        else
                        {
                            outputLine = String.Format("HWPtX{0}={1}", (i + 1), nRawX);
                            outputStream.WriteLine(outputLine);
                            outputLine = String.Format("HWPtY{0}={1}", (i + 1), nRawY);
                            outputStream.WriteLine(outputLine);
                            outputLine = String.Format("HWPtP{0}={1}", (i + 1), nPressure);
                            outputStream.WriteLine(outputLine);
                            outputLine = String.Format("HWPtUp{0}=0", (i + 1));
                        }
                        outputStream.WriteLine(outputLine);

                        nLastRawX = nRawX;
                        nLastRawY = nRawY;
                        nLastPressure = nPressure;
                    }
                }
            }
            else
            {
                DebugWriter.WriteLog("SaveSignImageDataAsSVGFile() - leave false due to (currentSignCanvasObj.signDataList == null) !");
                return bRet;
            }

            //
            // fire ppsvgmgr.exe to output the svg file...
            //
            string strPPHttpWebSignMgrExeFilePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // The converter is looked up in the folder of this executable.
            string strPPSVGMgrExeFilePath = strPPHttpWebSignMgrExeFilePath.Substring(0,
                strPPHttpWebSignMgrExeFilePath.LastIndexOf("\\") + 1);
            strPPSVGMgrExeFilePath += "ppsvgmgr.exe";
            DebugWriter.WriteLog("SaveSignImageDataAsSVGFile(), strPPSVGMgrExeFilePath=" + strPPSVGMgrExeFilePath);
            
            string strOutputSVGFilePath = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            strOutputSVGFilePath += "\\pptempsign.svg";

            // Quoted so a path with spaces stays a single argument.
            string strArg = "\"" + strOutputSVGFilePath + "\"";
            DebugWriter.WriteLog("SaveSignImageDataAsSVGFile(), strArg=" + strArg);

            System.Diagnostics.Process pSVG = new System.Diagnostics.Process();
            pSVG.StartInfo.FileName = strPPSVGMgrExeFilePath;
            pSVG.StartInfo.Arguments = strArg;
            pSVG.Start();
            // Blocks the UI thread until the converter exits.
            pSVG.WaitForExit();
            pSVG.Close();
            pSVG.Dispose();

            // Masked to stay positive, but elapsed time turns negative when TickCount wraps
            // through int.MaxValue, which holds the loop open.
            int nTickCount = Environment.TickCount & int.MaxValue;
            DebugWriter.WriteLog("SaveSignImageDataAsSVGFile(), nTickCount=" + nTickCount.ToString());
            while ((Environment.TickCount & int.MaxValue) - nTickCount < 3000)
            {
                if (File.Exists(strOutputSVGFilePath))
                {
                    DebugWriter.WriteLog("SaveSignImageDataAsSVGFile(), strOutputSVGFilePath existed !");
                    bool bCheckIfTheFileExclusive = false;
                    try
                    {
                        // Opening with FileShare.None succeeds only while no other handle is open,
                        // which is taken to mean the converter has finished writing.
                        using (File.Open(strOutputSVGFilePath, FileMode.Open, FileAccess.Read, FileShare.None))
                        {
                            DebugWriter.WriteLog("SaveSignImageDataAsSVGFile(), File.Open(...FileShare.None...) succeeded...");
                            bCheckIfTheFileExclusive = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        DebugWriter.WriteLog("SaveSignImageDataAsSVGFile(), File.Open(...FileShare.None...) exception, msg=" + ex.Message);
                    }

                    if (bCheckIfTheFileExclusive)
                    {
                        DebugWriter.WriteLog("SaveSignImageDataAsSVGFile(), the output SVG file can be executed Now !");
                        bRet = true;
                        break;
                    }
                }

                // A short sleep between checks; the UI thread stays blocked for the whole wait.
                Thread.Sleep(1);
            }

            DebugWriter.WriteLog("SaveSignImageDataAsSVGFile() - leave with bRet=" + bRet.ToString());

            return bRet;
        }

        /// <summary>
        /// Polls for up to ~3 s until the file exists and can be opened with no sharing, meaning
        /// the writer has closed it. Blocks the calling thread.
        /// </summary>
        private bool CheckIfTheFileIsReady(string strFilePath)
        {
            bool bRet = false;
            // Masked to stay non-negative, as in SaveSignImageDataAsSVGFile.
            int nTickCount = Environment.TickCount & int.MaxValue;
            DebugWriter.WriteLog("CheckIfTheFileIsReady() enter, nTickCount=" + nTickCount.ToString());
            while ((Environment.TickCount & int.MaxValue) - nTickCount < 3000)
            {
                if (File.Exists(strFilePath))
                {
                    DebugWriter.WriteLog("CheckIfTheFileIsReady(), strFilePath existed !");
                    bool bCheckIfTheFileExclusive = false;
                    try
                    {
                        using (File.Open(strFilePath, FileMode.Open, FileAccess.Read, FileShare.None))
                        {
                            DebugWriter.WriteLog("CheckIfTheFileIsReady(), File.Open(...FileShare.None...) succeeded...");
                            bCheckIfTheFileExclusive = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        DebugWriter.WriteLog("CheckIfTheFileIsReady(), File.Open(...FileShare.None...) exception, msg=" + ex.Message);
                    }

                    if (bCheckIfTheFileExclusive)
                    {
                        DebugWriter.WriteLog("CheckIfTheFileIsReady(), the file can be executed Now !");
                        bRet = true;
                        break;
                    }
                }

                Thread.Sleep(1);
            }

            DebugWriter.WriteLog("CheckIfTheFileIsReady() - leave with bRet=" + bRet.ToString());
            return bRet;
        }

        private void RequestGetSignImageBase64DataAction(int nCropImageHorizontalMargin, int nCropImageVerticalMargin)
        {
            string infoMsg = String.Format("nCropImageHorizontalMargin={0}, nCropImageVerticalMargin={1}",
            nCropImageHorizontalMargin, nCropImageVerticalMargin);
            DebugWriter.WriteLog("RequestGetSignImageBase64DataAction() enter, " + infoMsg);

            // The native image is made when either margin is zero or more; both negative skips it.
            if ((nCropImageHorizontalMargin >= 0) || (nCropImageVerticalMargin >= 0))
            {
                string strFinalSignFPImageFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                strFinalSignFPImageFilePath += "\\pptempfsi.png";

                // The margins are cut to 16 bits for the native call; margins of -1 and 0 still
                // make the image.
                bool bResult = TelraRixDrv_GetFinalSignImage(strFinalSignFPImageFilePath,
                    (Int16)nCropImageHorizontalMargin, (Int16)nCropImageVerticalMargin);
                DebugWriter.WriteLog("RequestGetSignImageBase64DataAction(), after call TelraRixDrv_GetFinalSignImage(), bResult=" +
                    bResult.ToString());

                if (m_bEnableDateTimeInfo)
                {
                    AddDateTimeStringInsideImage(strFinalSignFPImageFilePath);
                }
            }

            //
            // output ppsvgmgr input ini and sign image file...
            //
            SaveSignImageDataAsSVGFile();

            // The response carries only the fingerprint template. It is sent whether or not the
            // image or the SVG was produced.
            PPHttpWebSignMgr_ResponseResults responseResults = new PPHttpWebSignMgr_ResponseResults();
            responseResults.nCmdID = RESPONSE_CMD_ID_GET_SIGN_IMAGE_BASE64_DATA;
            responseResults.strResult1 = m_strFPFeatureBase64Data;
            DebugWriter.WriteLog("RequestGetSignImageBase64DataAction(), nCmdID=" +
                responseResults.nCmdID.ToString() + ", m_strFPFeatureBase64Data.Length=" +
                m_strFPFeatureBase64Data.Length.ToString());
            string jsonResults = JsonConvert.SerializeObject(responseResults);

            MMFWriteResponseCmdResults(jsonResults);

            // wParam is zero here, unlike the INITIAL_DEVICE answers, which carry this window's
            // handle.
            PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                IntPtr.Zero,
                MAKELPARAM(ERRID_NO_ERROR, RESPONSE_CMD_ID_GET_SIGN_IMAGE_BASE64_DATA));
            DebugWriter.WriteLog("RequestGetSignImageBase64DataAction() - leave !");
        }

        /// <summary>
        /// Cancels both workers, waits a fixed 100 ms, then closes the pad and the reader. A worker
        /// still inside a blocking call can outlive that wait.
        /// </summary>
        private void ShutdownSignPadAndFPDeviceDrivers()
        {
            DebugWriter.WriteLog("ShutdownSignPadAndFPDeviceDrivers() enter...");
            if (m_bkgrndWorker != null)
            {
                m_bkgrndWorker.CancelAsync();
            }
            if (m_bkgrndFingerPrintWorker != null)
            {
                m_bkgrndFingerPrintWorker.CancelAsync();
            }
            //
            // sleep 100ms to let threads exists before released them
            //
            System.Threading.Thread.Sleep(100);

            if (m_bOpenDevice)
            {
                ImportDll.closeDevice();
                // Cleared so later requests answer Not_Connected and a second shutdown skips
                // closeDevice.
                m_bOpenDevice = false;
            }
            
            if (m_hFPDevice != System.IntPtr.Zero)
            {
                ZAZNative.ZAZCloseDeviceEx(m_hFPDevice);
                // Zeroed so INITIAL_FP_DEVICE and the INITIAL_DEVICE path see the reader as
                // closed.
                m_hFPDevice = System.IntPtr.Zero;
            }

            DebugWriter.WriteLog("ShutdownSignPadAndFPDeviceDrivers() - leave !");
        }

        /// <summary>
        /// Re-opens the pad after a shutdown by polling until zero devices are reported. The 5 s
        /// timeout reads m_nLastTickCount, which this path does not set.
        /// </summary>
        private void timerCreateSignPadAndFPBackgroundWorker_Tick(object sender, EventArgs e)
        {
            DebugWriter.WriteLog("timerCreateSignPadAndFPBackgroundWorker_Tick() enter...");

            System.IntPtr nNum = System.IntPtr.Zero;

            if ((ImportDll.getDeviceInfo(ImportDll.DEVINFO_COUNT, out nNum) > 0) && (nNum.ToInt32() == 0))
            {
                m_timerCreateSignPadAndFPBackgroundWorker.Stop();
                m_timerCreateSignPadAndFPBackgroundWorker = null;
                DebugWriter.WriteLog("timerCreateSignPadAndFPBackgroundWorker_Tick(), " +
                    "m_timerCreateSignPadAndFPBackgroundWorker = null !");

                if (ImportDll.openDevice() == 1)
                {
                    m_bOpenDevice = true;

                    DebugWriter.WriteLog("timerCreateSignPadAndFPBackgroundWorker_Tick(), m_bOpenDevice == true...");

                    m_bkgrndWorker = new BackgroundWorker();
                    m_bkgrndWorker.WorkerSupportsCancellation = true;

                    m_bkgrndWorker.DoWork += new DoWorkEventHandler(BkgrndWorker_DoWork);
                    m_bkgrndWorker.RunWorkerCompleted +=
                        new RunWorkerCompletedEventHandler(BkgrndWorker_RunWorkerCompleted);
                    m_bkgrndWorker.RunWorkerAsync();
                    DebugWriter.WriteLog("timerCreateSignPadAndFPBackgroundWorker_Tick(), after call m_bkgrndWorker.RunWorkerAsync()...");

                    // The reader reopens through INITIAL_FP_DEVICE, which acts only if a reader
                    // was present before and is now closed.
                    PostMessage(m_MainWndHandle, RWM_PPHTTPWEBSIGNMGR_INITIAL_FP_DEVICE, IntPtr.Zero,
                        IntPtr.Zero); //Initial Fingerprint Device only...
                    PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                        RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                        m_MainWndHandle, MAKELPARAM(ERRID_NO_ERROR, RESPONSE_CMD_ID_INITIAL_DEVICE));
                    DebugWriter.WriteLog("timerCreateSignPadAndFPBackgroundWorker_Tick(), INITIAL_DEVICE ok...");
                }
                else
                {
                    Visibility = Visibility.Collapsed;
                    PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                        RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                        m_MainWndHandle, MAKELPARAM(ERRID_LD1000_FailedToOpenDevice,
                        RESPONSE_CMD_ID_INITIAL_DEVICE));

                    DebugWriter.WriteLog("timerCreateSignPadAndFPBackgroundWorker_Tick(), ERRID_LD1000_FailedToOpenDevice !");
                }
                // Cleared after either result, so a later INITIAL_SIGNPAD_AND_FP_DEVICE does
                // nothing until the flag is set again.
                m_bSignPadDeviceAlreadyOpened = false;
            }
            else
            {
                if (System.Environment.TickCount - m_nLastTickCount > 5000)
                {
                    Visibility = Visibility.Collapsed;

                    m_timerCreateSignPadAndFPBackgroundWorker.Stop();
                    m_timerCreateSignPadAndFPBackgroundWorker = null;
                    PostMessage(m_PPHttpWebSignDriverMainWndHandle,
                        RESPONSE_CMD_FROM_PPHTTPWEBSIGNMGR,
                        m_MainWndHandle, MAKELPARAM(ERRID_LD1000_SignPad_Not_Connected,
                        RESPONSE_CMD_ID_INITIAL_DEVICE));
                    DebugWriter.WriteLog("timerCreateSignPadAndFPBackgroundWorker_Tick(), ERRID_LD1000_SignPad_Not_Connected !");
                    m_bSignPadDeviceAlreadyOpened = false;
                }
            }
            DebugWriter.WriteLog("timerCreateSignPadAndFPBackgroundWorker_Tick() - leave !");
        }

        /// <summary>
        /// Redraws the image at DPI-scaled size with the current time at bottom right, then saves
        /// it to pptempsignwithdt.png. The source image is left unchanged.
        /// </summary>
        private bool AddDateTimeStringInsideImage(string imagePath)
        {
            DebugWriter.WriteLog("AddDateTimeStringInsideImage() enter, imagePath=" + imagePath);

            bool bRet = false;

            try
            {
                System.Windows.Media.Imaging.BitmapImage bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                // IgnoreImageCache and OnLoad make the image read the current file in full and
                // release it, because later requests rewrite the same path.
                bitmap.UriSource = new Uri(imagePath);
                bitmap.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.EndInit();

                // The logical size is multiplied by the ratio: at 1.5, a 400-unit width becomes
                // 600 units.
                int nImageWidth = (int)(bitmap.Width * Util.dpiXRatio);
                int nImageHeight = (int)(bitmap.Height * Util.dpiYRatio);

                string infoMsg = String.Format("bitmap.Width={0}, Height={1}, nImageWidth={2}, nImageHeight={3}",
                    bitmap.Width, bitmap.Height, nImageWidth, nImageHeight);
                DebugWriter.WriteLog("AddDateTimeStringInsideImage(), " + infoMsg);

                System.Windows.Media.DrawingVisual drawingVisual = new System.Windows.Media.DrawingVisual();
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(drawingVisual, System.Windows.Media.BitmapScalingMode.HighQuality);
                using (System.Windows.Media.DrawingContext drawingContext = drawingVisual.RenderOpen())
                {
                    drawingContext.DrawImage(bitmap, new System.Windows.Rect(0, 0, nImageWidth, nImageHeight));

                    // Create a formatted text string
                    System.Windows.Media.FormattedText FText = new System.Windows.Media.FormattedText(
                      System.DateTime.Now.ToString(),
                      System.Globalization.CultureInfo.GetCultureInfo("en-us"),
                      System.Windows.FlowDirection.LeftToRight,
                      new System.Windows.Media.Typeface("Verdana"),
                      14, // font size
                      System.Windows.Media.Brushes.Black,    //Color
                      System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip);

                    // Aligned to the bottom right: on a 600x200 image, text 150 wide and 17 high
                    // is drawn at (450, 183).
                    int nXpos = (int)(nImageWidth - FText.Width);
                    int nYpos = (int)(nImageHeight - FText.Height);
                    drawingContext.DrawText(FText, new System.Windows.Point(nXpos, nYpos));
                }
                // ContentBounds covers what was drawn, so the output takes the scaled size,
                // 600x200 in the example above.
                var bounds = drawingVisual.ContentBounds;
                var bitmapEx = new System.Windows.Media.Imaging.RenderTargetBitmap((int)bounds.Width,
                    (int)bounds.Height, 96d, 96d, System.Windows.Media.PixelFormats.Pbgra32);
                bitmapEx.Render(drawingVisual);

                infoMsg = String.Format("bounds.Width={0}, Height={1}", bounds.Width, bounds.Height);
                DebugWriter.WriteLog("AddDateTimeStringInsideImage(), " + infoMsg);

                var pngEncoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                pngEncoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmapEx));
                m_strSignImageWithDateTimeStringFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                m_strSignImageWithDateTimeStringFilePath += "\\pptempsignwithdt.png";
                using (System.IO.FileStream fileStream = new FileStream(m_strSignImageWithDateTimeStringFilePath, FileMode.Create))
                {
                    pngEncoder.Save(fileStream);
                    pngEncoder = null;
                }
                bitmap = null;
                bitmapEx = null;
                drawingVisual = null;

                bRet = true;
            }
            catch(Exception ex)
            {
                string strErrorMsg = ex.Message;
                DebugWriter.WriteLog("AddDateTimeStringInsideImage(), exception ! strErrorMsg=" + strErrorMsg);
            }

            // Runs even after an exception; the path may then be empty or left over from an
            // earlier call.
            if (CheckIfTheFileIsReady(m_strSignImageWithDateTimeStringFilePath))
            {
                DebugWriter.WriteLog("AddDateTimeStringInsideImage(), bIsTheFileReady==true...");
            }
            DebugWriter.WriteLog("AddDateTimeStringInsideImage(), m_strSignImageWithDateTimeStringFilePath=" +
                m_strSignImageWithDateTimeStringFilePath);
            DebugWriter.WriteLog("AddDateTimeStringInsideImage() - leave with bRet = " + bRet.ToString());
            return bRet;
        }
    }
}
