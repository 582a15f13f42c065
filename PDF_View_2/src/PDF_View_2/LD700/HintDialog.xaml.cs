/*
 * Shows an informational hint window whose OK button stores the user's hide-hint choice in
 * persisted settings and then closes the window.
 */
using System.Windows;

namespace PDF_View_2.LD700
{
    /// <summary>
    /// Interaction logic for HintDialog.xaml
    /// </summary>
    public partial class HintDialog : Window
    {
        public HintDialog()
        {
            InitializeComponent();

            imgInstructionIcon.Source = IconUtilities.GetIcon(MessageBoxImage.Asterisk); 
        }

        private void BtnOK_OnClick(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, so an indeterminate checkbox counts as not hiding.
            Properties.Settings.Default.HideSignHint = checkHideHint.IsChecked == true;
            Properties.Settings.Default.Save();
            Close();
        }
    }
}
