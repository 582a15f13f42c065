using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using PdfSign;

namespace TelraRix_WS_Server
{
    /// <summary>
    /// The commands of the WebSocket protocol, sent and answered by name.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum Command
    {
        Initial,
        GetVersion,
        GetSerial,
        StartSign,
        SetLogoImage,
        Abort,
        UnInitial,
        StartRating,
        RatingEnd,
        SignEnd
    }

    /// <summary>
    /// One client message: a command and its data (a JSON object or a string).
    /// </summary>
    public class WSParam
    {
        public Command Command { get; set; }
        public object Data { get; set; }
    }

    /// <summary>
    /// The answer to a command, or a SignEnd / RatingEnd message; ErrorCode is a PdfSign.ErrorCode
    /// name.
    /// </summary>
    public class WSReturnParam
    {
        public Command Command { get; set; }
        public string ErrorCode { get; set; }
        public object Data { get; set; }
    }

    /// <summary>
    /// Data of Initial: the pad model and an optional logo image as base64.
    /// </summary>
    public class InitParam
    {
        public DeviceType DeviceType { get; set; } = DeviceType.LD1000;
        public string Logo { get; set; }
    }

    /// <summary>
    /// Data of StartSign: the PDF on this machine, its password, the ink, fingerprint tints as
    /// HTML colours (#RRGGBB) and the client's session id.
    /// </summary>
    public class WSSignParam
    {
        public string InputFile { get; set; }
        public string Password { get; set; }
        public int StrokeThickness { get; set; }
        public string StrokeColor { get; set; }
        public List<string> FingerprintColors { get; set; }
        public Guid SessionId { get; set; }

        /// <summary>
        /// The signed PDF is written into tempPath, named after the input file.
        /// </summary>
        public SignParam ToPDFSignParam(string tempPath)
        {
            var param = new SignParam
            {
                InputFile = InputFile,
                OutputFile = Path.Combine(tempPath, Path.GetFileNameWithoutExtension(InputFile ?? "") + "-signed.pdf"),
                Password = Password,
                FingerprintColors = FingerprintColors?.ConvertAll(ColorTranslator.FromHtml),
                SessionId = SessionId
            };
            if (StrokeThickness > 0)
            {
                param.StrokeThickness = StrokeThickness;
            }
            if (!string.IsNullOrEmpty(StrokeColor))
            {
                param.StrokeColor = ColorTranslator.FromHtml(StrokeColor);
            }
            return param;
        }
    }

    /// <summary>
    /// Data of SignEnd: the session, the signed PDF as base64 and the placed images as base64.
    /// </summary>
    public class WsSignReturnParam
    {
        public Guid SessionId { get; set; }
        public string File { get; set; }
        public List<string> ImageData { get; set; }

        public WsSignReturnParam(SignEndArgs args, string file)
        {
            SessionId = args.SessionId;
            File = file;
            ImageData = args.ImageData;
        }
    }
}
