using System.Configuration;

namespace Support_Desktop.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("")]
        public string AdvisorName { get { return (string)this["AdvisorName"]; } set { this["AdvisorName"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string AdvisorExtension { get { return (string)this["AdvisorExtension"]; } set { this["AdvisorExtension"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string AdvisorPhotoPath { get { return (string)this["AdvisorPhotoPath"]; } set { this["AdvisorPhotoPath"] = value; } }

        [UserScopedSetting, DefaultSettingValue("100")]
        public int VideoFPSDelay { get { return (int)this["VideoFPSDelay"]; } set { this["VideoFPSDelay"] = value; } }

        [UserScopedSetting, DefaultSettingValue("localhost")]
        public string RelayServer { get { return (string)this["RelayServer"]; } set { this["RelayServer"] = value; } }

        [UserScopedSetting, DefaultSettingValue("7070")]
        public int RelayPort { get { return (int)this["RelayPort"]; } set { this["RelayPort"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LicenseKey { get { return (string)this["LicenseKey"]; } set { this["LicenseKey"] = value; } }
    }
}
