using System.Windows;

namespace PDF_View_2
{
    /// <summary>
    /// Asks for the password of a protected PDF; showWarning tells that the last one was wrong.
    /// </summary>
    public partial class PasswordWindow : Window
    {
        public string Password => pbPassword.Password;

        public PasswordWindow(bool showWarning)
        {
            InitializeComponent();
            tbWarning.Visibility = showWarning ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnOK_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
