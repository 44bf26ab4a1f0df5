/*
 * Read-only settings for the updater. The appSettings values are looked up on every access rather
 * than cached, so a missing key gives null. The installed version comes from a registry value, and
 * the cache directory sits under the machine-wide application data folder.
 */
using Microsoft.Win32;
using System;
using System.Configuration;
using System.IO;
using System.Linq;

namespace IxdeLia.Services
{
    public class SettingsService
    {
        public static string URL { get { return ConfigurationManager.AppSettings["URL"]; } }
        public static string AGENT_ID { get { return ConfigurationManager.AppSettings["AGENT_ID"]; } }
        public static string AGENT_NAME { get { return ConfigurationManager.AppSettings["AGENT_NAME"]; } }
        public static string AGENT_UID { get { return ConfigurationManager.AppSettings["AGENT_UID"]; } }
        public static string RESPONSE_QUEUE { get { return ConfigurationManager.AppSettings["RESPONSE_QUEUE"]; } }
        public static string AWS_REGION { get { return ConfigurationManager.AppSettings["AWS_REGION"]; } }
        public static string ROAR_ACCESS_KEY_ID { get { return ConfigurationManager.AppSettings["ROAR_ACCESS_KEY_ID"]; } }
        public static string ROAR_SECRET_ACCESS_KEY { get { return ConfigurationManager.AppSettings["ROAR_SECRET_ACCESS_KEY"]; } }
        public static string WORK_DIR { get { return ConfigurationManager.AppSettings["WORK_DIR"]; } }
        public static string InstalledVersion
        {
            get
            {
                string registryVersion = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Elrelio\RoarAgent", "ProductVersion", string.Empty) as string;
                // A missing key gives null and a missing value gives the empty default. Both
                // report 0.0.0, so any published version counts as newer.
                if (string.IsNullOrEmpty(registryVersion))
                {
                    return "0.0.0";
                }
                //Windows Installer will only recognize three places of a version (ex 1.11.2)
                var trimmedVersion = registryVersion.Split('.').Take(3);
                return string.Join(".", trimmedVersion.ToArray());
            }
        }
        /// <summary>
        /// Cleanup, download and install all read this, so they share one folder.
        /// </summary>
        public static string CacheDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), $@"ElreLio\Cache"); } }
    }
}
