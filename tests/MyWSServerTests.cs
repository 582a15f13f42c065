/*
 * Hosts MyWSServer on websocket-sharp at a free loopback port and connects a websocket-sharp
 * client to it. Each test sends one JSON command and waits for the JSON reply that the client's
 * OnMessage handler queues. The server's delegates are set to return Success, so any error in a
 * reply comes from MyWSServer's own checks on the message. The session caught at connect time also
 * lets a test push a SignEnd message without any request.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using PdfSign;
using TelraRix_WS_Server;
using WebSocketSharp;
using WebSocketSharp.Server;
using Xunit;

namespace PPLD1000Sign.Tests
{
    /// <summary>
    /// MyWSServer served by websocket-sharp on 127.0.0.1 and talked to by a websocket-sharp client.
    /// </summary>
    public class MyWSServerTests : IDisposable
    {
        private readonly WebSocketServer server;
        private readonly WebSocket client;
        private readonly BlockingCollection<string> replies = new BlockingCollection<string>();
        private MyWSServer session;

        public MyWSServerTests()
        {
            // Binding port 0 lets the OS pick a free port; the listener is stopped again so the
            // WebSocketServer can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            server = new WebSocketServer(IPAddress.Loopback, port);
            // This initializer runs when the client's connection opens a session, so the session
            // field is only set after Connect and the wait below.
            server.AddWebSocketService<MyWSServer>("/", s =>
            {
                session = s;
                s.GetVersion = () => "1.0.6";
                // Initial and StartSign always succeed here, so InvalidParameters, FileOpenFail
                // and InvalidFIle replies must come from MyWSServer before it calls them.
                s.Initial = p => ErrorCode.Success;
                s.StartSign = p => ErrorCode.Success;
                s.UnInitial = () => ErrorCode.Success;
            });
            server.Start();

            client = new WebSocket("ws://127.0.0.1:" + port + "/");
            // A BlockingCollection lets the test thread wait, with a timeout, for replies that
            // arrive on websocket-sharp's thread.
            client.OnMessage += (sender, e) => replies.Add(e.Data);
            client.Connect();
            // websocket-sharp hands a message that comes in before the server has opened the
            // session to Delegate.BeginInvoke, which .NET (unlike .NET Framework) does not have.
            SpinWait.SpinUntil(() => server.WebSocketServices["/"].Sessions.Count == 1, TimeSpan.FromSeconds(10));
        }

        public void Dispose()
        {
            client.Close();
            server.Stop();
        }

        /// <summary>
        /// Ask assumes exactly one reply per message: a reply left unread would be taken by the
        /// next Ask, and a missing one fails after 10 seconds.
        /// </summary>
        private JObject Ask(string message)
        {
            client.Send(message);
            Assert.True(replies.TryTake(out string reply, TimeSpan.FromSeconds(10)), "no reply to " + message);
            return JObject.Parse(reply);
        }

        [Fact]
        public void GetVersion_AnswersTheSdkVersion()
        {
            JObject reply = Ask("{\"Command\":\"GetVersion\"}");
            Assert.Equal("GetVersion", (string)reply["Command"]);
            Assert.Equal("Success", (string)reply["ErrorCode"]);
            Assert.Equal("1.0.6", (string)reply["Data"]);
        }

        /// <summary>
        /// Without a Data member, both commands must be refused before their delegate is called.
        /// </summary>
        [Theory]
        [InlineData("Initial")]
        [InlineData("StartSign")]
        public void CommandWithoutData_GivesInvalidParameters(string command)
        {
            JObject reply = Ask("{\"Command\":\"" + command + "\"}");
            Assert.Equal(command, (string)reply["Command"]);
            Assert.Equal("InvalidParameters", (string)reply["ErrorCode"]);
        }

        [Fact]
        public void StartSign_ChecksTheInputFile()
        {
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
            Assert.Equal("FileOpenFail", (string)Ask(StartSign(missing))["ErrorCode"]);

            // GetTempFileName creates an existing, empty file, so the file opens but is not a PDF,
            // unlike the missing path above.
            string text = Path.GetTempFileName();
            Assert.Equal("InvalidFIle", (string)Ask(StartSign(text))["ErrorCode"]);
            File.Delete(text);
        }

        private static string StartSign(string inputFile)
        {
            // Data is sent here as a nested JSON object, while the SignEnd reply carries Data as a
            // JSON string that has to be parsed again.
            var data = new JObject { ["InputFile"] = inputFile };
            return new JObject { ["Command"] = "StartSign", ["Data"] = data }.ToString();
        }

        /// <summary>
        /// A RatingEnd sent by the client is echoed back with InvalidParameters, while an unknown
        /// command or text that is not JSON is answered under the SignEnd command.
        /// </summary>
        [Theory]
        [InlineData("{\"Command\":\"RatingEnd\"}", "RatingEnd")]
        [InlineData("{\"Command\":\"NoSuchCommand\"}", "SignEnd")]
        [InlineData("this is no JSON", "SignEnd")]
        public void UnknownCommandOrNoJson_GivesAnErrorReply(string message, string replyCommand)
        {
            JObject reply = Ask(message);
            Assert.Equal(replyCommand, (string)reply["Command"]);
            Assert.Equal("InvalidParameters", (string)reply["ErrorCode"]);
        }

        [Fact]
        public void SendSignResult_SendsSignEndWithTheFileAsBase64()
        {
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, new byte[] { 0x25, 0x50, 0x44, 0x46 });
            var sessionId = Guid.NewGuid();

            // The test calls the captured session directly, so this SignEnd message arrives
            // without any request from the client.
            session.SendSignResult(new SignEndArgs { ErrorCode = ErrorCode.Success, SessionId = sessionId }, file);

            Assert.True(replies.TryTake(out string message, TimeSpan.FromSeconds(10)));
            JObject reply = JObject.Parse(message);
            Assert.Equal("SignEnd", (string)reply["Command"]);
            Assert.Equal("Success", (string)reply["ErrorCode"]);
            // Data is a string holding JSON, so it is parsed a second time to reach SessionId and
            // File.
            JObject data = JObject.Parse((string)reply["Data"]);
            Assert.Equal(sessionId, (Guid)data["SessionId"]);
            Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(file)), (string)data["File"]);
            File.Delete(file);
        }
    }
}
