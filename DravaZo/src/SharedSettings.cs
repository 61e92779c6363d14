/*
 * Stores application settings as one text file per setting name in a shared folder under the
 * program-data path, and exposes each one as a typed static property. Getters read either through
 * GetSetting, which caches the first read of each name in runtimeValues for the rest of the
 * process (a missing file is cached as null), or through GetSettingFromFile, which rereads the
 * file on every access so values written by another process show up. Every setter goes through
 * SetSetting, which updates the cache and then the file. Typed getters parse the stored text and
 * fall back to a default when the file is missing. The same store also keeps a table of pinned
 * certificate thumbprints per URL, which is loaded lazily and rewritten on each change.
 */
using System;
using System.Linq;
using DravaZo.Functions;
using DravaZo.Functions.WCF;
using System.IO;
using DravaZo.Functions.Settings.Senders;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Text;

namespace DravaZo
{
    public static class SharedSettings
    {
        /// <summary>
        /// Reads go through the cache, so a value another process writes later is not seen here
        /// until the process restarts.
        /// </summary>
        public static string HostUrl
        {
            get { return GetSetting("HostUrl"); }
            set { SetSetting("HostUrl", value); }
        }

        public static string AzureVaultUrl
        {
            get { return GetSetting("AzureVaultUrl"); }
            set { SetSetting("AzureVaultUrl", value); }
        }

        public static string DefaultSSLCertificateThumbprint
        {
            get { return GetSetting("DefaultSSLCertificateThumbprint"); }
            set { SetSetting("DefaultSSLCertificateThumbprint", value); }
        }

        /// <summary>
        /// Reads bypass the cache, so this returns the last error recorded by any process that
        /// shares the folder.
        /// </summary>
        public static string LastUrlBinderError { get { return GetSettingFromFile("LastUrlBinderError"); } set { SetSetting("LastUrlBinderError", value); } }

        static string settingPath = Path.Combine(EnvironmentFunctions.Instance.ProgramDataPath, @"Landario" + Path.DirectorySeparatorChar + @"SharedSettings" + Path.DirectorySeparatorChar); // Settings stored on file system because web and desktop don't share same settings

        /// <summary>
        /// Caches GetSetting results by setting name. A null entry records a missing file and is
        /// returned as-is on later reads.
        /// </summary>
        static Dictionary<string, string> runtimeValues = new Dictionary<string, string>();

        /// <summary>
        /// Defaults to true only when the file is missing. bool.TryParse sets ret to false when
        /// parsing fails, so text such as "yes" reads as false.
        /// </summary>
        public static bool ArchiveWorkflows { get { bool ret = true; var value = GetSettingFromFile("ArchiveWorkflows"); if (value != null) bool.TryParse(value, out ret); return ret; } set { SetSetting("ArchiveWorkflows", value.ToString()); } }
        public static bool UserSettingsHaveBeenPreparedForUpgradedForCore { get { bool ret = false; var value = GetSettingFromFile("UserSettingsHaveBeenPreparedForUpgradedForCore"); if (value != null) bool.TryParse(value, out ret); return ret; } set { SetSetting("UserSettingsHaveBeenPreparedForUpgradedForCore", value.ToString()); } }
        public static bool UserSettingsHaveBeenUpgradedForCore { get { bool ret = false; var value = GetSettingFromFile("UserSettingsHaveBeenUpgradedForCore"); if (value != null) bool.TryParse(value, out ret); return ret; } set { SetSetting("UserSettingsHaveBeenUpgradedForCore", value.ToString()); } }

        /// <summary>
        /// The file name comes from the key string written here, not from the property name, so
        /// changing it would stop existing values being read. The value round-trips through
        /// DateTime.ToString and DateTime.TryParse in the current culture, and unparseable text
        /// gives DateTime.MinValue.
        /// </summary>
        public static DateTime GlobalVariablesLastUpdated { get { DateTime ret = DateTime.MinValue; var value = GetSettingFromFile("GlobalVaraiblesLastUpdated"); if (value != null) DateTime.TryParse(value, out ret); return ret; } set { SetSetting("GlobalVaraiblesLastUpdated", value.ToString()); } }

        public static string Encoding { get { return GetSetting("Encoding"); } set { SetSetting("Encoding", value); } }

        public static string LastProcessAsUserError { get { return GetSettingFromFile("LastProcessAsUserError"); } set { SetSetting("LastProcessAsUserError", value); } } // reading from a file to ensure it is always accessible by desktop and desktop

