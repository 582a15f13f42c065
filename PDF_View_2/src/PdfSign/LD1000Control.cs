/*
 * Drives a pen tablet that has its own screen through a native library and turns its pen packets
 * into Windows mouse input. Initialization loads the library and opens the device, then polls
 * until the device is connected and the firmware is ready. It then reads vendor, product, pressure
 * level, axis ranges and serial, turns the device's mouse mode off, and finds the tablet's monitor
 * among the system displays. deviceInfo and windowRect from that step feed StartLD1000Worker,
 * which sets up the scaling and starts the worker. MoveMouse then maps each packet into that
 * monitor's pixel rectangle and the virtual-desktop range, sending moves and left-button presses
 * and releases through SendInput. The expected order is Initial (or InitialAsync),
 * StartLD1000Worker, MoveMouse per packet, then UnInitial, which aborts, closes, unloads, deletes
 * image folders and parks the cursor on the primary screen.
 */
using Microsoft.Win32;
using PDF_View_2;
using PDF_View_2.LD1000;
using PDF_View_2.LD1000F;
using PDF_View_2.LD700;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using static System.Windows.Forms.DataFormats;

namespace PdfSign
{
    /// <summary>                                                                         
    /// This is a class for these interface of LD1000, including tablet and signpad first generation
    /// </summary>
    public abstract class LD1000Control
    {
        /// <summary>
        /// Filled by InitLD1000 or InitLD1000Async; its MonitorBounds hold the digitizer's X and Y
        /// axis min/max in device units, which StartLD1000Worker turns into digitizerWidth and
        /// digitizerHeight.
        /// </summary>
        internal PDF_View_2.LD700.DeviceInfo deviceInfo;
        /// <summary>
        /// Adapter name chosen by EnumDisplay, or the name of the first 1280x800 monitor when it is
        /// still empty at monitor enumeration; MyEnumMonitorsDelegate compares it with each
        /// monitor's device name to pick windowRect.
        /// </summary>
        internal string screenDeviceName;

        /// <summary>
        /// Checked by both initial methods and by PPLD1000_GetSerial, and cleared by
        /// PPLD1000_UnInitial.
        /// </summary>
        internal bool isInited;
        /// <summary>
        /// Created on first use by StartLD1000Worker and set back to null by PPLD1000_UnInitial, so
        /// the next start builds a new worker with the handlers then supplied.
        /// </summary>
        internal BackgroundWorker Ld1000Worker;

        /// <summary>
        /// Pressure of the previous packet, static and therefore shared by every instance;
        /// MoveMouse compares it with the current pressure to detect pen-down and pen-up edges.
        /// </summary>
        private static int lastP = 0;

        /// <summary>
        /// Virtual-desktop origin and size in pixels, set by StartLD1000Worker; until it runs all
        /// four are 0, and both cursor helpers then send coordinates 0,0.
        /// </summary>
        private int allScreenLeft;
        private int allScreenTop;
        private int allScreenWidth;
        private int allScreenHeight;
        /// <summary>
        /// Digitizer span in device units (axis max minus min); MoveMouse divides by it, so it must
        /// be set before packets arrive.
        /// </summary>
        internal int digitizerWidth;
        internal int digitizerHeight;
        /// <summary>
        /// Pixel rectangle of the tablet's monitor on the virtual desktop, set by the monitor
        /// callback; an empty rectangle after enumeration means no monitor matched. workingArea is
        /// the same monitor's work area.
        /// </summary>
        internal Win32.RECT windowRect;
        internal Win32.RECT workingArea;
        readonly internal DateTime validateDate = new(2023, 6, 30);

        /// <summary>
        /// The constructor is internal, so only types in this assembly can derive from the class.
        /// Making the process DPI aware means GetSystemMetrics and GetMonitorInfo report unscaled
        /// pixels, keeping the pen-to-screen mapping in one unit.
        /// </summary>
        internal LD1000Control()
        {
            // let process scaled resolution was filtered out
            Win32.SetProcessDPIAware();
        }

