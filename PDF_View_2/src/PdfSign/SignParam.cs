using System;
using System.Collections.Generic;
using System.Drawing;

namespace PdfSign
{
    /// <summary>
    /// One sign session: the PDF to sign (and its password), where the signed PDF goes, the ink,
    /// and the tints of placed fingerprints.
    /// </summary>
    public class SignParam
    {
        public string InputFile { get; set; }
        public string OutputFile { get; set; }
        public string Password { get; set; }
        public int StrokeThickness { get; set; } = 3;
        public Color StrokeColor { get; set; } = Color.Black;
        public List<Color> FingerprintColors { get; set; }
        public Guid SessionId { get; set; }
    }

    /// <summary>
    /// End of a sign session; ImageFile and ImageData (base64) are the placed signature images.
    /// </summary>
    public class SignEndArgs : EventArgs
    {
        public ErrorCode ErrorCode { get; set; }
        public Guid SessionId { get; set; }
        public List<string> ImageFile { get; set; }
        public List<string> ImageData { get; set; }
    }
}
