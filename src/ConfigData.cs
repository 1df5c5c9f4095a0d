/*
 * Holds the sender email and secret key, copied from the application's saved settings when an
 * instance is constructed.
 */
using OutlookAddIn2.Properties;

namespace OutlookAddIn2
{
    public class ConfigData
    {
        public string Email
        {
            get;
            set;
        }
        public string Chiave
        {
            get;
            set;
        }

        public ConfigData()
        {
            Email = Settings.Default.Email;
            Chiave = Settings.Default.SecretKey;
        }
    }
}
