using System.Configuration;

namespace PDF_View_2.Properties
{
    /// <summary>
    /// User settings of the sign window: HideSignHint stops the hint dialog from showing.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool HideSignHint
        {
            get { return (bool)this["HideSignHint"]; }
            set { this["HideSignHint"] = value; }
        }
    }
}
