/*
 * Turns per-page signature image containers into an ExportedDocument, writes it as JSON and runs
 * an external exe on it, returning the exe's exit code. Each page's size comes from the open
 * PdfDocument, and pages without images are left out. Import goes the other way: it reads a JSON
 * list of pages back into the containers and wires up the given mouse handlers. A separate
 * per-page JPEG cache under local app data is keyed by page index; SaveBitmapCache,
 * LoadBitmapCache and DeleteBitmapCache all share CachePath.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfiumViewer;
using Application = System.Windows.Forms.Application;
using Drawing = System.Drawing;
using RectangleF = System.Drawing.RectangleF;

namespace PDF_View_2
{
    class ImageIE
    {
        /// <summary>
        /// Ends with a backslash so file names are appended directly. For example, page 3 is cached
        /// as ...\Temp\PdfViewerCache\3.jpg.
        /// </summary>
        private static readonly string CachePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Temp\\PdfViewerCache\\";
        public static readonly string SignImagePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\SignImage\\";
        public static readonly string TempPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Temp\\PP_Sign_PDF\\";
        /// <summary>
        /// Relative name that CallSavingExe resolves against the application base directory, not
        /// the current working directory.
        /// </summary>
        private const string EXE_PATH = "pppdfmod.exe";

        /// <summary>
        /// Exit codes of the exe, compared in CheckProtected. SaveJsonAndCallExe returns 1 on its
        /// own when the JSON cannot be written. CallSavingExe returns 3 when the exe cannot be run
        /// or awaited.
        /// </summary>
        public enum ExeResult
        {
            CREATE_DIR_FAIL = 2,
            SAVE_IMAGE_FAIL = 1,
            ERRID_NO_ERROR = 0,
            ERRID_INPUT_PARAMETER = -1,
            ERRID_EXCEPTION = -2,
            ERRID_SAME_SOURCE_TARGET_PDF_FILEPATH = -3,
            ERRID_NULL_OR_EMPTY_SOURCE_PDF_FILEPATH = -4,
            ERRID_NULL_OR_EMPTY_TARGET_PDF_FILEPATH = -5,
            ERRID_NULL_PAGES_COUNT = -6,
            ERRID_INVALID_PASSWORD = -7,
            ERRID_PROTECTED_PDF_IS_NOT_SUPPORTED = -8,
            ERRID_EDITING_PREVENTED = -9
        }

        /// <summary>
        /// Returns null when the container count differs from the PDF page count, so callers must
        /// check. Otherwise the document carries only the pages that hold images, plus the source
        /// path, target path and password.
        /// </summary>
        public static ExportedDocument ExportToStructure(List<ImageContainer> imageList, PdfDocument pdf, string pdfName, string newFilePath, string pdfPassword)
        {
            // Containers map to pages by position, so any mismatch would put images on the wrong
            // page.
            if (imageList.Count != pdf.PageCount)
            {
                Logger.WriteLog("ImageIE", LOG_LEVEL.LL_SUB_FUNC, "imageList and pdf count not match!");
                return null;
            }

            var document = new ExportedDocument();
            for (int i = 0; i < imageList.Count; ++i)
            {
                // Skipped pages leave gaps, so PageIndex, not list position, identifies the page.
                // For example, five pages with images only on pages 1 and 3 give two entries, with
                // PageIndex 1 and 3.
                if (imageList[i].Images.Count == 0)
                    continue;

                var page = new ExportedPage();
                page.PageIndex = i;
                page.SignedImages = imageList[i].Export();
                // Each dimension is rounded to the nearest whole number, e.g. 595.3 x 841.9
                // becomes 595 x 842.
                page.PageSize = Drawing.Size.Round(pdf.PageSizes[i]);
                
                document.Pages.Add(page);
            }

            document.SourcePdfFilePath = pdfName;
            document.TargetPdfFilePath = newFilePath;
            document.PdfPassword = pdfPassword;
            return document;
        }

        [Obsolete]
        public static Boolean Export(List<ImageContainer> imageList, double zoom, PdfDocument pdf, string pdfName, string newFilePath)
        {
            if (imageList.Count != pdf.PageCount)
            {
                return false;
            }

            var document = new ExportedDocument();
            for (int i = 0; i < imageList.Count; ++i)
            {
                if (imageList[i].Images.Count == 0)
                    continue;

                var page = new ExportedPage();
                page.PageIndex = i;
                page.SignedImages = imageList[i].Export();
                page.PageSize = Drawing.Size.Round(pdf.PageSizes[i]);
                
                document.Pages.Add(page);
            }

            document.SourcePdfFilePath = pdfName;
            document.TargetPdfFilePath = newFilePath;

            var jsonPath = Directory.GetCurrentDirectory() + "\\test.json";
            try
            {
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(document);
                if (Path.GetExtension(jsonPath) != ".json")
                    jsonPath += "\\.json";

                if(File.Exists(jsonPath))
                {
                    File.Delete(jsonPath);
                }

                File.WriteAllText(jsonPath, json, Encoding.UTF8);
                return CallSavingExe(jsonPath) == 0;
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
                return false;
            }
        }

        /// <summary>
        /// Serializes the document into a Temp file named from the current time as
        /// yyyy-MM-dd-HHmmss. The invariant culture keeps that name the same under any locale. Two
        /// calls within the same second share the file, and the later one replaces it.
        /// </summary>
        public static int SaveJsonAndCallExe(ExportedDocument document)
        {
            var jsonPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Temp\\" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss", CultureInfo.InvariantCulture) + ".json";
            try
            {
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(document);
                if (File.Exists(jsonPath))
                {
                    File.Delete(jsonPath);
                }

                File.WriteAllText(jsonPath, json, Encoding.UTF8);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                Logger.WriteLog("ImageIE", LOG_LEVEL.LL_SUB_FUNC, "SaveJson error: " + e);
                return 1;
            }
            // Outside the try, so launch failures are handled by CallSavingExe's own catch and
            // come back as 3 rather than 1.
            return CallSavingExe(jsonPath);
        }

        /// <summary>
        /// Expects a JSON array of pages. Returns false when the file cannot be read or parsed, holds
        /// no array, or holds more pages than there are containers.
        /// </summary>
        public static bool Import(string jsonPath, List<ImageContainer> listToBeImported, MouseButtonEventHandler mouseDownHandler, MouseButtonEventHandler mouseUpHandler, MouseEventHandler mouseMoveHandler)
        {
            List<ExportedPage> document;

            try
            {
                string json = File.ReadAllText(jsonPath);
                document = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ExportedPage>>(json);
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
                return false;
            }

            // A JSON body of null deserializes to null. The count check only compares lengths;
            // each page's PageIndex then picks its container.
            if (document == null || listToBeImported.Count < document.Count)
                return false;

            foreach(var page in document)
            {
                listToBeImported[page.PageIndex].Import(page.SignedImages, mouseDownHandler, mouseUpHandler, mouseMoveHandler);
            }

            return true;

        }

        /// <summary>
        /// Quotes the path so spaces in it survive as one argument. It blocks the calling thread
        /// until the exe exits and returns its exit code, or 3 if starting or waiting throws.
        /// </summary>
        private static int CallSavingExe(string jsonPath)
        {
            var savingExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, EXE_PATH);
            Logger.WriteLog("ImageIE", LOG_LEVEL.LL_TRACE_LOG, "Launching exe:" + savingExePath);

            ProcessStartInfo startInfo = new ProcessStartInfo(savingExePath);
            startInfo.Arguments = "\"" + jsonPath + "\"";
            try
            {
                using (Process exeProcess = Process.Start(startInfo))
                {
                    exeProcess.WaitForExit();
                    var result = exeProcess.ExitCode;
                    Logger.WriteLog("ImageIE", LOG_LEVEL.LL_NORMAL_LOG, "Launch returns: " + result.ToString());
                    return result;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                Logger.WriteLog("ImageIE", LOG_LEVEL.LL_SUB_FUNC, "Launch pieter exe error: " + e);
                return 3;
            }
        }

        /// <summary>
        /// Runs the exe with the PDF path itself as its argument. A nonzero code is logged and then
        /// returned unchanged.
        /// </summary>
        public static int CheckProtected(string pdfPath)
        {
            int result = CallSavingExe(pdfPath);
            if (result != (int) ExeResult.ERRID_NO_ERROR)
            {
                Logger.WriteLog("ImageIE", LOG_LEVEL.LL_SUB_FUNC, "CheckProtected returns " + result.ToString());
            }
            return result;
        }

        /// <summary>
        /// Creates the cache directory on demand and overwrites any earlier image for the same
        /// index. JPEG encoding is lossy, so a reloaded page is not pixel-identical. Any exception
        /// is logged and gives false.
        /// </summary>
        public static Boolean SaveBitmapCache(BitmapSource source, int index)
        {
            try
            {
                if (!Directory.Exists(CachePath))
                {
                    Directory.CreateDirectory(CachePath);
                }

                string imagePath = CachePath + String.Format("{0}.jpg", index);
                if (File.Exists(imagePath))
                {
                    File.Delete(imagePath);
                }

                var encoder = new JpegBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(source));
                using (var stream = new FileStream(imagePath, FileMode.Create))
                {
                    encoder.Save(stream);
                }
                return true;
            }
            catch(Exception e)
            {
                Logger.WriteLog("ImageIE", LOG_LEVEL.LL_SUB_FUNC, "SaveBitmapCache error: " + e);
            }
            return false;
        }

        /// <summary>
        /// Returns null when the directory or file is missing or decoding fails, so callers must
        /// fall back to rendering.
        /// </summary>
        public static BitmapImage LoadBitmapCache(int index)
        {
            if(!Directory.Exists(CachePath))
            {
                return null;
            }

            string imagePath = CachePath + String.Format("{0}.jpg", index);
            if (!File.Exists(imagePath))
            {
                return null;
            }

            try
            {
                using (var stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad decodes the whole file during EndInit, so the bitmap stays valid
                    // after the using block closes the stream and the file is not left locked.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                    // Freezing makes the bitmap immutable, so it can be handed to another thread.
                    bitmap.Freeze();
                    return bitmap;
                }
            }
            catch (Exception e)
            {
                Logger.WriteLog("ImageIE", LOG_LEVEL.LL_SUB_FUNC, "SaveBitmapCache error: " + e);
                return null;
            }
        }

        /// <summary>
        /// Removes the whole cache directory recursively, plus test.png under Temp if present.
        /// Errors are logged, not thrown.
        /// </summary>
        public static void DeleteBitmapCache()
        {
            if (!Directory.Exists(CachePath))
            {
                return;
            }

            try
            {
                Directory.Delete(CachePath, true);

                var debug_path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Temp\\test.png";
                if (File.Exists(debug_path))
                {
                    File.Delete(debug_path);
                }
            }
            catch(Exception e)
            {
                Logger.WriteLog("ImageIE", LOG_LEVEL.LL_SUB_FUNC, "DeleteBitmapCache error: " + e.Message);
            }
        }
    }
}
