using System.Collections.Generic;
using System.Drawing;

namespace PDF_View_2
{
    /// <summary>
    /// The job that pppdfmod.exe carries out: write the signed images into the source PDF and
    /// save it as the target PDF. Only pages holding images are listed.
    /// </summary>
    public class ExportedDocument
    {
        public string SourcePdfFilePath { get; set; }
        public string TargetPdfFilePath { get; set; }
        public string PdfPassword { get; set; }
        public List<ExportedPage> Pages { get; set; } = new List<ExportedPage>();
    }

    public class ExportedPage
    {
        public int PageIndex { get; set; }
        /// <summary>
        /// The page's size in points.
        /// </summary>
        public Size PageSize { get; set; }
        public List<SignedImage> SignedImages { get; set; } = new List<SignedImage>();
    }

    /// <summary>
    /// A placed image file; its place and size are fractions of the page's width and height,
    /// from the page's top-left corner.
    /// </summary>
    public class SignedImage
    {
        public string ImagePath { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}
