using System.Configuration;

namespace MELRELIX.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// The culture name chosen last ("zh-CN" or "en-US"); empty until a language is saved.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Language
        {
            get { return (string)this[nameof(Language)]; }
            set { this[nameof(Language)] = value; }
        }
    }
}
