using System.Windows.Controls;
using System.Windows.Media;

namespace TelraRix_WS_Server.rating
{
    /// <summary>
    /// Five stars to tap; RatingValue is the number of the star tapped last (0 before any).
    /// </summary>
    public class RankStar : StackPanel
    {
        const int STAR_COUNT = 5;

        public int RatingValue { get; private set; }

        public RankStar()
        {
            Orientation = Orientation.Horizontal;
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            for (int i = 1; i <= STAR_COUNT; i++)
            {
                int value = i;
                var star = new Button { Content = "★", FontSize = 64, Margin = new System.Windows.Thickness(8), Background = Brushes.Transparent, BorderThickness = new System.Windows.Thickness(0) };
                star.Click += (sender, e) => SetRating(value);
                Children.Add(star);
            }
            SetRating(0);
        }

        private void SetRating(int value)
        {
            RatingValue = value;
            for (int i = 0; i < Children.Count; i++)
            {
                ((Button)Children[i]).Foreground = i < value ? Brushes.Gold : Brushes.LightGray;
            }
        }
    }
}
