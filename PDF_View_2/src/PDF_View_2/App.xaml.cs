using System.Windows;

namespace PDF_View_2
{
    /// <summary>
    /// The Sign PDF app: LoadFileWindow finds the pad, and its Sign button opens the sign window.
    /// </summary>
    public partial class App : Application
    {
    }
}
