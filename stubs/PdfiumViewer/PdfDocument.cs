// Stand-in for the PdfiumViewer library, which no registry serves: the members that the sign
// app and SDK call, with the work handed to Docnet.Core, which carries pdfium.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Exceptions;
using Docnet.Core.Models;
using Docnet.Core.Readers;

namespace PdfiumViewer
{
    /// <summary>
    /// Why a PDF could not be opened; the numbers are pdfium's error codes.
    /// </summary>
    public enum PdfError
    {
        Unknown = 1,
        CannotOpenFile = 2,
        InvalidFormat = 3,
        PasswordProtected = 4
    }

    public class PdfException : Exception
    {
        public PdfError Error { get; }

        public PdfException(PdfError error, string message, Exception innerException)
            : base(message, innerException)
        {
            Error = error;
        }
    }

    /// <summary>
    /// An open PDF: its page count and page sizes in points, and its pages rendered to bitmaps.
    /// </summary>
    public class PdfDocument : IDisposable
    {
        private readonly byte[] _bytes;
        private readonly string _password;

        public int PageCount { get; }
        public IList<SizeF> PageSizes { get; }

        private PdfDocument(byte[] bytes, string password)
        {
            _bytes = bytes;
            _password = password;
            var sizes = new List<SizeF>();
            using (IDocReader reader = Open(1.0))
            {
                PageCount = reader.GetPageCount();
                for (int i = 0; i < PageCount; i++)
                {
                    using (IPageReader page = reader.GetPageReader(i))
                    {
                        sizes.Add(new SizeF(page.GetPageWidth(), page.GetPageHeight()));
                    }
                }
            }
            PageSizes = sizes.AsReadOnly();
        }

        public static PdfDocument Load(string path)
        {
            return Load(path, null);
        }

        /// <summary>
        /// Throws PdfException: PasswordProtected when the password is missing or wrong,
        /// InvalidFormat for a file that is no PDF, CannotOpenFile when it cannot be read.
        /// </summary>
        public static PdfDocument Load(string path, string password)
        {
            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(path);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                throw new PdfException(PdfError.CannotOpenFile, e.Message, e);
            }
            return new PdfDocument(bytes, password);
        }

        /// <summary>
        /// Renders a page to fit width x height pixels, keeping its aspect, on white.
        /// </summary>
        public Image Render(int page, int width, int height, float dpiX, float dpiY, bool forPrinting)
        {
            SizeF size = PageSizes[page];
            double scale = Math.Min(width / size.Width, height / size.Height);
            using (IDocReader reader = Open(scale))
            using (IPageReader pageReader = reader.GetPageReader(page))
            {
                int w = pageReader.GetPageWidth();
                int h = pageReader.GetPageHeight();
                byte[] bgra = pageReader.GetImage(forPrinting ? RenderFlags.RenderForPrinting : RenderFlags.RenderAnnotations);
                // pdfium leaves the paper transparent; lay it on white.
                for (int i = 0; i < bgra.Length; i += 4)
                {
                    int a = bgra[i + 3];
                    for (int c = 0; c < 3; c++)
                    {
                        bgra[i + c] = (byte)((bgra[i + c] * a + 255 * (255 - a)) / 255);
                    }
                    bgra[i + 3] = 255;
                }
                var bitmap = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                Marshal.Copy(bgra, 0, data.Scan0, Math.Min(bgra.Length, data.Stride * h));
                bitmap.UnlockBits(data);
                bitmap.SetResolution(dpiX, dpiY);
                return bitmap;
            }
        }

        private IDocReader Open(double scale)
        {
            try
            {
                return DocLib.Instance.GetDocReader(_bytes, _password, new PageDimensions(scale));
            }
            catch (DocnetException e)
            {
                // pdfium's error code travels in the message as "ErrorCode=n".
                PdfError error = PdfError.Unknown;
                foreach (PdfError known in Enum.GetValues(typeof(PdfError)))
                {
                    if (e.Message.Contains("ErrorCode=" + (int)known + ","))
                    {
                        error = known;
                    }
                }
                throw new PdfException(error, e.Message, e);
            }
        }

        public void Dispose()
        {
        }
    }
}