        public static string ProcessAsUserResult77 { get { return GetSettingFromFile("ProcessAsUserResult77"); } set { SetSetting("ProcessAsUserResult77", value); } } // reading from a file to ensure it is always accessible by desktop and desktop
        public static string ProcessAsUserResult78 { get { return GetSettingFromFile("ProcessAsUserResult78"); } set { SetSetting("ProcessAsUserResult78", value); } } // reading from a file to ensure it is always accessible by desktop and desktop
        public static string ProcessAsUserResult82 { get { return GetSettingFromFile("ProcessAsUserResult82"); } set { SetSetting("ProcessAsUserResult82", value); } } // reading from a file to ensure it is always accessible by desktop and desktop
        public static string ProcessAsUserResult85 { get { return GetSettingFromFile("ProcessAsUserResult85"); } set { SetSetting("ProcessAsUserResult85", value); } } // reading from a file to ensure it is always accessible by desktop and desktop

        public static string CodeEditorPath { get { return GetSetting("CodeEditorPath"); } set { SetSetting("CodeEditorPath", value); } }
        public static string IntegrationWorkflowDesignerPath { get { return GetSetting("IntegrationWorkflowDesignerPath"); } set { SetSetting("IntegrationWorkflowDesignerPath", value); } }

        /// <summary>How to use a proxy to call license server.</summary>
        public static DravaZo.Functions.Settings.Senders.ProxySettings LicenseUseProxy
        {
            get
            {
                // Matching is case-insensitive because of ToLower. The setter writes the enum
                // name, for example ManualProxy, which reads back as "manualproxy". The strings
                // "true" and "false" are accepted too, and any unrecognised text falls back to
                // UseDefaultProxy.
                string setting = SharedSettings.GetSetting("LicenseUseProxy");
                if (string.IsNullOrEmpty(setting)) { return DravaZo.Functions.Settings.Senders.ProxySettings.UseDefaultProxy; }
                setting = setting.ToLower();
                if (setting == "usedefaultproxy" || setting == "true") { return DravaZo.Functions.Settings.Senders.ProxySettings.UseDefaultProxy; }
                if (setting == "none" || setting == "false") { return DravaZo.Functions.Settings.Senders.ProxySettings.None; }
                if (setting == "manualproxy") { return DravaZo.Functions.Settings.Senders.ProxySettings.ManualProxy; }
                return DravaZo.Functions.Settings.Senders.ProxySettings.UseDefaultProxy;
            }
            set { SetSetting("LicenseUseProxy", Enum.GetName(typeof(DravaZo.Functions.Settings.Senders.ProxySettings), value)); }
        }
        public static string LicenseProxyAddress { get { return GetSetting("LicenseProxyAddress"); } set { SetSetting("LicenseProxyAddress", value); } }
        public static string LicenseProxyUserName { get { return GetSetting("LicenseProxyUserName"); } set { SetSetting("LicenseProxyUserName", value); } }
        public static string LicenseProxyPassword { get { return GetSetting("LicenseProxyPassword"); } set { SetSetting("LicenseProxyPassword", value); } }
        /// <summary>
        /// Defaults to true when the file is missing, but unparseable text reads as false.
        /// </summary>
        public static bool LicenseUseDefaultCredentials { get { bool ret = true; var value = GetSetting("LicenseUseDefaultCredentials"); if (value != null) bool.TryParse(value, out ret); return ret; } set { SetSetting("LicenseUseDefaultCredentials", value.ToString()); } }

        public static bool ProcessJsonAsXML { get { bool ret = false; var value = GetSetting("ProcessJsonAsXML"); if (value != null) bool.TryParse(value, out ret); return ret; } set { SetSetting("ProcessJsonAsXML", value.ToString()); } }

        public static bool UseRegexCSVParsing { get { bool ret = false; var value = GetSetting("UseRegexCSVParsing"); if (value != null) bool.TryParse(value, out ret); return ret; } set { SetSetting("UseRegexCSVParsing", value.ToString()); } }

        public static bool SaveWorkflowInstanceCountersRegularly { get { bool ret = false; var value = GetSetting("SaveWorkflowInstanceCountersRegularly"); if (value != null) bool.TryParse(value, out ret); return ret; } set { SetSetting("SaveWorkflowInstanceCountersRegularly", value.ToString()); } }

