using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace PDF_View_2
{
    /// <summary>
    /// The images placed on one page of the sign window, on a canvas the size of the page as
    /// shown. Each image keeps its file path in Tag.
    /// </summary>
    public class ImageContainer
    {
        public Canvas Canvas { get; }
        public List<Image> Images { get; } = new List<Image>();

        public ImageContainer(double pageWidth, double pageHeight)
        {
            Canvas = new Canvas { Width = pageWidth, Height = pageHeight };
        }

        public void Add(string imagePath, Rect place, MouseButtonEventHandler mouseDownHandler, MouseButtonEventHandler mouseUpHandler, MouseEventHandler mouseMoveHandler)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new System.Uri(imagePath);
            bitmap.EndInit();

            var image = new Image { Source = bitmap, Tag = imagePath, Width = place.Width, Height = place.Height, Stretch = System.Windows.Media.Stretch.Fill };
            Canvas.SetLeft(image, place.X);
            Canvas.SetTop(image, place.Y);
            image.MouseLeftButtonDown += mouseDownHandler;
            image.MouseLeftButtonUp += mouseUpHandler;
            image.MouseMove += mouseMoveHandler;
            Canvas.Children.Add(image);
            Images.Add(image);
        }

        public List<SignedImage> Export()
        {
            var signedImages = new List<SignedImage>();
            foreach (var image in Images)
            {
                signedImages.Add(new SignedImage
                {
                    ImagePath = (string)image.Tag,
                    X = Canvas.GetLeft(image) / Canvas.Width,
                    Y = Canvas.GetTop(image) / Canvas.Height,
                    Width = image.Width / Canvas.Width,
                    Height = image.Height / Canvas.Height
                });
            }
            return signedImages;
        }

        public void Import(List<SignedImage> signedImages, MouseButtonEventHandler mouseDownHandler, MouseButtonEventHandler mouseUpHandler, MouseEventHandler mouseMoveHandler)
        {
            foreach (var signedImage in signedImages)
            {
                Add(signedImage.ImagePath,
                    new Rect(signedImage.X * Canvas.Width, signedImage.Y * Canvas.Height, signedImage.Width * Canvas.Width, signedImage.Height * Canvas.Height),
                    mouseDownHandler, mouseUpHandler, mouseMoveHandler);
            }
        }
    }
}
