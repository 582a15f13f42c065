using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Threading;
using System.Windows;

namespace WpfDemo
{
  public class App : Application
  {
    private static readonly Mutex mutex = new Mutex(true, "{7BB68745-B95B-4B08-B637-AB13C8F4CBDC}");

    protected override void OnStartup(StartupEventArgs e)
    {
      base.OnStartup(e);
      if (!App.mutex.WaitOne(TimeSpan.Zero, true))
      {
        this.Shutdown(-1);
      }
      else
      {
        MainWindow mainWindow = new MainWindow();
        mainWindow.ShowDialog();
        App.mutex.ReleaseMutex();
        Application.Current.Shutdown();
      }
    }

    [STAThread]
    [DebuggerNonUserCode]
    [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
    public static void Main()
    {
      App app = new App();
      app.Run();
    }
  }
}