        public static bool AllowHL7FilesWithMoreThan1000Lines
        {
            get
            {
                bool ret = false; var value = GetSettingFromFile("AllowHL7FilesWithMoreThan1000Lines");
                if (value != null) bool.TryParse(value, out ret);
                return ret;
            }
            set { SetSetting("AllowHL7FilesWithMoreThan1000Lines", value.ToString()); }
        }

        public static bool UseLicenseFile
        {
            get
            {
                bool ret = false;
                var value = GetSettingFromFile("UseLicenseFile"); if (value != null) bool.TryParse(value, out ret);
                return ret;
            }
            set { SetSetting("UseLicenseFile", value.ToString()); }
        }

        public static bool HideDataTablePopup { get { bool ret = false; var value = GetSetting("HideDataTablePopup"); if (value != null) bool.TryParse(value, out ret); return ret; } set { SetSetting("HideDataTablePopup", value.ToString()); } }
        public static bool HideEditorInlinePopup { get { bool ret = false; var value = GetSetting("HideEditorInlinePopup"); if (value != null) bool.TryParse(value, out ret); return ret; } set { SetSetting("HideEditorInlinePopup", value.ToString()); } }
        public static bool ShowStatistics { get { bool ret = false; var value = GetSetting("ShowStatistics"); if (value != null) bool.TryParse(value, out ret); return ret; } set { SetSetting("ShowStatistics", value.ToString()); } }
        public static bool EditorLoadsAllMessageIntoMemory { get { bool ret = false; var value = GetSetting("EditorLoadsAllMessageIntoMemory"); if (value != null) bool.TryParse(value, out ret); return ret; } set { SetSetting("EditorLoadsAllMessageIntoMemory", value.ToString()); } }
        public static bool EditorCopyFileToTempWhenOpened { get { bool ret = true; var value = GetSetting("EditorCopyFileToTempWhenOpened"); if (value != null) bool.TryParse(value, out ret); return ret; } set { SetSetting("EditorCopyFileToTempWhenOpened", value.ToString()); } }

        /// <summary>
        /// The property name and the file name differ: the value lives in DevLicenseHalting.txt.
        /// </summary>
        public static bool OverrideDevLicenseHalting { get { bool ret = false; var value = GetSetting("DevLicenseHalting"); if (value != null) bool.TryParse(value, out ret); return ret; } set { SetSetting("DevLicenseHalting", value.ToString()); } }

        /// <summary>
        /// Missing or non-numeric text gives 0, because int.TryParse sets ret to 0 when parsing
        /// fails.
        /// </summary>
        public static int AlignmentGap { get { int ret = 0; var value = GetSetting("AlignmentGap"); if (value != null) int.TryParse(value, out ret); return ret; } set { SetSetting("AlignmentGap", value.ToString()); } }

        public static int AlignmentGap2
        {
            get { int ret = 0; var value = GetSetting("AlignmentGap2"); if (value != null) int.TryParse(value, out ret); return ret; }
            set { SetSetting("AlignmentGap2", value.ToString()); }
        }

        public static bool HideNotificationsForLogDatabaseTimeout { get { bool ret = false; var value = GetSetting("HideNotificationsForLogDatabaseTimeout"); if (value != null) bool.TryParse(value, out ret); return ret; } set { SetSetting("HideNotificationsForLogDatabaseTimeout", value.ToString()); } }

        /// <summary>
        /// Maps each URL to the thumbprint last seen for it. It stays null until
        /// PopulateCertificatesPinnedToExternalUrl first loads it from disk.
        /// </summary>
        static Dictionary<string, string> CertificatesPinnedToExternalUrl = null;
        public static void CheckCertificatesPinnedToExternalUrl(string url, X509Certificate2 certificate)
        {
            // Without both a URL and a certificate there is nothing to compare, so the call
            // returns without doing anything.
            if (url is null || certificate is null) { return; }
            // Locks on the validator's message collection, so loading, comparing, saving and
            // adding a message happen as one step.
            lock (CertificateValidator.UrlCertificateMessages)
            {
                PopulateCertificatesPinnedToExternalUrl();
                if (CertificatesPinnedToExternalUrl.ContainsKey(url))
                {
                    // Thumbprints compare case-insensitively, so AB12 and ab12 count as the same
                    // certificate and cause no update.
                    if (!CertificatesPinnedToExternalUrl[url].Equals(certificate?.Thumbprint, StringComparison.OrdinalIgnoreCase))
                    {
                        // A changed certificate replaces the pin, is recorded in
                        // UrlCertificateMessages with its new thumbprint, and the whole table is
                        // saved.
                        CertificatesPinnedToExternalUrl[url] = certificate?.Thumbprint;
                        CertificateValidator.UrlCertificateMessages.Add(url, certificate.Thumbprint);
                        CertificatesPinnedToExternalUrlSave();
                    }
                }
                else
                {
                    // A URL seen for the first time is pinned to its current certificate, and no
                    // message is added.
                    CertificatesPinnedToExternalUrl.Add(url, certificate.Thumbprint);
                    CertificatesPinnedToExternalUrlSave();
                }
            }
        }

