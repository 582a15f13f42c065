using System.Configuration;

namespace TelraRix_WS_Server.Properties
{
    /// <summary>
    /// User settings of the server: the port it listens on (taken at the next start).
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("8887")]
        public int ListenPort
        {
            get { return (int)this["ListenPort"]; }
            set { this["ListenPort"] = value; }
        }
    }
}
