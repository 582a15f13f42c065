using System.Windows;

namespace PPHttpWebSignMgr
{
    /// <summary>
    /// Started by the sign driver as PPHttpWebSignMgr.exe url driverWnd dumpLog; MainWindow reads
    /// the arguments.
    /// </summary>
    public partial class App : Application
    {
    }
}
