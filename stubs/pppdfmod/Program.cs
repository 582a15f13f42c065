// Stand-in for the maker's pppdfmod.exe, which PDF_View_2's ImageIE runs and which is neither in
// the repository nor served. Given a .json job (ImageIE.ExportToStructure) it draws the signed
// images into the source PDF and saves the target PDF; given a .pdf it tells whether that PDF
// can be signed. Its exit codes are those of ImageIE.ExeResult.
using System;
using System.IO;
using Newtonsoft.Json;
using PDF_View_2;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PPPdfMod
{
    static class Program
    {
        const int ERRID_NO_ERROR = 0;
        const int ERRID_INPUT_PARAMETER = -1;
        const int ERRID_EXCEPTION = -2;
        const int ERRID_SAME_SOURCE_TARGET_PDF_FILEPATH = -3;
        const int ERRID_NULL_OR_EMPTY_SOURCE_PDF_FILEPATH = -4;
        const int ERRID_NULL_OR_EMPTY_TARGET_PDF_FILEPATH = -5;
        const int ERRID_NULL_PAGES_COUNT = -6;
        const int ERRID_INVALID_PASSWORD = -7;
        const int ERRID_PROTECTED_PDF_IS_NOT_SUPPORTED = -8;
        const int ERRID_EDITING_PREVENTED = -9;

        static int Main(string[] args)
        {
            if (args.Length != 1 || !File.Exists(args[0]))
            {
                return ERRID_INPUT_PARAMETER;
            }
            try
            {
                if (string.Equals(Path.GetExtension(args[0]), ".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    return CheckProtected(args[0]);
                }
                var document = JsonConvert.DeserializeObject<ExportedDocument>(File.ReadAllText(args[0]));
                return document == null ? ERRID_INPUT_PARAMETER : Sign(document);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                return ERRID_EXCEPTION;
            }
        }

        /// <summary>
        /// 0 when the PDF opens for changes without a password; a PDF that needs a password to
        /// open is not supported, and one that opens but forbids changes is editing-prevented.
        /// </summary>
        static int CheckProtected(string pdfPath)
        {
            try
            {
                PdfReader.Open(pdfPath, PdfDocumentOpenMode.Modify).Dispose();
                return ERRID_NO_ERROR;
            }
            catch (PdfReaderException)
            {
            }
            try
            {
                PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import).Dispose();
                return ERRID_EDITING_PREVENTED;
            }
            catch (PdfReaderException)
            {
                return ERRID_PROTECTED_PDF_IS_NOT_SUPPORTED;
            }
        }

        static int Sign(ExportedDocument job)
        {
            if (string.IsNullOrEmpty(job.SourcePdfFilePath))
            {
                return ERRID_NULL_OR_EMPTY_SOURCE_PDF_FILEPATH;
            }
            if (string.IsNullOrEmpty(job.TargetPdfFilePath))
            {
                return ERRID_NULL_OR_EMPTY_TARGET_PDF_FILEPATH;
            }
            if (string.Equals(Path.GetFullPath(job.SourcePdfFilePath), Path.GetFullPath(job.TargetPdfFilePath), StringComparison.OrdinalIgnoreCase))
            {
                return ERRID_SAME_SOURCE_TARGET_PDF_FILEPATH;
            }
            if (job.Pages == null || job.Pages.Count == 0)
            {
                return ERRID_NULL_PAGES_COUNT;
            }

            PdfDocument pdf;
            try
            {
                pdf = string.IsNullOrEmpty(job.PdfPassword)
                    ? PdfReader.Open(job.SourcePdfFilePath, PdfDocumentOpenMode.Modify)
                    : PdfReader.Open(job.SourcePdfFilePath, job.PdfPassword, PdfDocumentOpenMode.Modify);
            }
            catch (PdfReaderException)
            {
                if (string.IsNullOrEmpty(job.PdfPassword))
                {
                    return ERRID_PROTECTED_PDF_IS_NOT_SUPPORTED;
                }
                try
                {
                    pdf = CopyWithOpenPassword(job.SourcePdfFilePath, job.PdfPassword);
                }
                catch (PdfReaderException)
                {
                    return ERRID_INVALID_PASSWORD;
                }
            }

            using (pdf)
            {
                foreach (ExportedPage page in job.Pages)
                {
                    PdfPage pdfPage = pdf.Pages[page.PageIndex];
                    using (XGraphics graphics = XGraphics.FromPdfPage(pdfPage, XGraphicsPdfPageOptions.Append))
                    {
                        foreach (SignedImage image in page.SignedImages)
                        {
                            using (XImage xImage = XImage.FromFile(image.ImagePath))
                            {
                                graphics.DrawImage(xImage,
                                    image.X * page.PageSize.Width, image.Y * page.PageSize.Height,
                                    image.Width * page.PageSize.Width, image.Height * page.PageSize.Height);
                            }
                        }
                    }
                }
                pdf.Save(job.TargetPdfFilePath);
            }
            return ERRID_NO_ERROR;
        }

        /// <summary>
        /// Modify mode asks for the owner password; a PDF opened with its open password is
        /// imported page by page instead, and the copy is protected by that same password.
        /// </summary>
        static PdfDocument CopyWithOpenPassword(string pdfPath, string password)
        {
            var copy = new PdfDocument();
            using (PdfDocument source = PdfReader.Open(pdfPath, password, PdfDocumentOpenMode.Import))
            {
                foreach (PdfPage page in source.Pages)
                {
                    copy.AddPage(page);
                }
            }
            copy.SecuritySettings.UserPassword = password;
            return copy;
        }
    }
}