        /// <summary>
        /// Returns AlreadyInitialized without touching the device when isInited is set.
        /// </summary>
        internal virtual ErrorCode PPLD1000_Initial(DeviceType type)
        {
            Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, $"PPLD1000_Initial()...");
            if (isInited)
            {
                Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, $"Already initialized.");
                return ErrorCode.AlreadyInitialized;
            }
            // Blocks the caller during device polling: each of the two wait loops in InitLD1000
            // can take up to about 3 seconds (30 tries, 100 ms apart).
            var rtn = InitLD1000();
            // Any failure once the DLL is loaded closes the device and unloads the DLL here, so a
            // retry opens it afresh.
            if (rtn != ErrorCode.Success && rtn != ErrorCode.DllLoadFail)
            {
                Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, $"InitLD1000() failed, close device anyway.");
                LD1000Native.CloseLd1000Device();
                LD1000Native.UnloadDll();
            }
            return rtn;
        }

        /// <summary>
        /// Same contract as PPLD1000_Initial, but the wait loops in InitLD1000Async use Task.Delay,
        /// so the calling thread is free between status queries; the native calls themselves still
        /// run synchronously.
        /// </summary>
        internal virtual async Task<ErrorCode> PPLD1000_InitialAsync(DeviceType type)
        {
            Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, $"PPLD1000_InitialAsync()...");

            if (isInited)
            {
                Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, $"Already initialized.");
                return ErrorCode.AlreadyInitialized;
            }
            var rtn = await InitLD1000Async();
            // Same cleanup rule as the synchronous path: any failure once the DLL is loaded
            // closes the device and unloads the DLL.
            if (rtn != ErrorCode.Success && rtn != ErrorCode.DllLoadFail)
            {
                Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, $"InitLD1000Async() failed, close device anyway.");
                LD1000Native.CloseLd1000Device();
                LD1000Native.UnloadDll();
            }
            return rtn;
        }

        /// <summary>
        /// Tears down in a fixed order: the subclass's Abort first, then the worker cancellation
        /// request, device close, library unload and ZAZ.UnInit. Always returns Success, even when
        /// a teardown step throws.
        /// </summary>
        public virtual ErrorCode PPLD1000_UnInitial()
        {
            Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, $"PPLD1000_UnInitial()...");
            PPLD1000_Abort();
            // An exception from any step here skips the remaining steps in this block and is
            // swallowed; the worker is still dropped in finally and the steps after the block
            // still run.
            try
            {
                // CancelAsync only sets the worker's cancellation flag and does not wait for
                // DoWork to return, so the DoWork handler has to check CancellationPending itself.
                Ld1000Worker?.CancelAsync();
                LD1000Native.CloseLd1000Device();
                LD1000Native.UnloadDll();
                ZAZ.UnInit();
            }
            catch
            {

            }
            finally
            {
                Ld1000Worker = null;
            }
            // The result of the folder cleanup is ignored; a failed delete does not stop
            // uninitialization.
            PPLD1000_ClearImageFiles();
            Thread.Sleep(10);
            // Moves the cursor from wherever the last pen packet left it to the primary monitor's
            // center, using the virtual-desktop fields from the last StartLD1000Worker call.
            MoveMouseToPrimaryCenter();
            isInited = false;
            Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, $"PPLD1000_UnInitial()... done.");
            return ErrorCode.Success;
        }

        /// <summary>
        /// Must follow a successful initialization, since it reads deviceInfo.MonitorBounds. The
        /// digitizer span and virtual-desktop geometry are recomputed on every call, so a display
        /// change between sessions is picked up at the next start. Example: an X axis from 0 to
        /// 10000 gives digitizerWidth 10000.
        /// </summary>
        internal void StartLD1000Worker(DoWorkEventHandler onDoWork, RunWorkerCompletedEventHandler onCompleted)
        {
            digitizerWidth = deviceInfo.MonitorBounds.right - deviceInfo.MonitorBounds.left;
            digitizerHeight = deviceInfo.MonitorBounds.bottom - deviceInfo.MonitorBounds.top;

            int xVirtual = Win32.GetSystemMetrics(Win32.SystemMetric.SM_XVIRTUALSCREEN);
            int cxVirtual = Win32.GetSystemMetrics(Win32.SystemMetric.SM_CXVIRTUALSCREEN);
            int yVirtual = Win32.GetSystemMetrics(Win32.SystemMetric.SM_YVIRTUALSCREEN);
            int cyVirtual = Win32.GetSystemMetrics(Win32.SystemMetric.SM_CYVIRTUALSCREEN);
            // This is what MoveMouse and MoveMouseToPrimaryCenter take off and divide by when they
            // scale to the 0..65535 range; the origin is negative when a monitor stands left of or
            // above the primary one.
            allScreenLeft = xVirtual;
            allScreenTop = yVirtual;
            allScreenWidth = cxVirtual;
            allScreenHeight = cyVirtual;

            // Resetting the shared pressure means a pen already touching at start yields a
            // button-down on its first packet, and pressure left from an earlier session cannot
            // cause a stray button-up.
            lastP = 0;
            string log = $"StartLD1000Worker() digitizerWidth={digitizerWidth} digitizerHeight={digitizerHeight}";
            Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, log);
            // Handlers are attached only when the worker is created; while a worker exists, the
            // handlers passed to later calls are not attached.
            if (Ld1000Worker == null)
            {
                Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, $"Ld1000Worker is null, create one.");
                Ld1000Worker = new();
                Ld1000Worker.DoWork += onDoWork;
                Ld1000Worker.RunWorkerCompleted += onCompleted;
                Ld1000Worker.WorkerReportsProgress = true;
                Ld1000Worker.WorkerSupportsCancellation = true;
            }
            // RunWorkerAsync throws InvalidOperationException on a busy worker, so a second start
            // while running only logs.
            if (!Ld1000Worker.IsBusy)
            {
                Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, $"Ld1000Worker starting.");
                Ld1000Worker.RunWorkerAsync();
            }
            else
            {
                Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, $"Ld1000Worker is already running.");
            }
        }

        /// <summary>
        /// Maps one pen packet to a cursor position in two steps: digitizer units to pixels inside
        /// windowRect, then pixels to the virtual-desktop range that SendInput uses with
        /// VIRTUALDESK. Example: windowRect 1920,0 to 3200,800, digitizerWidth 10000, X 5000 gives
        /// 5000*1280/10000 = 640, so x = 2560; with virtual left 0 and width 3200, cx =
        /// 2560*65536/3200 = 52428.
        /// </summary>
        internal void MoveMouse(PACKETS packets)
        {
            // Multiplying before dividing in integer arithmetic keeps pixel precision; dividing
            // first would truncate the ratio to 0 for every point short of the far edge.
            int x = packets.X * (windowRect.right - windowRect.left) / digitizerWidth;
            int y = packets.Y * (windowRect.bottom - windowRect.top) / digitizerHeight;
            int p = packets.Press;

            x = windowRect.left + x;
            y = windowRect.top + y;
            // RECT bottom is exclusive; a packet with Y equal to digitizerHeight maps to bottom,
            // one row below the monitor, so it is pulled back to the last row.
            if (y > windowRect.bottom - 1)
            {
                y = windowRect.bottom - 1;
            }
            uint cx = 0;
            uint cy = 0;
            // Without a virtual-desktop size the division is skipped and the coordinates stay 0,
            // which moves the cursor to the desktop's top-left corner.
            if (allScreenWidth != 0 && allScreenHeight != 0)
            {
                cx = (uint)((x - allScreenLeft) * 65536 / allScreenWidth);
                cy = (uint)((y - allScreenTop) * 65536 / allScreenHeight);
            }
            try
            {
                // send mouse move to x,y
                Win32.MOUSEEVENTF mef = Win32.MOUSEEVENTF.ABSOLUTE
                    | Win32.MOUSEEVENTF.MOVE
                    | Win32.MOUSEEVENTF.VIRTUALDESK;
                Win32.INPUT mi = new()
                {
                    type = Win32.InputType.INPUT_MOUSE,
                    mi = new()
                    {
                        dx = cx,
                        dy = cy,
                        dwFlags = mef,
                        mouseData = 0,
                        time = 0,
                        dwExtraInfo = UIntPtr.Zero
                    }
                };
                // SendInput returns the number of events inserted; any other count than 1 is only
                // logged, not retried.
                uint rtn = Win32.SendInput(1, ref mi, Marshal.SizeOf<Win32.INPUT>(mi));
                if (rtn != 1)
                {
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, $"SendInput rtn={rtn} error={Marshal.GetLastWin32Error()}");
                }

                // handle up/down
                if ((lastP != 0) && (p == 0))
                {
                    mef = Win32.MOUSEEVENTF.ABSOLUTE
                    | Win32.MOUSEEVENTF.LEFTUP
                    | Win32.MOUSEEVENTF.VIRTUALDESK;
                    mi = new()
                    {
                        type = Win32.InputType.INPUT_MOUSE,
                        mi = new()
                        {
                            dx = cx,
                            dy = cy,
                            dwFlags = mef,
                            mouseData = 0,
                            time = 0,
                            dwExtraInfo = UIntPtr.Zero
                        }
                    };
                    rtn = Win32.SendInput(1, ref mi, Marshal.SizeOf<Win32.INPUT>(mi));
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, $"Mouse up at {cx},{cy}");
                    if (rtn != 1)
                    {
                        Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, $"SendInput rtn={rtn} error={Marshal.GetLastWin32Error()}");
                    }
                }
                else if ((lastP == 0) && (p != 0))
                {
                    mef = Win32.MOUSEEVENTF.ABSOLUTE
                    | Win32.MOUSEEVENTF.LEFTDOWN
                    | Win32.MOUSEEVENTF.VIRTUALDESK;
                    mi = new()
                    {
                        type = Win32.InputType.INPUT_MOUSE,
                        mi = new()
                        {
                            dx = cx,
                            dy = cy,
                            dwFlags = mef,
                            mouseData = 0,
                            time = 0,
                            dwExtraInfo = UIntPtr.Zero
                        }
                    };
                    rtn = Win32.SendInput(1, ref mi, Marshal.SizeOf<Win32.INPUT>(mi));
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, $"Mouse down at {cx},{cy}");
                    if (rtn != 1)
                    {
                        Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, $"SendInput rtn={rtn} error={Marshal.GetLastWin32Error()}");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_ERROR, $"MoveMouse error: {e}");
            }
            // Updated even when sending failed or threw, so a lost button event is not sent again
            // on the next packet.
            lastP = p;
        }

        /// <summary>
        /// The primary monitor always starts at virtual coordinates 0,0, so half its size is its
        /// center, which is then normalized as in MoveMouse. Example: a 1920x1080 primary with a
        /// monitor to its left giving virtual left -1280 and width 3200: x = (960+1280)*65536/3200
        /// = 45875. The SendInput result is not checked.
        /// </summary>
        internal void MoveMouseToPrimaryCenter()
        {
            int cx = Win32.GetSystemMetrics(Win32.SystemMetric.SM_CXSCREEN);
            int cy = Win32.GetSystemMetrics(Win32.SystemMetric.SM_CYSCREEN);
            Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, $"MoveMouseToPrimaryCenter() w={cx} h={cy}");
            cx /= 2;
            cy /= 2;
            uint x = 0;
            uint y = 0;
            if (allScreenWidth != 0 && allScreenHeight != 0)
            {
                x = (uint)((cx - allScreenLeft) * 65536 / allScreenWidth);
                y = (uint)((cy - allScreenTop) * 65536 / allScreenHeight);
            }
            // send mouse move to x,y
            Win32.MOUSEEVENTF mef = Win32.MOUSEEVENTF.ABSOLUTE
                | Win32.MOUSEEVENTF.MOVE
                | Win32.MOUSEEVENTF.VIRTUALDESK;
            Win32.INPUT mi = new()
            {
                type = Win32.InputType.INPUT_MOUSE,
                mi = new()
                {
                    dx = x,
                    dy = y,
                    dwFlags = mef,
                    mouseData = 0,
                    time = 0,
                    dwExtraInfo = UIntPtr.Zero
                }
            };
            Win32.SendInput(1, ref mi, Marshal.SizeOf<Win32.INPUT>(mi));
        }

        /// <summary>
        /// Each concrete subclass supplies this; PPLD1000_UnInitial calls it before any native
        /// teardown and ignores its result.
        /// </summary>
        public abstract ErrorCode PPLD1000_Abort();

        /// <summary>
        /// Returns Success only when every step passes; each failing step returns at once, and
        /// PPLD1000_Initial then closes the device and unloads the library for every result except
        /// Success and DllLoadFail.
        /// </summary>
        private ErrorCode InitLD1000()
        {
            Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, $"InitLD1000()...");
            try
            {
                // load LD1000 DLL
                if (!LD1000Native.LoadDllAndFunctions())
                {
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, $"Fail to load LD1000 DLL and functions");
                    return ErrorCode.DllLoadFail;
                }

                // open LCD screen
                int rtn = LD1000Native.OpenLd1000Device();
                // The open call signals success with 1; any other value fails.
                if (rtn != 1)
                {
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, $"openDevice() fail, return={rtn}");
                    return ErrorCode.DeviceOpenFail;
                }

                // get LCD screen status
                bool connected = false;
                // Polls up to 30 times, 100 ms apart. A nonpositive return ends the loop early,
                // and the check below decides on connected alone.
                for (int i = 0; i < 30; i++)
                {
                    rtn = LD1000Native.GetDeviceStatus(out connected);
                    if (rtn <= 0 || connected)
                    {
                        break;
                    }
                    Thread.Sleep(100);
                }
                if (!connected)
                {
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, $"GetDeviceStatus() step 1 fail, return={rtn}");
                    return ErrorCode.DeviceOpenFail;
                }
                // wait until PPAD firmware is ready
                int status = 0;
                // Waits for the firmware to report status 0. A failing call does not end this
                // loop, so it is retried until the tries run out, and the check after it needs
                // both a positive return and status 0 from the last try.
                for (int i = 0; i < 30; i++)
                {
                    rtn = LD1000Native.GetDeviceInfoInt(GetDeviceInfoId.HW_GET_STATUS, out status);
                    if (rtn > 0 && status == 0)
                    {
                        break;
                    }
                    Thread.Sleep(100);
                }
                if (rtn <= 0 || status != 0)
                {
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, $"GetDeviceStatus() step 2 fail, return={rtn}, info2={status}");
                    return ErrorCode.DeviceOpenFail;
                }

                // get device info
                deviceInfo = new PDF_View_2.LD700.DeviceInfo();
                // get and validate vendor name
                rtn = LD1000Native.GetDeviceInfoString(GetDeviceInfoId.HW_GET_VENDOR, out string str);
                if (rtn > 0)
                {
                    deviceInfo.VendorName = str;
                }
                else
                {
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, $"Get vendor name fail, return={rtn}");
                    return ErrorCode.DeviceOpenFail;
                }
                // get and validate product name
                rtn = LD1000Native.GetDeviceInfoString(GetDeviceInfoId.HW_GET_PRODUCT, out  str);
                if (rtn > 0)
                {
                    deviceInfo.ProductName = str;
                }
                else
                {
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, $"Get product name fail, return={rtn}");
                    return ErrorCode.DeviceOpenFail;
                }
                // get pen pressure level
                rtn = LD1000Native.GetDeviceInfoInt(GetDeviceInfoId.HW_GET_PRESSURE, out int level);
                if (rtn > 0)
                {
                    deviceInfo.PressureLevel = level;
                }
                else
                {
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, $"Get pressure fail, return={rtn}");
                    return ErrorCode.DeviceOpenFail;
                }
                // get screen size
                var axis = new AXIS();
                deviceInfo.MonitorBounds = new Win32.RECT();
                // The axis ranges are stored as MonitorBounds in device units, not pixels;
                // StartLD1000Worker subtracts min from max to get the spans MoveMouse divides by.
                rtn = LD1000Native.GetDeviceAxis(GetDeviceInfoId.HW_GET_AXIS_X, ref axis);
                if (rtn > 0)
                {
                    deviceInfo.MonitorBounds.left = axis.axMin;
                    deviceInfo.MonitorBounds.right = axis.axMax;
                }
                else
                {
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, $"Get x axis fail, return={rtn}");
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
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, $"Get y axis fail, return={rtn}");
                    return ErrorCode.DeviceOpenFail;
                }
                // get serial
                rtn = LD1000Native.GetDeviceInfoString(GetDeviceInfoId.HW_DEVICE_SERIAL, out str);
                if (rtn > 0)
                {
                    deviceInfo.serial = str;
                }
                else
                {
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, $"Get serial fail, return={rtn}");
                    return ErrorCode.DeviceOpenFail;
                }
                // The driver version is only logged; failing to read it does not stop
                // initialization.
                rtn = LD1000Native.GetDriverVersion(out uint v1, out uint v2);
                if (rtn > 0)
                {
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, $"Driver version major={v1}, minor={v2}");
                }
                else
                {
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, $"Get driver version fail, return={rtn}");
                }

                // set pen mouse mode off
                if (!deviceInfo.ProductName.StartsWith("PPLD1000"))
                {
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, $"Product name {deviceInfo.ProductName} not start with PPLD1000!");
                    return ErrorCode.DeviceNotFound;
                }
                // Unlike the other device calls, this one signals success with 0.
                rtn = LD1000Native.SetPenMouseLd1000(MouseFlag.Off);
                if (rtn != 0)
                {
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, $"SetPenMouse fail, return={rtn}");
                    return ErrorCode.DeviceOpenFail;
                }

                // get device monitor info
                bool rtn2 = EnumDisplay(deviceInfo.vendorID, deviceInfo.productID);
                Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, $"InitLD1000()... done. Return={rtn2}");
                // Reset to an empty rectangle so that zero width after enumeration reliably means
                // no monitor was matched.
                windowRect = new();
                rtn2 = EnumMonitors();
                // Without the tablet's monitor there is no rectangle to map the pen onto.
                if (windowRect.right == windowRect.left)
                {
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, "Tablet monitor not found!");
                    return ErrorCode.DeviceNotFound;
                }

                return ErrorCode.Success;
            }
            catch (DllNotFoundException e)
            {
                // A DllNotFoundException from any native call maps to DllLoadFail, for which the
                // caller skips the close and unload.
                Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_ERROR, $"InitLD1000() error: {e}");
                return ErrorCode.DllLoadFail;
            }
            catch (Exception e)
            {
                // Any other exception gives OtherError, after which the caller closes the device
                // and unloads the library.
                Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_ERROR, $"InitLD1000() error: {e}");
                return ErrorCode.OtherError;
            }
        }

        /// <summary>
        /// Mirrors InitLD1000 step for step except that the two wait loops await Task.Delay; a
        /// change to one path needs the same change in the other.
        /// </summary>
        private async Task<ErrorCode> InitLD1000Async()
        {
            Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, $"InitLD1000Async()...");
            try
            {
                // load LD1000 DLL
                if (!LD1000Native.LoadDllAndFunctions())
                {
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, $"Fail to load LD1000 DLL and functions");
                    return ErrorCode.DllLoadFail;
                }

                // open LCD screen
                int rtn = LD1000Native.OpenLd1000Device();
                if (rtn != 1)
                {
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, $"openDevice() fail, return={rtn}");
                    return ErrorCode.DeviceOpenFail;
                }

                // get LCD screen status
                bool connected = false;
                // Without a synchronization context, code after each await may resume on a
                // thread-pool thread, so the native calls that follow are not bound to the
                // caller's thread.
                for (int retryCount = 0; retryCount < 30; retryCount++)
                {
                    rtn = LD1000Native.GetDeviceStatus(out connected);
                    if (rtn <= 0 || connected)
                    {
                        break;
                    }
                    await Task.Delay(100);
                }
                if (!connected)
                {
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, $"GetDeviceStatus() fail, return={rtn}");
                    return ErrorCode.DeviceOpenFail;
                }
                // wait until PPAD firmware is ready, as the synchronous path does
                int status = 0;
                for (int retryCount = 0; retryCount < 30; retryCount++)
                {
                    rtn = LD1000Native.GetDeviceInfoInt(GetDeviceInfoId.HW_GET_STATUS, out status);
                    if (rtn > 0 && status == 0)
                    {
                        break;
                    }
                    await Task.Delay(100);
                }
                if (rtn <= 0 || status != 0)
                {
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, $"GetDeviceStatus() step 2 fail, return={rtn}, info2={status}");
                    return ErrorCode.DeviceOpenFail;
                }

                // get device info
                deviceInfo = new PDF_View_2.LD700.DeviceInfo();
                // get and validate vendor name
                rtn = LD1000Native.GetDeviceInfoString(GetDeviceInfoId.HW_GET_VENDOR, out string str);
                if (rtn > 0)
                {
                    deviceInfo.VendorName = str;
                }
                else
                {
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, $"Get vendor name fail, return={rtn}");
                    return ErrorCode.DeviceOpenFail;
                }
                // get and validate product name
                rtn = LD1000Native.GetDeviceInfoString(GetDeviceInfoId.HW_GET_PRODUCT, out str);
                if (rtn > 0)
                {
                    deviceInfo.ProductName = str;
                }
                else
                {
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, $"Get product name fail, return={rtn}");
                    return ErrorCode.DeviceOpenFail;
                }
                // get pen pressure level
                rtn = LD1000Native.GetDeviceInfoInt(GetDeviceInfoId.HW_GET_PRESSURE, out int level);
                if (rtn > 0)
                {
                    deviceInfo.PressureLevel = level;
                }
                else
                {
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, $"Get pressure fail, return={rtn}");
                    return ErrorCode.DeviceOpenFail;
                }
                // get screen size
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
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, $"Get x axis fail, return={rtn}");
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
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, $"Get y axis fail, return={rtn}");
                    return ErrorCode.DeviceOpenFail;
                }
                // get serial
                rtn = LD1000Native.GetDeviceInfoString(GetDeviceInfoId.HW_DEVICE_SERIAL, out str);
                if (rtn > 0)
                {
                    deviceInfo.serial = str;
                }
                else
                {
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, $"Get serial fail, return={rtn}");
                    return ErrorCode.DeviceOpenFail;
                }
                rtn = LD1000Native.GetDriverVersion(out uint v1, out uint v2);
                if (rtn > 0)
                {
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, $"Driver version major={v1}, minor={v2}");
                }
                else
                {
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, $"Get driver version fail, return={rtn}");
                }

                // set pen mouse mode off
                if (!deviceInfo.ProductName.StartsWith("PPLD1000"))
                {
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, $"Product name {deviceInfo.ProductName} not start with PPLD1000!");
                    return ErrorCode.DeviceNotFound;
                }
                rtn = LD1000Native.SetPenMouseLd1000(MouseFlag.Off);
                if (rtn != 0)
                {
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, $"SetPenMouse fail, return={rtn}");
                    return ErrorCode.DeviceOpenFail;
                }

                // get device monitor info
                bool rtn2 = EnumDisplay(deviceInfo.vendorID, deviceInfo.productID);
                Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, $"InitLD1000Async()... done. Return={rtn2}");
                windowRect = new();
                rtn2 = EnumMonitors();
                // Same empty-rectangle test as the synchronous path: zero width means no monitor
                // was matched.
                if (windowRect.right == windowRect.left)
                {
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, "Tablet monitor not found!");
                    return ErrorCode.DeviceNotFound;
                }

                return ErrorCode.Success;
            }
            catch (DllNotFoundException e)
            {
                Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_ERROR, $"InitLD1000Async() error: {e}");
                return ErrorCode.DllLoadFail;
            }
            catch (Exception e)
            {
                Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_ERROR, $"InitLD1000Async() error: {e}");
                return ErrorCode.OtherError;
            }
        }

        /// <summary>
        /// Static and does not check isInited; it asks the library directly. The status call's
        /// return code is ignored, and only the connected flag decides between Success and
        /// DeviceNotFound. A missing library gives DllLoadFail without a log entry.
        /// </summary>
        internal static ErrorCode GetLD1000Status()
        {
            try
            {
                LD1000Native.GetDeviceStatus(out bool connected);
                if (connected)
                {
                    return ErrorCode.Success;
                }
                return ErrorCode.DeviceNotFound;
            }
            catch (DllNotFoundException)
            {
                return ErrorCode.DllLoadFail;
            }
            catch (Exception e)
            {
                Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_ERROR, $"GetLD1000Status() error: {e}");
                return ErrorCode.OtherError;
            }
        }

        /// <summary>
        /// Turns a false result from ZAZ.Init into DeviceOpenFail and exceptions into DllLoadFail
        /// or OtherError, so callers deal only with error codes.
        /// </summary>
        internal static ErrorCode InitZAZ()
        {
            try
            {
                bool result = ZAZ.Init();
                Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, $"InitZAZ()={result}");
                if (!result)
                {
                    return ErrorCode.DeviceOpenFail;
                }
                return ErrorCode.Success;
            }
            catch (DllNotFoundException)
            {
                return ErrorCode.DllLoadFail;
            }
            catch (Exception e)
            {
                Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_ERROR, $"InitZAZ() error: {e}");
                return ErrorCode.OtherError;
            }
        }

        /// <summary>
        /// Any exception from ZAZ.UnInit is logged and reported as false.
        /// </summary>
        internal static bool UninitZAZ()
        {
            try
            {
                return ZAZ.UnInit();
            }
            catch (Exception e)
            {
                Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_ERROR, $"UninitZAZ() error: {e}");
                return false;
            }
        }

        /// <summary>
        /// Walks the display adapters attached to the desktop and stores the tablet screen's
        /// adapter name in screenDeviceName. Each adapter is tested first by its own description
        /// and ID, then by the ID of the first monitor on it against a fixed fragment or any
        /// registry-derived prefix. Returns true at the first match; otherwise it logs and returns
        /// false without touching screenDeviceName.
        /// </summary>
        private bool EnumDisplay(ushort VID, ushort PID)
        {
            Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, $"EnumDisplay()...");
            string[] dlNames = FindAdditionalDisplayLinkNames();
            var d1 = new Win32.DISPLAY_DEVICE();
            // cb must hold the struct size before EnumDisplayDevices fills the struct.
            d1.cb = Marshal.SizeOf(d1);
            try
            {
                for (uint devNum = 0; Win32.EnumDisplayDevices(null, devNum, ref d1, 0); devNum++)
                {
                    if (d1.StateFlags.HasFlag(Win32.DisplayDeviceStateFlags.AttachedToDesktop))
                    {
                        Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, $"[{devNum}] flags={d1.StateFlags} " +
                            $"name={d1.DeviceName} " +
                            $"id={d1.DeviceID} " +
                            $"key={d1.DeviceKey} " +
                            $"string={d1.DeviceString}");
                        if ((d1.DeviceString == "DisplayLink USB Device") && d1.DeviceID.Contains("VID_17E9"))
                        {
                            Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, $"Found LD1000 at iDevNum={devNum} name={d1.DeviceName}");
                            screenDeviceName = d1.DeviceName;
                            return true;
                        }
                        // display sub device
                        string name = d1.DeviceName;
                        // Passing the adapter name with index 0 returns the first monitor on that
                        // adapter; only that one monitor is tested.
                        if (Win32.EnumDisplayDevices(d1.DeviceName, 0, ref d1, 0))
                        {
                            Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, $"d2: name={d1.DeviceName} id={d1.DeviceID} key={d1.DeviceKey} string={d1.DeviceString}");
                            // With an empty prefix list Any is false, so only the fixed fragment
                            // can match.
                            if (d1.DeviceID.Contains("REG1118") || dlNames.Any(x => d1.DeviceID.Contains(x)))
                            {
                                Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, $"Found LD1000 at iDevNum={devNum} name={name} id={d1.DeviceID}");
                                screenDeviceName = name;
                                return true;
                            }
                        }
                    }
                    // cb is reset after d1 was overwritten so the next adapter query gets a valid
                    // size; the loop ends when EnumDisplayDevices returns false for an index past
                    // the last adapter.
                    d1.cb = Marshal.SizeOf(d1);
                }
                Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, $"EnumDisplay()... done.");
            }
            catch (Exception e)
            {
                Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_ERROR, $"EnumDisplay() error: {e}");
            }
            Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, $"EnumDisplay() fail to find display with our id.");
            return false;
        }

        /// <summary>
        /// EnumDisplayMonitors calls the callback synchronously for each monitor before it returns,
        /// so the local delegate stays reachable for as long as native code uses it.
        /// </summary>
        private bool EnumMonitors()
        {
            // enum all moniters in system, get the moniter of the LD1000
            var enumMonitorsDelegate = new Win32.EnumMonitorsDelegate(MyEnumMonitorsDelegate);
            return Win32.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, enumMonitorsDelegate, IntPtr.Zero);
        }

        /// <summary>
        /// Returning false stops the enumeration; true moves on to the next monitor. With a name
        /// from EnumDisplay, the monitor with that device name is taken; without one, the first
        /// monitor exactly 1280x800 pixels is taken and its name stored. The chosen monitor sets
        /// windowRect and workingArea; with no match windowRect stays empty.
        /// </summary>
        private bool MyEnumMonitorsDelegate(IntPtr hMonitor, IntPtr hdcMonitor, ref Win32.RECT lprcMonitor, IntPtr dwData)
        {
            // If we can get the monitor of window would be perfect.
            Win32.MonitorInfoEx mInfo = new();
            mInfo.Init();
            // A failing GetMonitorInfo is logged and enumeration continues with the next monitor.
            if (Win32.GetMonitorInfo(hMonitor, ref mInfo))
            {
                if (string.IsNullOrEmpty(screenDeviceName))
                {
                    // find 1280x800 screen
                    int width = mInfo.Monitor.right - mInfo.Monitor.left;
                    int height = mInfo.Monitor.bottom - mInfo.Monitor.top;
                    // Example: a monitor from 1920,0 to 3200,800 is 1280 wide and 800 high and
                    // matches; a 1280x720 monitor does not.
                    if (width == 1280 && height == 800)
                    {
                        screenDeviceName = mInfo.DeviceName;
                        windowRect = mInfo.Monitor;
                        workingArea = mInfo.WorkArea;
                        Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, "Found 1280x800 monitor name: " + screenDeviceName);
                        return false;
                    }
                }
                else
                {
                    if (mInfo.DeviceName == screenDeviceName)
                    {
                        // found LD1000 monitor
                        windowRect = mInfo.Monitor;
                        workingArea = mInfo.WorkArea;
                        string log = $"LD1000 windowRect l={windowRect.left} t={windowRect.top} width={windowRect.right - windowRect.left} height={windowRect.bottom - windowRect.top}";
                        Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, log);
                        log = $"LD1000 workingArea l={workingArea.left} t={workingArea.top} width={workingArea.right - workingArea.left} height={workingArea.bottom - workingArea.top}";
                        Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, log);
                        return false;
                    }
                }
            }
            else
            {
                Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, "GetMonitorInfo fail!");
            }
            return true;
        }

        private bool EnumDisplayWMI()
        {
            try
            {
                using (ManagementObjectSearcher s1 = new("root\\WMI", "SELECT * FROM WmiMonitorID"))
                    foreach (ManagementObject item in s1.Get())
                    {
                        string id = Uint16ToString((ushort[])item["ProductCodeID"]);
                        string name = (string)item["InstanceName"];
                        Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, $"WmiMonitorID instance name={name}.");
                        if (id == "1118")
                        {
                            return true;
                        }
                    }
            }
            catch (Exception e)
            {
                Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_ERROR, $"EnumDisplayWMI() error: {e}");
            }
            return false;
        }

        private static bool FindDevice(string vid, string pid)
        {
            nint classGuid = Marshal.StringToHGlobalAuto("USB");
            Guid classId = Guid.Empty;
            nint hDevInfo = IntPtr.Zero;
            try
            {
                hDevInfo = Win32.SetupDiGetClassDevs(ref classId, classGuid, IntPtr.Zero, Win32.DIGCF_PRESENT | Win32.DIGCF_ALLCLASSES);
                Win32.SP_DEVINFO_DATA devInfo = new();
                devInfo.cbSize = Marshal.SizeOf(devInfo);
                for (int i = 0; Win32.SetupDiEnumDeviceInfo(hDevInfo, i, ref devInfo); i++)
                {
                    StringBuilder sb = new StringBuilder(259);
                    Win32.SetupDiGetDeviceInstanceId(hDevInfo, ref devInfo, sb, 259, out int required);
                    string id = sb.ToString();
                    string p = "PID_" + pid;
                    string v = "VID_" + vid;
                    if (id.Contains(p) && id.Contains(v))
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_ERROR, $"FindDevice() error: {e}");
            }
            finally
            {
                Win32.SetupDiDestroyDeviceInfoList(hDevInfo);
                Marshal.FreeHGlobal(classGuid);
            }
            return false;
        }

        /// <summary>
        /// Reads the subkey names under a fixed configuration key in HKLM and keeps at most the
        /// first 7 characters of each; EnumDisplay looks for these prefixes in monitor device IDs.
        /// Example: a 10-character name is cut to its first 7, a 5-character one stays whole. A
        /// missing key or any error gives an empty array, not null.
        /// </summary>
        private static string[] FindAdditionalDisplayLinkNames()
        {
            try
            {
                using RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\DisplayLink\\DisplayLinkManager\\Configurations\\");
                if (key != null)
                {
                    string[] dc = key.GetSubKeyNames();
                    for (int i = 0; i < dc.Length; i++)
                    {
                        if (dc[i].Length > 7)
                        {
                            dc[i] = dc[i].Substring(0, 7);
                        }
                        Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_NORMAL_LOG, "DisplayLink name: " + dc[i]);
                    }
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_NORMAL_LOG, $"Found {dc.Length} DisplayLink names in registry.");
                    return dc;
                }
                else
                {
                    Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_SUB_FUNC, "Cannot open DisplayLink subkey!");
                }
            }
            catch (Exception e)
            {
                Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_NORMAL_LOG, $"Find DisplayLink name error: {e}");
            }
            return new string[0];
        }

        /// <summary>
        /// Returns a fixed version string, independent of device state and initialization.
        /// </summary>
        public string PPLD1000_GetVersion()
        {
            return "1.1.3";
        }

        /// <summary>
        /// Reads the serial from the device each time rather than returning deviceInfo.serial.
        /// Gives null when not initialized, when the device is not connected, when the query fails,
        /// or when it throws.
        /// </summary>
        public string PPLD1000_GetSerial()
        {
            if (!isInited)
            {
                return null;
            }
            var lds = GetLD1000Status();
            if(lds != ErrorCode.Success)
            {
                return null;
            }
            try
            {
                int rtn = LD1000Native.GetDeviceInfoString(GetDeviceInfoId.HW_DEVICE_SERIAL, out string str);
                if (rtn > 0)
                {
                    return str;
                }
                return null;
            }
            catch (Exception e)
            {
                Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_NORMAL_LOG, $"PPLD1000_GetSerial() error: {e}");
                return null;
            }
        }
        private static string Uint16ToString(ushort[] inArray)
        {
            if (inArray == null || inArray.Length == 0)
            {
                return null;
            }

            int len = inArray.Length;
            byte[] sb = new byte[len];
            for (int i = 0; i < len; i++)
            {
                sb[i] = Convert.ToByte(inArray[i]);
            }
            return Encoding.UTF8.GetString(sb).Trim('\0');
        }
        /// <summary>
        /// Recursively deletes the folders named by ImageIE.SignImagePath and ImageIE.TempPath,
        /// skipping any that does not exist. An IOException, such as from a file still held open,
        /// gives IOException and other errors give OtherError; a failure on the first folder leaves
        /// the second in place.
        /// </summary>
        private ErrorCode PPLD1000_ClearImageFiles()
        {
            try
            {
                if (Directory.Exists(ImageIE.SignImagePath))
                    Directory.Delete(ImageIE.SignImagePath, true);
                if (Directory.Exists(ImageIE.TempPath))
                    Directory.Delete(ImageIE.TempPath, true);
                Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_TRACE_LOG, "PPLD1000_ClearImageFiles() success.");
                return ErrorCode.Success;
            }
            catch (IOException ex)
            {
                Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_NORMAL_LOG, "PPLD1000_ClearImageFiles() IOException=" + ex);
                return ErrorCode.IOException;
            }
            catch (Exception ex)
            {
                Logger.WriteLog("LD1000Control", LOG_LEVEL.LL_NORMAL_LOG, "PPLD1000_ClearImageFiles() error=" + ex);
                return ErrorCode.OtherError;
            }
        }
    }
}
