/*
 * Keeps four user-scoped settings from one run to the next through ApplicationSettingsBase: a COM
 * port, an IP address, whether to retry and how many retries. Each property reads and writes the
 * base indexer. On a first read, the indexer turns the string default, such as "10", into the
 * property's type. All access goes through the one synchronized Default instance.
 */
namespace BrickPeek.Properties
{
    using System.Configuration;

    /// <summary>
    /// The user's settings, kept from one run to the next
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("COM9")]
        public string DefaultComPort
        {
            // The key must equal the property's name, or the indexer throws
            // SettingsPropertyNotFoundException.
            get { return (string)this["DefaultComPort"]; }
            set { this["DefaultComPort"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string DefaultIpAddress
        {
            get { return (string)this["DefaultIpAddress"]; }
            set { this["DefaultIpAddress"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool AllowRetries
        {
            get { return (bool)this["AllowRetries"]; }
            set { this["AllowRetries"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("10")]
        public int MaxRetries
        {
            get { return (int)this["MaxRetries"]; }
            set { this["MaxRetries"] = value; }
        }
    }
}
