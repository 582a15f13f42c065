/*
 * Serves one WebSocket connection that drives a signing pad. Each JSON text message names a
 * command, is dispatched to a delegate the host assigns, and gets exactly one JSON reply carrying
 * that command and an error code name. The delegates must be set before messages arrive; invoking
 * an unset one throws, and that becomes an InvalidParameters reply. Base64 images from the client
 * are written to a fixed temp file, and its path is passed on. Results that finish later, signing
 * and rating, are pushed by the host through SendSignResult and SendRatingResult. Closing the
 * connection calls UnInitial and drops every delegate.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using PDF_View_2;
using PdfSign;
using WebSocketSharp;
using WebSocketSharp.Server;
using Logger = PDF_View_2.Logger;

namespace TelraRix_WS_Server
{
    class MyWSServer : WebSocketBehavior
    {
        /// <summary>
        /// These are callbacks into the host, one per command. None of them is checked for null
        /// before it is invoked.
        /// </summary>
        public Func<InitParam, ErrorCode> Initial { get; set; }
        public Func<string> GetVersion { get; set; }
        public Func<string> GetSerial { get; set; }
        public Func<SignParam, ErrorCode> StartSign { get; set; }
        public Func<string, ErrorCode> SetLogoImage { get; set; }
        public Func<ErrorCode> Abort { get; set; }
        public Func<ErrorCode> UnInitial { get; set; }

        public Func<ErrorCode> StartRating { get; set; }

        /// <summary>
        /// Folder under local application data that holds decoded images and is passed to
        /// ToPDFSignParam. The constructor creates it, so later writes need not check for it.
        /// </summary>
        private readonly string tempPath;

        public MyWSServer()
        {
            tempPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Temp\SignedPDF";
            if (!Directory.Exists(tempPath))
                Directory.CreateDirectory(tempPath);
        }

        protected override void OnOpen()
        {
            WriteLog(LOG_LEVEL.LL_TRACE_LOG, "OnOpen()");
            base.OnOpen();
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            // retParam is sent on every path, the catch included, so each message gets exactly one
            // reply.
            WSReturnParam retParam = new WSReturnParam();
            WSParam param = null;
            string retJson;

            try
            {
                // Invalid JSON throws here. A body of JSON null gives a null param, which then
                // throws on param.Command; both cases end in the catch.
                param = JsonConvert.DeserializeObject<WSParam>(e.Data);
                WriteLog(LOG_LEVEL.LL_TRACE_LOG, "Client command: " + param.Command);
                retParam.Command = param.Command;

                switch (param.Command)
                {
                    // 初始化SDK並連接簽名板上頭
                    case Command.Initial:
                        if (param.Data == null)
                        {
                            // 客戶端沒帶程式簽章資訊
                            retParam.ErrorCode = ErrorCode.InvalidParameters.ToString();
                        }
                        else
                        {
                            // Data is a nested JSON token, so it is turned back into text with
                            // ToString and parsed again as InitParam.
                            var initParam = JsonConvert.DeserializeObject<InitParam>(param.Data.ToString());
                            // Logo arrives as Base64 and is replaced by a temp file path. If
                            // decoding fails it becomes null, and Initial still runs.
                            if (!string.IsNullOrEmpty(initParam.Logo))
                            {
                                initParam.Logo = SaveTempImage(initParam.Logo);
                            }

                            var initRet = Initial(initParam);
                            retParam.ErrorCode = initRet.ToString();
                        }

                        break;

                    // 取得SDK版本
                    case Command.GetVersion:
                        retParam.ErrorCode = ErrorCode.Success.ToString();
                        retParam.Data = GetVersion();
                        break;

                    // 由Camera辨識手寫序號後傳回
                    case Command.GetSerial:
                        retParam.ErrorCode = ErrorCode.Success.ToString();
                        retParam.Data = GetSerial();
                        break;

                    // 將PDF檔在簽名板上簽名
                    case Command.StartSign:
                        if (param.Data == null)
                        {
                            // 客戶端沒帶程式簽章資訊
                            retParam.ErrorCode = ErrorCode.InvalidParameters.ToString();
                            break;
                        }

                        var startSignParam = JsonConvert.DeserializeObject<WSSignParam>(param.Data.ToString()).ToPDFSignParam(tempPath);

                        // Existence is checked before the extension, so a missing file.txt reports
                        // FileOpenFail, not InvalidFIle. The extension test ignores case, so
                        // ".PDF" passes.
                        if (!File.Exists(startSignParam.InputFile))
                        {
                            WriteLog(LOG_LEVEL.LL_TRACE_LOG, "InputFile does not exis.");
                            retParam.ErrorCode = ErrorCode.FileOpenFail.ToString();
                        }
                        else if (!startSignParam.InputFile.EndsWith(".pdf", StringComparison.InvariantCultureIgnoreCase))
                        {
                            WriteLog(LOG_LEVEL.LL_TRACE_LOG, "InputFile is not a pdf file.");
                            retParam.ErrorCode = ErrorCode.InvalidFIle.ToString();
                        }
                        else
                        {
                            // The reply carries only what StartSign returns. The signed file
                            // reaches the client in a separate SignEnd message, sent when the host
                            // calls SendSignResult.
                            var errorCode = StartSign(startSignParam);
                            retParam.ErrorCode = errorCode.ToString();
                        }

                        break;

                    // 設定使用者手寫簽名時在簽名板上顯示的圖片
                    case Command.SetLogoImage:
                        // Missing Data or invalid Base64 gives a null path, and that null is still
                        // handed to SetLogoImage.
                        var imagePath = SaveTempImage(param.Data?.ToString());
                        var errorCodeLogoImage = SetLogoImage(imagePath);
                        retParam.ErrorCode = errorCodeLogoImage.ToString();
                        break;

                    // 中斷手寫簽名
                    case Command.Abort:
                        var errorCodeAbort = Abort();
                        retParam.ErrorCode = errorCodeAbort.ToString();
                        break;

                    // 登出簽名板使者
                    case Command.UnInitial:
                        var errorCodeUnInit = UnInitial();
                        retParam.ErrorCode = errorCodeUnInit.ToString();
                        break;

                    // 要求簽名板畫出評分星星畫面
                    case Command.StartRating:
                        var ret = StartRating();
                        retParam.ErrorCode = ret.ToString();
                        break;

                    // RatingEnd appears only in messages this class sends, so a client that sends
                    // it gets the unknown-command reply.
                    case Command.RatingEnd:
                    default:
                        WriteLog(LOG_LEVEL.LL_SUB_FUNC, "Undefined client command: " + param.Command + ", data: " + param.Data);
                        retParam.Data = "Undefined command.";
                        retParam.ErrorCode = ErrorCode.InvalidParameters.ToString();
                        break;
                }
            }
            catch (Exception e2)
            {
                Console.WriteLine(e2);
                WriteLog(LOG_LEVEL.LL_SERIOUS_ERROR, $"OnMessage error: {e2}\nSocket data: {e.Data}");
                // A command that was read is named in its error reply.
                retParam.Command = param?.Command ?? Command.SignEnd;
                retParam.Data = e2.Message;
                retParam.ErrorCode = ErrorCode.InvalidParameters.ToString();
            }

            retJson = JsonConvert.SerializeObject(retParam);
            Send(retJson);
        }

        protected override void OnClose(CloseEventArgs e)
        {
            WriteLog(LOG_LEVEL.LL_TRACE_LOG, "OnClose()");

            // This shuts the pad session down while the delegate is still assigned; the fields are
            // cleared only afterwards.
            UnInitial();

            // Clearing the delegates releases the host objects they point to. Any message handled
            // after this would invoke null and end in OnMessage's catch.
            Initial = null;
            UnInitial = null;
            GetSerial = null;
            GetVersion = null;
            SetLogoImage = null;
            StartSign = null;
            Abort = null;
            StartRating = null;

            // Collect, wait for finalizers, then collect again: finalizers of the objects released
            // above run, and whatever they free is reclaimed in the second pass.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            base.OnClose(e);
        }

        public void SendSignResult(SignEndArgs args, string file)
        {
            WriteLog(LOG_LEVEL.LL_TRACE_LOG, "Sending sign end result=" + args.ErrorCode + ", session id=" + args.SessionId + ", file=" + file);

            // When the file exists, its path is replaced by its Base64 content. A path that does
            // not exist is sent unchanged as text.
            if (File.Exists(file))
            {
                try
                {
                    file = Convert.ToBase64String(File.ReadAllBytes(file));
                }
                catch (Exception ex)
                {
                    WriteLog(LOG_LEVEL.LL_SERIOUS_ERROR, $"Failed to read output file {file}, error: {ex}");
                    // args is changed in place, so the caller's object also ends up holding
                    // OutFileOpenFail, and no file content is sent.
                    args.ErrorCode = ErrorCode.OutFileOpenFail;
                    file = null;
                }
            }

            WsSignReturnParam retParam = new WsSignReturnParam(args, file);

            // Data holds an already serialized JSON string, so the client has to parse the SignEnd
            // payload twice.
            var retWr = new WSReturnParam
            {
                Command = Command.SignEnd,
                ErrorCode = args.ErrorCode.ToString(),
                Data = JsonConvert.SerializeObject(retParam)
            };

            var json = JsonConvert.SerializeObject(retWr);
            Send(json);
        }

        public void SendRatingResult(ErrorCode code, int rating)
        {
            WriteLog(LOG_LEVEL.LL_TRACE_LOG, "Sending rating result=" + code + ", rating=" + rating);

            // Unlike SignEnd, Data here is the bare integer rating, not a nested JSON string.
            var retWr = new WSReturnParam
            {
                Command = Command.RatingEnd,
                ErrorCode = code.ToString(),
                Data = rating
            };

            var json = JsonConvert.SerializeObject(retWr);
            Send(json);
        }

        private string SaveTempImage(string base64String)
        {
            if (String.IsNullOrEmpty(base64String))
                return null;

            try
            {
                // Every call reuses this one file name, so a later image overwrites an earlier
                // one. A path handed out before then points to the new content.
                string fileName = Path.Combine(tempPath, "temp image.tmp");
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }

                // Invalid Base64 throws FormatException, caught below, and the method returns
                // null. The previous file has already been deleted by then.
                var imageBytes = Convert.FromBase64String(base64String);
                File.WriteAllBytes(fileName, imageBytes);
                return fileName;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                WriteLog(LOG_LEVEL.LL_SERIOUS_ERROR, "SaveTempImage error: " + e);

                return null;
            }
        }

        private static void WriteLog(LOG_LEVEL level, string log)
        {
            // Every entry from this class goes to the WebSocket log file, filtered by the level
            // Logger holds.
            Logger.WriteLog("WebSocket", level, log);
        }
    }
}