        static void CertificatesPinnedToExternalUrlSave()
        {
            // Writes one "url thumbprint" line per entry. A URL containing a space would split
            // into more than two parts and be skipped on the next load.
            var sb = new StringBuilder();
            foreach (string key in CertificatesPinnedToExternalUrl.Keys)
            {
                sb.Append(key.Trim());
                sb.Append(" ");
                sb.Append(CertificatesPinnedToExternalUrl[key].Trim());
                sb.Append(Environment.NewLine);
            }
            // Going through SetSetting also refreshes the cache entry, although loading reads the
            // file directly.
            SetSetting("CertificatesPinnedToExternalUrl", sb.ToString().Trim());
        }

        static void PopulateCertificatesPinnedToExternalUrl()
        {
            // The table loads only once per process, and later calls reuse the in-memory copy.
            if (CertificatesPinnedToExternalUrl is null)
            {
                var certificates = GetSettingFromFile("CertificatesPinnedToExternalUrl");
                CertificatesPinnedToExternalUrl = new Dictionary<string, string>();
                if (certificates is object)
                {
                    // Splits on Environment.NewLine, which matches how the save step joins the
                    // lines.
                    var lines = certificates.Trim().Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                    if (lines is object)
                    {
                        foreach (string line in lines)
                        {
                            if (line is object)
                            {
                                var parts = line.Trim().Split(new string[] { " " }, StringSplitOptions.None);
                                if (parts is object && parts.Length == 2 && !string.IsNullOrEmpty(parts[0]) && !string.IsNullOrEmpty(parts[1]))
                                {
                                    CertificatesPinnedToExternalUrl.Add(parts[0], parts[1]);
                                }
                            }
                        }
                    }
                }
            }
        }

        public static string DirectoryScannerOrder
        {
            get { return GetSetting("DirectoryScannerOrder"); }
            set { SetSetting("DirectoryScannerOrder", value); }
        }

        public static bool IsRunningInWindows()
        {
            // Returns true unconditionally; no platform check is made.
            return true;
        }

        #region Settings

        /// <summary>
        /// Serves the value from runtimeValues when the name was read or set before. Otherwise it
        /// reads the file once and caches the result, null included, for the lifetime of the
        /// process.
        /// </summary>
        static string GetSetting(string name)
        {
            // settingPath is a single static string, so every settings read and write shares this
            // one lock.
            lock (settingPath)
            {
                if (runtimeValues.ContainsKey(name)) { return runtimeValues[name]; }
                EnsureDirectoryExists();
                string filePath = GetFilePath(name);
                string ret = null;
                if (File.Exists(filePath))
                {
                    ret = File.ReadAllText(filePath);
                }
                runtimeValues[name] = ret;
                return ret;
            }
        }

        /// <summary>
        /// Reads the same way as GetSetting but neither checks nor fills the cache, so each call
        /// goes to the disk.
        /// </summary>
        static string GetSettingFromFile(string name)
        {
            lock (settingPath)
            {
                EnsureDirectoryExists();
                string filePath = GetFilePath(name);
                string ret = null;
                if (File.Exists(filePath))
                {
                    ret = File.ReadAllText(filePath);
                }
                return ret;
            }
        }

        static string GetFilePath(string name)
        {
            // For example, the name HostUrl maps to HostUrl.txt inside the shared folder;
            // settingPath already ends with a separator.
            return Path.Combine(settingPath, name + ".txt");
        }

        static void SetSetting(string name, string value)
        {
            lock (settingPath)
            {
                // The cache is updated before the file write, so if WriteAllText throws,
                // GetSetting in this process still returns the new value.
                runtimeValues[name] = value;
                EnsureDirectoryExists();
                File.WriteAllText(GetFilePath(name), value);
            }
        }
        static void EnsureDirectoryExists()
        {
            // Runs on every read and write, so the folder is recreated if it is deleted while the
            // program runs.
            if (!Directory.Exists(settingPath)) { Directory.CreateDirectory(settingPath); }
        }

        #endregion
    }
}
