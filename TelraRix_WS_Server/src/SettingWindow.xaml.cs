/*
 * Settings dialog for auto start, the listen port and trace logging. Loaded reads the current
 * state from the Run registry key, the application settings and Logger. Closing writes all three
 * back however the window is closed, so OK only closes it. The port box rejects text that is not a
 * number by restoring the last valid number, and it flags a value that differs from the saved
 * port.
 */
using System;
using PDF_View_2;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

// ReSharper disable once CheckNamespace
namespace TelraRix_WS_Server
{
    /// <summary>
    /// SettingWindow.xaml 的互動邏輯
    /// </summary>
    public partial class SettingWindow
    {
        private const string APP_NAME = "SollaNo LD1000 PDF SignPad Driver";

        /// <summary>
        /// Last valid number typed into tbPort; it is stored in the settings when the window
        /// closes.
        /// </summary>
        private int port;

        public SettingWindow()
        {
            InitializeComponent();
        }

        private void ToggleButton_OnChecked(object sender, RoutedEventArgs e)
        {
        }

        private void ToggleButton_OnUnchecked(object sender, RoutedEventArgs e)
        {
        }

        private void TbPort_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Example: typing "80a" fails to parse and restores the previous number, which raises
            // TextChanged again and parses cleanly. An emptied box is refilled the same way.
            // TryParse accepts 0 and negative numbers.
            if (int.TryParse(tbPort.Text, out var i))
            {
                port = i;
                // The warning compares against the stored port, not the value shown at open, so
                // typing the saved number back hides it.
                if (i != Properties.Settings.Default.ListenPort)
                {
                    lbPortChangeWarning.Visibility = Visibility.Visible;
                }
                else
                {
                    lbPortChangeWarning.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                tbPort.Text = port.ToString();
            }
        }

        private void SettingWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            Logger.WriteLog("Setting", LOG_LEVEL.LL_TRACE_LOG, "SettingWindow opened.");

            chkAutoStart.IsChecked = IsAutoStart(APP_NAME);

            port = Properties.Settings.Default.ListenPort;
            tbPort.Text = Properties.Settings.Default.ListenPort.ToString();

            var logLevel = Logger.GetLogLevel();
            // Levels 3 and above tick the box; the default 2 leaves it clear.
            chkLog.IsChecked = logLevel >= LOG_LEVEL.LL_ERROR;
        }

        private void BtnOK_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SettingWindow_OnClosing(object sender, CancelEventArgs e)
        {
            var autoStart = chkAutoStart.IsChecked == true;
            // The Run key is written only when the wanted state differs from the current one.
            if (IsAutoStart(APP_NAME) != autoStart)
            {
                if (autoStart)
                    AddStartup(APP_NAME);
                else
                    RemoveStartup(APP_NAME);

                Logger.WriteLog("Setting", LOG_LEVEL.LL_NORMAL_LOG, "Set auto start to: " + autoStart);
            }

            // The level is always rewritten: ticked stores 6, clear stores 2. So a stored 3, 4 or
            // 5 shows ticked and becomes 6 once the window closes.
            if (chkLog.IsChecked == true)
                Logger.WriteLevel(LOG_LEVEL.LL_TRACE_LOG);
            else
                Logger.WriteLevel(LOG_LEVEL.LL_SUB_FUNC);

            Properties.Settings.Default.ListenPort = port;
            Logger.WriteLog("Setting", LOG_LEVEL.LL_NORMAL_LOG, "Set port to: " + port);

            // Save persists ListenPort for later runs of the application.
            Properties.Settings.Default.Save();

            Logger.WriteLog("Setting", LOG_LEVEL.LL_TRACE_LOG, "SettingWindow closed.");
        }

        private static void AddStartup(string appName)
        {
            try
            {
                var keyPath = Process.GetCurrentProcess().MainModule.FileName;
                Logger.WriteLog("Setting", LOG_LEVEL.LL_TRACE_LOG, "AddStartup() key path = " + keyPath);

                using (var key = TryGetRegistry64().OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    // The path is quoted so one containing spaces is read as a single command. A
                    // missing Run key makes this a no-op.
                    key?.SetValue(appName, "\"" + keyPath + "\"");
                }

                Logger.WriteLog("Setting", LOG_LEVEL.LL_TRACE_LOG, "AddStartup() done.");
            }
            catch (Exception e)
            {
                Logger.WriteLog("Setting", LOG_LEVEL.LL_SUB_FUNC, "AddStartup() error: " + e);
            }
        }

        private static void RemoveStartup(string appName)
        {
            try
            {
                using (var key = TryGetRegistry64().OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    // false means a missing value is not treated as an error.
                    key?.DeleteValue(appName, false);
                }

                Logger.WriteLog("Setting", LOG_LEVEL.LL_TRACE_LOG, "RemoveStartup() done.");
            }
            catch (Exception e)
            {
                Logger.WriteLog("Setting", LOG_LEVEL.LL_SUB_FUNC, "RemoveStartup() error: " + e);
            }
        }

        private static bool IsAutoStart(string appName)
        {
            try
            {
                using (var key = TryGetRegistry64().OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", false))
                {
                    var keyPath = key?.GetValue(appName)?.ToString();
                    Logger.WriteLog("Setting", LOG_LEVEL.LL_TRACE_LOG, "IsAutoStart() startup key path = " + keyPath);

                    // Only a value whose text contains the fixed folder name counts. An entry
                    // pointing elsewhere reads as off, and ticking the box then overwrites it.
                    var hasValue = !string.IsNullOrEmpty(keyPath) && keyPath.Contains("TelraRix_WS_Server");
                    Logger.WriteLog("Setting", LOG_LEVEL.LL_TRACE_LOG, "IsAutoStart() returns: " + hasValue);

                    return hasValue;
                }
            }
            catch (Exception e)
            {
                Logger.WriteLog("Setting", LOG_LEVEL.LL_SUB_FUNC, "IsAutoStart() error: " + e);
            }

            return false;
        }

        private static RegistryKey TryGetRegistry64()
        {
            // On a 64-bit OS the 64-bit view of the current-user hive is opened explicitly;
            // otherwise the default current-user key is used.
            if (Environment.Is64BitOperatingSystem)
                return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);

            return Registry.CurrentUser;
        }
    }
}
