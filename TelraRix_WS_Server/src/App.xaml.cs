/*
 * Runs a resident signing server: startup creates one SDK client, starts a WebSocket server on
 * loopback and shows a tray menu. Each new session gets delegates that run SDK calls on the UI
 * Dispatcher. A successful StartSign stores that session and its output file in shared fields, and
 * the single SignEnd handler reads them to route the result back. Each successful StartSign
 * overwrites those fields, so SignEnd goes to the latest signer. ExitServer stops the server,
 * uninitialises the SDK, removes the tray icon and shuts down.
 */
using System;
using System.Net;
using System.Windows;
using PDF_View_2;
using PdfSign;
using WebSocketSharp.Server;
using Forms = System.Windows.Forms;

namespace TelraRix_WS_Server
{
    /// <summary>
    /// The resident server: one PdfSignClient served to WebSocket clients on this machine's
    /// loopback at Settings.ListenPort, and a tray icon that opens the settings or exits.
    /// </summary>
    public partial class App : Application
    {
        private PdfSignClient signClient;
        private WebSocketServer server;
        private Forms.NotifyIcon trayIcon;

        // The session that started the sign running now, and where its signed PDF goes.
        private MyWSServer signSession;
        private string signOutputFile;

        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            Logger.WriteLog("Server", LOG_LEVEL.LL_NORMAL_LOG, "Server starting on port " + TelraRix_WS_Server.Properties.Settings.Default.ListenPort);

            signClient = new PdfSignClient();
            // This handler is attached once, before any session exists, so signSession stays null
            // until a StartSign succeeds and the null-conditional drops any SignEnd raised before
            // then.
            signClient.SignEnd += (s, args) => signSession?.SendSignResult(args, signOutputFile);

            // The port is read once here, so a changed ListenPort takes effect only at the next
            // start.
            server = new WebSocketServer(IPAddress.Loopback, TelraRix_WS_Server.Properties.Settings.Default.ListenPort);
            // websocket-sharp makes a new MyWSServer for each connection and passes it to
            // BindSession, which wires that instance's delegates.
            server.AddWebSocketService<MyWSServer>("/", BindSession);
            server.Start();

            var menu = new Forms.ContextMenuStrip();
            menu.Items.Add("Settings", null, (s, args) => new SettingWindow().Show());
            menu.Items.Add("Exit", null, (s, args) => ExitServer());
            trayIcon = new Forms.NotifyIcon
            {
                Icon = System.Drawing.SystemIcons.Application,
                Text = "TelraRix WebSocket Server",
                ContextMenuStrip = menu,
                Visible = true
            };
        }

        /// <summary>
        /// A session of one client. websocket-sharp calls it off the UI thread, and the SDK opens
        /// windows, so each call runs on the Dispatcher.
        /// </summary>
        private void BindSession(MyWSServer session)
        {
            session.Initial = param => Dispatcher.Invoke(() => signClient.PPLD1000_Initial(param.DeviceType, param.Logo));
            session.GetVersion = () => Dispatcher.Invoke(() => signClient.PPLD1000_GetVersion());
            session.GetSerial = () => Dispatcher.Invoke(() => signClient.PPLD1000_GetSerial());
            session.StartSign = param => Dispatcher.Invoke(() =>
            {
                ErrorCode code = signClient.PPLD1000_StartSign(param);
                // The session and file are recorded only on Success, so a failed start keeps the
                // previous sign's routing.
                if (code == ErrorCode.Success)
                {
                    signSession = session;
                    signOutputFile = param.OutputFile;
                }
                return code;
            });
            session.SetLogoImage = logo => Dispatcher.Invoke(() => signClient.PPLD1000_SetLogoImage(logo));
            session.Abort = () => Dispatcher.Invoke(() => signClient.PPLD1000_Abort());
            session.UnInitial = () => Dispatcher.Invoke(() => signClient.PPLD1000_UnInitial());
            session.StartRating = () => Dispatcher.Invoke(() =>
            {
                var ratingWindow = new RatingWindow();
                // The result goes out when the window closes, well after StartRating has answered
                // Success. The handler captures this session, not signSession.
                ratingWindow.Closed += (s, args) => session.SendRatingResult(
                    ratingWindow.Success ? ErrorCode.Success : ErrorCode.CloseNotSaved, ratingWindow.Rating);
                ratingWindow.Show();
                return ErrorCode.Success;
            });
        }

        private void ExitServer()
        {
            Logger.WriteLog("Server", LOG_LEVEL.LL_NORMAL_LOG, "Server exiting.");
            // Stopping the server first closes the sessions before the SDK is uninitialised.
            server.Stop();
            signClient.PPLD1000_UnInitial();
            trayIcon.Dispose();
            Shutdown();
        }
    }
}
