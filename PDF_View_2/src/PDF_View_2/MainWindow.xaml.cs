/*
 * Shows a PDF on the pad's screen, lets the signer draw ink and capture fingerprints, places those
 * images on the pages, and hands the result to ImageIE for export. The constructor loads the
 * document. OnSourceInitialized moves the window onto the pad screen. OnLoaded builds one
 * ImageContainer per page and shows page 0, so the paging and placing handlers always find
 * containers to index by pageIndex. Pen packets arrive from a worker thread through HandleLD1000
 * and are drawn on the UI thread. Place and the fingerprint button write PNGs under
 * ImageIE.SignImagePath and add them to the current page's container, where they can be dragged.
 * Close gathers every placed path, exports the document, and fills ImageFile and ImageData for the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using PDF_View_2.LD1000;
using PDF_View_2.LD1000F;
using PDF_View_2.LD700;
using PdfiumViewer;
using PdfSign;
using Screen = System.Windows.Forms.Screen;

namespace PDF_View_2
{
    /// <summary>
    /// The sign window on the pad screen: shows the PDF's pages, takes the pen's ink in the sign
    /// box and places it (or a fingerprint) on the page, and writes the signed PDF on [Close].
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Passed to ZAZ.CaptureImage, which keeps asking the reader for a finger until this many
        /// milliseconds have passed.
        /// </summary>
        const uint FINGERPRINT_TIMEOUT_MS = 10000;

        private readonly string screenDeviceName;
        private readonly DeviceInfo deviceInfo;
        private readonly SignParam param;
        private readonly PdfDocument pdf;
        /// <summary>
        /// One container per PDF page, at the same index as pdf.PageSizes. OnLoaded fills it once,
        /// and it holds every placed image until export reads it.
        /// </summary>
        private readonly List<ImageContainer> containers = new List<ImageContainer>();
        /// <summary>
        /// The page on display. PlaceImage and dragging work on containers[pageIndex], and only
        /// ShowPage changes it.
        /// </summary>
        private int pageIndex;

        /// <summary>
        /// The previous ink point in inkCanvas coordinates. Null means the next point starts a new
        /// stroke, either because the pen was lifted or because it left the box.
        /// </summary>
        private Point? lastInkPoint;
        /// <summary>
        /// Union of every drawn segment, padded by its thickness. Place crops the rendered canvas
        /// to this box, and Empty means there is nothing to place.
        /// </summary>
        private Rect inkBounds = Rect.Empty;
        /// <summary>
        /// Counts captured prints so that successive prints cycle through FingerprintColors. With
        /// three colours, the fourth print gets colors[0] again.
        /// </summary>
        private int fingerprintCount;

        /// <summary>
        /// The image under the pointer, set on mouse down and cleared on mouse up. Move events from
        /// any other image are ignored while it is set.
        /// </summary>
        private Image dragImage;
        /// <summary>
        /// Where inside the image the pointer went down, so the image keeps that offset under the
        /// pointer while it is dragged.
        /// </summary>
        private Point dragOffset;

        public ErrorCode Error { get; private set; } = ErrorCode.Success;
        public Guid sessionId;
        public bool HasSaveFile { get; private set; }
        /// <summary>
        /// Set only after a successful save. It lists the placed image paths in container order,
        /// then placement order; ImageData holds the same files as base64 at the same indexes.
        /// </summary>
        public List<string> ImageFile { get; private set; }
        public List<string> ImageData { get; private set; }

        public event EventHandler<SignEndArgs> SaveErrorEvent;

        public MainWindow(string screenDeviceName, DeviceInfo deviceInfo, SignParam param)
        {
            InitializeComponent();
            this.screenDeviceName = screenDeviceName;
            this.deviceInfo = deviceInfo;
            this.param = param;
            sessionId = param.SessionId;
            // Any exception from loading the file or checking the password leaves the constructor,
            // so the window is never shown.
            pdf = PdfDocument.Load(param.InputFile, param.Password);
            // The fingerprint button is shown when either host has turned the reader on.
            btnFingerprint.Visibility = (LoadFileWindow.UseZAZ || PdfSignClient.UseZAZ) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void MainWindow_OnSourceInitialized(object sender, EventArgs e)
        {
            // Covers the pad screen, as the logo window does.
            Screen screen = ScreenHandler.GetScreenByName(screenDeviceName);
            Left = screen.Bounds.Left;
            Top = screen.Bounds.Top;
            Width = screen.Bounds.Width;
            Height = screen.Bounds.Height;
            // The WPF properties are in device-independent units while Bounds are pixels, so
            // MoveWindow then sets the native window to the exact pixel bounds.
            Win32.MoveWindow(new WindowInteropHelper(this).Handle, screen.Bounds.Left, screen.Bounds.Top, screen.Bounds.Width, screen.Bounds.Height, false);
        }

        private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Every page is fitted into the page area; its container has the size it is shown at.
            double areaWidth = ActualWidth - 20;
            // The page area is the window less 20 in width and 240 in height.
            double areaHeight = ActualHeight - 240;
            for (int i = 0; i < pdf.PageCount; i++)
            {
                var size = pdf.PageSizes[i];
                // Each page fits by the tighter ratio. A 612x792 page in a 1260x560 area gives
                // min(2.06, 0.707) = 0.707, so its container is about 432.7x560.
                double scale = Math.Min(areaWidth / size.Width, areaHeight / size.Height);
                containers.Add(new ImageContainer(size.Width * scale, size.Height * scale));
            }
            ShowPage(0);

            if (!Properties.Settings.Default.HideSignHint)
            {
                var hint = new HintDialog { Owner = this };
                hint.tbInstructionHeading.Text = Properties.Resources.SignHintHeading;
                hint.tbInstructionText.Text = Properties.Resources.SignHintText;
                hint.ShowDialog();
            }
        }

        private void ShowPage(int index)
        {
            pageIndex = index;
            var container = containers[index];
            // A cached render is used when there is one. Otherwise the page is rendered at its
            // container's size and the result is cached, so coming back to a page can use the
            // cache.
            BitmapSource page = ImageIE.LoadBitmapCache(index);
            if (page == null)
            {
                // Rendering at the container's size at 96 dpi makes one image pixel one WPF unit,
                // so the image and the overlay canvas line up.
                using (var image = pdf.Render(index, (int)container.Canvas.Width, (int)container.Canvas.Height, 96, 96, false))
                using (var stream = new MemoryStream())
                {
                    image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    // The stream is rewound so the decoder reads from the start. OnLoad decodes it
                    // fully before the using block disposes the stream.
                    stream.Position = 0;
                    page = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                }
                ImageIE.SaveBitmapCache(page, index);
            }
            pageImage.Source = page;
            pageHost.Width = container.Canvas.Width;
            pageHost.Height = container.Canvas.Height;
            // The page's container canvas, with its placed images, lies over the page image at the
            // same size.
            pageOverlay.Content = container.Canvas;
            tbPage.Text = string.Format("{0} / {1}", index + 1, pdf.PageCount);
            // Each button is disabled at its end of the document, so Prev and Next never index
            // outside containers.
            btnPrevPage.IsEnabled = index > 0;
            btnNextPage.IsEnabled = index < pdf.PageCount - 1;
        }

        /// <summary>
        /// Called on the pen worker thread for every packet: maps it from the pad's axis range
        /// onto this window and draws ink inside the sign box, thicker with more pressure.
        /// </summary>
        public void HandleLD1000(PACKETS packets)
        {
            // BeginInvoke queues the drawing on the UI thread without blocking the pen thread. The
            // PACKETS value is copied into the closure, so later packets cannot change it.
            Dispatcher.BeginInvoke(new Action(() => DrawInk(packets)));
        }

        private void DrawInk(PACKETS packets)
        {
            Win32.RECT bounds = deviceInfo.MonitorBounds;
            // Packets are skipped until the pad reports a non-empty axis range, which the division
            // below needs, and until the canvas is loaded.
            if (bounds.right <= bounds.left || bounds.bottom <= bounds.top || !inkCanvas.IsLoaded)
            {
                return;
            }
            // Maps linearly from the pad range onto the whole window. With left 0, right 1000 and
            // an 800-wide window, X 500 gives 400.
            var windowPoint = new Point(
                (packets.X - bounds.left) * ActualWidth / (bounds.right - bounds.left),
                (packets.Y - bounds.top) * ActualHeight / (bounds.bottom - bounds.top));
            Point point = TranslatePoint(windowPoint, inkCanvas);
            // Points on the box's edge count as inside.
            bool inside = point.X >= 0 && point.Y >= 0 && point.X <= inkCanvas.ActualWidth && point.Y <= inkCanvas.ActualHeight;
            // A lifted pen or a point outside the box breaks the stroke, so the next ink does not
            // join across the gap.
            if (packets.Press <= 0 || !inside)
            {
                lastInkPoint = null;
                return;
            }

            // Thickness runs from half to one and a half times StrokeThickness. With thickness 3,
            // pressure 512 of 1024 levels gives 3 * (0.5 + 0.5) = 3. Math.Max keeps a
            // PressureLevel of 0 from dividing by zero.
            double thickness = param.StrokeThickness * (0.5 + (double)packets.Press / Math.Max(1, deviceInfo.PressureLevel));
            // The first point of a stroke draws a zero-length segment, which the round caps show
            // as a dot.
            var from = lastInkPoint ?? point;
            var c = param.StrokeColor;
            inkCanvas.Children.Add(new Line
            {
                X1 = from.X, Y1 = from.Y, X2 = point.X, Y2 = point.Y,
                Stroke = new SolidColorBrush(Color.FromArgb(c.A, c.R, c.G, c.B)),
                StrokeThickness = thickness,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            });
            // Both ends are padded by the thickness so that the crop keeps the round caps.
            inkBounds.Union(new Rect(point.X - thickness, point.Y - thickness, thickness * 2, thickness * 2));
            inkBounds.Union(new Rect(from.X - thickness, from.Y - thickness, thickness * 2, thickness * 2));
            lastInkPoint = point;
        }

        private void BtnClear_OnClick(object sender, RoutedEventArgs e)
        {
            inkCanvas.Children.Clear();
            inkBounds = Rect.Empty;
            lastInkPoint = null;
        }

        /// <summary>
        /// The ink becomes a PNG in ImageIE.SignImagePath, placed in the middle of the page shown.
        /// </summary>
        private void BtnPlace_OnClick(object sender, RoutedEventArgs e)
        {
            if (inkBounds.IsEmpty)
            {
                return;
            }
            // Clamps the ink box to the canvas, because the padding can push it past the edges.
            var crop = Rect.Intersect(inkBounds, new Rect(0, 0, inkCanvas.ActualWidth, inkCanvas.ActualHeight));
            var rendered = new RenderTargetBitmap((int)Math.Ceiling(inkCanvas.ActualWidth), (int)Math.Ceiling(inkCanvas.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            rendered.Render(inkCanvas);
            // The pixel rectangle is clipped to the render and kept at least 1x1, so CroppedBitmap
            // always gets a non-empty rectangle inside the source.
            var cropped = new CroppedBitmap(rendered, new Int32Rect((int)crop.X, (int)crop.Y,
                Math.Max(1, Math.Min((int)Math.Ceiling(crop.Width), rendered.PixelWidth - (int)crop.X)),
                Math.Max(1, Math.Min((int)Math.Ceiling(crop.Height), rendered.PixelHeight - (int)crop.Y))));
            // Placed through PlaceImage's scaling. The ink is then cleared, ready for the next
            // signature.
            PlaceImage(SavePng(cropped, "sign"), cropped.PixelWidth, cropped.PixelHeight);
            BtnClear_OnClick(sender, e);
        }

        /// <summary>
        /// Waits for a finger on the reader off the UI thread, then places the print tinted with
        /// the next of param.FingerprintColors (red when none are given).
        /// </summary>
        private async void BtnFingerprint_OnClick(object sender, RoutedEventArgs e)
        {
            btnFingerprint.IsEnabled = false;
            // The folder must exist before the worker writes the BMP into it.
            Directory.CreateDirectory(ImageIE.SignImagePath);
            string bmpPath = System.IO.Path.Combine(ImageIE.SignImagePath, "fingerprint.bmp");
            // The capture blocks for up to the timeout, so it runs on the thread pool. The
            // disabled button stops a second capture from starting meanwhile.
            bool captured = await Task.Run(() => ZAZ.CaptureImage(bmpPath, FINGERPRINT_TIMEOUT_MS));
            btnFingerprint.IsEnabled = true;
            if (!captured)
            {
                Logger.WriteLog("MainWindow", LOG_LEVEL.LL_SUB_FUNC, "Fingerprint capture failed.");
                return;
            }

            var colors = param.FingerprintColors;
            // Modulo cycles through the colours. With colours A and B, prints 0, 1 and 2 get A, B
            // and A.
            var tint = (colors != null && colors.Count > 0) ? colors[fingerprintCount % colors.Count] : System.Drawing.Color.Red;
            fingerprintCount++;
            using (var print = new System.Drawing.Bitmap(bmpPath))
            using (var tinted = new System.Drawing.Bitmap(print.Width, print.Height))
            {
                // Dark ridges take the tint; the light background turns transparent.
                for (int y = 0; y < print.Height; y++)
                {
                    for (int x = 0; x < print.Width; x++)
                    {
                        // Brightness from 0 to 1 becomes darkness from 255 to 0: a black ridge
                        // gets the full tint alpha and white gets none.
                        int darkness = 255 - (int)(print.GetPixel(x, y).GetBrightness() * 255);
                        // Alpha is also scaled by the tint's own alpha. Darkness 128 with a tint
                        // alpha of 255 gives 128.
                        tinted.SetPixel(x, y, System.Drawing.Color.FromArgb(darkness * tint.A / 255, tint.R, tint.G, tint.B));
                    }
                }
                // Each print gets a fresh GUID name, because every capture overwrites
                // fingerprint.bmp.
                string pngPath = System.IO.Path.Combine(ImageIE.SignImagePath, "fingerprint_" + Guid.NewGuid().ToString("N") + ".png");
                tinted.Save(pngPath, System.Drawing.Imaging.ImageFormat.Png);
                PlaceImage(pngPath, tinted.Width, tinted.Height);
            }
        }

        private string SavePng(BitmapSource source, string prefix)
        {
            Directory.CreateDirectory(ImageIE.SignImagePath);
            // The GUID file name keeps placed images from overwriting each other.
            string path = System.IO.Path.Combine(ImageIE.SignImagePath, prefix + "_" + Guid.NewGuid().ToString("N") + ".png");
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using (var stream = new FileStream(path, FileMode.Create))
            {
                encoder.Save(stream);
            }
            return path;
        }

        /// <summary>
        /// Places an image at half its size (at most 40% of the page's width) in the middle of the
        /// page shown.
        /// </summary>
        private void PlaceImage(string path, double width, double height)
        {
            var canvas = containers[pageIndex].Canvas;
            // Half size, unless that is wider than 40% of the page. A 600-wide image on a 500-wide
            // page gives min(0.5, 200 / 600 = 0.333), so it is placed 200 wide.
            double scale = Math.Min(0.5, canvas.Width * 0.4 / width);
            var place = new Rect((canvas.Width - width * scale) / 2, (canvas.Height - height * scale) / 2, width * scale, height * scale);
            // The container keeps the path and wires up the drag handlers for the new image.
            containers[pageIndex].Add(path, place, Image_OnMouseDown, Image_OnMouseUp, Image_OnMouseMove);
        }

        private void Image_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            dragImage = (Image)sender;
            // Capturing the mouse means moves and the release still reach this image if the
            // pointer outruns it.
            dragOffset = e.GetPosition(dragImage);
            dragImage.CaptureMouse();
        }

        private void Image_OnMouseMove(object sender, MouseEventArgs e)
        {
            if (dragImage != sender)
            {
                return;
            }
            // The position is taken relative to the page canvas, so the image follows the pointer
            // minus its grab offset.
            Point point = e.GetPosition(containers[pageIndex].Canvas);
            Canvas.SetLeft(dragImage, point.X - dragOffset.X);
            Canvas.SetTop(dragImage, point.Y - dragOffset.Y);
        }

        private void Image_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            dragImage?.ReleaseMouseCapture();
            dragImage = null;
        }

        private void BtnPrevPage_OnClick(object sender, RoutedEventArgs e)
        {
            ShowPage(pageIndex - 1);
        }

        private void BtnNextPage_OnClick(object sender, RoutedEventArgs e)
        {
            ShowPage(pageIndex + 1);
        }

        /// <summary>
        /// Writes the signed PDF through pppdfmod.exe and closes; with nothing placed it closes
        /// without saving. A failed save is reported through SaveErrorEvent and the window stays.
        /// </summary>
        private void BtnClose_OnClick(object sender, RoutedEventArgs e)
        {
            var placed = new List<string>();
            foreach (var container in containers)
            {
                foreach (var image in container.Images)
                {
                    // Each image's Tag is read as its file path.
                    placed.Add((string)image.Tag);
                }
            }
            if (placed.Count == 0)
            {
                ForceClose(ErrorCode.Success);
                return;
            }

            // A null structure from the export is reported as the empty-pages error.
            var document = ImageIE.ExportToStructure(containers, pdf, param.InputFile, param.OutputFile, param.Password);
            int result = document == null ? (int)ImageIE.ExeResult.ERRID_NULL_PAGES_COUNT : ImageIE.SaveJsonAndCallExe(document);
            if (result != (int)ImageIE.ExeResult.ERRID_NO_ERROR)
            {
                Logger.WriteLog("MainWindow", LOG_LEVEL.LL_SUB_FUNC, "Saving the signed PDF failed: " + result);
                SaveErrorEvent?.Invoke(this, new SignEndArgs { ErrorCode = ErrorCode.IOException, SessionId = sessionId });
                MessageBox.Show(this, Properties.Resources.SaveFailed + " (" + result + ")", Properties.Resources.WinTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ImageFile = placed;
            // The files are read back only after a successful save. ImageData lines up by index
            // with ImageFile.
            ImageData = placed.ConvertAll(path => Convert.ToBase64String(File.ReadAllBytes(path)));
            HasSaveFile = true;
            ForceClose(ErrorCode.Success);
        }

        public void ForceClose(ErrorCode code)
        {
            Error = code;
            Close();
        }

        private void MainWindow_OnClosed(object sender, EventArgs e)
        {
            // The page cache and the PDF belong to this window alone, so both are released when it
            // closes.
            ImageIE.DeleteBitmapCache();
            pdf.Dispose();
        }
    }
}
