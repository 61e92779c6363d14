/*
 * Keeps client settings as one text file per setting name in a folder under the machine-wide
 * common application data directory, and every read and write goes through GetSetting,
 * GetSettingFromFile or SetSetting under a single lock. GetSetting serves non-null values from the
 * in-memory runtimeValues cache, so properties built on it see later file edits only if they had
 * no value yet, while properties built on GetSettingFromFile re-read the file on every access.
 * Some getters persist a default on first read. Per-URL client certificates are parsed once into
 * an in-memory list and the whole list is written back on each change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WorkflowHost.Client
{
    public static class IntegrationHostClientSettings
    {
        /// <summary>
        /// Re-read from disk each time; only content that lowercases to exactly "true" counts, and
        /// since nothing is trimmed, "true" followed by a newline reads as false.
        /// </summary>
        public static bool UseDefaultCredentials
        {
            get
            {
                string value = GetSettingFromFile("UseDefaultCredentials");

                if (value != null && value.ToLower() == "true")
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// With no cached value and no file, the designer default (an empty string) is written to
        /// the file, so from then on it is served from the cache.
        /// </summary>
        public static string CertificatePinningHost
        {
            get
            {
                string value = GetSetting("CertificatePinningHost");

                if (value == null)
                {
                    value = IntegrationHost.Client.Communication.Properties.Settings.Default.CertificatePinningHost;
                    SetSetting("CertificatePinningHost", value);
                }

                return value;
            }
            set
            {
                SetSetting("CertificatePinningHost", value);
            }
        }

        public static string CertificatePinningPublicKey
        {
            get
            {
                string value = GetSetting("CertificatePinningPublicKey");

                if (value == null)
                {
                    value = IntegrationHost.Client.Communication.Properties.Settings.Default.CertificatePinningPublicKey;
                    SetSetting("CertificatePinningPublicKey", value);
                }

                return value;
            }
            set
            {
                SetSetting("CertificatePinningPublicKey", value);
            }
        }

        /// <summary>
        /// No default: null whenever the file does not exist.
        /// </summary>
        public static string ClientCertificate
        {
            get
            {
                return GetSetting("ClientCertificate");
            }
            set
            {
                SetSetting("ClientCertificate", value);
            }
        }

        /// <summary>
        /// Falls back to "CurrentUser" and persists it on first read, so the file exists after any
        /// read.
        /// </summary>
        public static string ClientCertificateStoreLocation
        {
            get
            {
                string value = GetSetting("ClientCertificateStoreLocation");

                if (value == null)
                {
                    value = "CurrentUser";
                    SetSetting("ClientCertificateStoreLocation", value);
                }

                return value;
            }
            set
            {
                SetSetting("ClientCertificateStoreLocation", value);
            }
        }

        /// <summary>
        /// Newline-separated list re-read from disk each time and returned as a new list the caller
        /// may change. For example, "a\r\nb\r\n" on Windows trims to "a\r\nb" and gives ["a", "b"];
        /// a blank line in the middle stays as an empty entry.
        /// </summary>
        public static List<string> ServerHistory
        {
            get
            {
                string value = GetSettingFromFile("ServerHistory");

                var urls = new List<string>();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    urls = new List<string>(value.Trim().Split(new string[] { Environment.NewLine }, StringSplitOptions.None));
                }

                return urls;
            }
            set
            {
                // Trimming here drops empty entries only at the ends of the list.
                SetSetting("ServerHistory", string.Join(Environment.NewLine, value).Trim());
            }
        }

        /// <summary>
        /// Blank URLs are ignored and a case-insensitive match with an existing entry leaves the
        /// history unchanged; otherwise the URL goes to the end and the whole file is rewritten.
        /// </summary>
        public static void ServerHistoryAdd(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            var history = ServerHistory;
            foreach (var u in history)
            {
                if (u.Equals(url, StringComparison.InvariantCultureIgnoreCase))
                {
                    return;
                }
            }

            history.Add(url);
            ServerHistory = history;
        }

        /// <summary>
        /// Kept only in memory for the process lifetime and never written to a file.
        /// </summary>
        public static DateTime NotificationsPausedUntil { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Stays null until PopulateUrlCertificates first runs; after that this list, not the file,
        /// is what lookups and updates use for the rest of the process.
        /// </summary>
        private static List<(string, string)> UrlCertificates = null;
        private static void PopulateUrlCertificates()
        {
            if (UrlCertificates == null)
            {
                string value = GetSettingFromFile("ServerClientCertificateHistory");

                UrlCertificates = new List<(string, string)>();
                if (value != null)
                {
                    var values = value.Trim().Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                    if (values != null)
                    {
                        foreach (var val in values)
                        {
                            if (val != null)
                            {
                                var kv = val.Trim().Split(new string[] { " " }, StringSplitOptions.None);
                                if (kv != null && kv.Length == 2 && !string.IsNullOrEmpty(kv[0]) && !string.IsNullOrEmpty(kv[1]))
                                {
                                    UrlCertificates.Add((kv[0], kv[1]));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the certificate of the first entry whose URL matches case-insensitively, or null
        /// when none does.
        /// </summary>
        public static string ServerClientCertificateHistoryGet(string url)
        {
            PopulateUrlCertificates();

            foreach (var uc in UrlCertificates)
            {
                if (uc.Item1.Equals(url, StringComparison.InvariantCultureIgnoreCase))
                {
                    return uc.Item2;
                }
            }

            return null;
        }

        // By passing empty or null client cert we remove the specified URL
        public static void ServerClientCertificateHistoryAdd(string url, string currentClientCertificate)
        {
            // Blank URLs are ignored before the list is loaded, so nothing is read or written for
            // them.
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            PopulateUrlCertificates();

            // An entry with the same certificate (compared case-insensitively) returns without
            // writing; a different non-blank certificate replaces the entry in place, keeping its
            // position; a blank one removes the entry; with no matching entry a non-blank
            // certificate is appended.
            bool found = false;
            for (int i = 0; i < UrlCertificates.Count; ++i)
            {
                var uc = UrlCertificates[i];
                if (uc.Item1.Equals(url, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (uc.Item2.Equals(currentClientCertificate, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Nothing changed so just exit
                        return;
                    }

                    found = true;
                    if (string.IsNullOrWhiteSpace(currentClientCertificate))
                    {
                        UrlCertificates.RemoveAt(i);
                    }
                    else
                    {
                        UrlCertificates[i] = (url, currentClientCertificate);
                    }
                    break;
                }
            }

            if (!found && !string.IsNullOrWhiteSpace(currentClientCertificate))
            {
                UrlCertificates.Add((url, currentClientCertificate));
            }

            // The whole list is written back as one "url cert" line per entry, and the final Trim
            // drops the trailing newline, so an empty list writes an empty string.
            StringBuilder sb = new StringBuilder();
            foreach (var ucr in UrlCertificates)
            {
                sb.Append(ucr.Item1.Trim());
                sb.Append(" ");
                sb.Append(ucr.Item2.Trim());
                sb.Append(Environment.NewLine);
            }

            SetSetting("ServerClientCertificateHistory", sb.ToString().Trim());
        }

        /// <summary>
        /// Delegates to ServerClientCertificateHistoryAdd with an empty certificate, which deletes
        /// the matching entry.
        /// </summary>
        public static void ServerClientCertificateHistoryRemove(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }
            ServerClientCertificateHistoryAdd(url, "");
        }

        /// <summary>
        /// Machine-wide folder shared by all users; this string object is also the lock every read
        /// and write in this class takes.
        /// </summary>
        private static string settingPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Landario\\DravaZoIntegration.Client\\Settings");
        /// <summary>
        /// Cache used by GetSetting and SetSetting; GetSettingFromFile neither reads nor updates
        /// it.
        /// </summary>
        private static Dictionary<string, string> runtimeValues = new Dictionary<string, string>();

        /// <summary>
        /// A cached non-null value is returned without touching disk. Otherwise the file is read
        /// (null if absent) and the result stored, but a stored null is not treated as a hit, so
        /// the next call checks the disk again. The folder is created even for a pure read.
        /// </summary>
        private static string GetSetting(string name)
        {
            lock (settingPath)
            {
                if (runtimeValues.ContainsKey(name) && runtimeValues[name] != null)
                {
                    return runtimeValues[name];
                }

                EnsureDirectoryExists();

                string filePath = GetFilePath(name);
               
                string value = null;
                if (File.Exists(filePath))
                {
                    value = File.ReadAllText(filePath);
                }

                runtimeValues[name] = value;

                return value;
            }
        }

        /// <summary>
        /// Always goes to disk and bypasses the cache, so edits made to the file by other processes
        /// are seen on the next call.
        /// </summary>
        private static string GetSettingFromFile(string name)
        {
            lock (settingPath)
            {
                EnsureDirectoryExists();

                string filePath = GetFilePath(name);

                string value = null;
                if (File.Exists(filePath))
                {
                    value = File.ReadAllText(filePath);
                }

                return value;
            }
        }

        /// <summary>
        /// For example, "ServerHistory" maps to ServerHistory.txt directly inside settingPath.
        /// </summary>
        private static string GetFilePath(string name)
        {
            return Path.Combine(settingPath, name + ".txt");
        }

        /// <summary>
        /// The cache is updated before the write, so if the write throws, this process still sees
        /// the new value through GetSetting.
        /// </summary>
        private static void SetSetting(string name, string value)
        {
            lock (settingPath)
            {
                runtimeValues[name] = value;

                EnsureDirectoryExists();

                File.WriteAllText(GetFilePath(name), value);
            }
        }

        /// <summary>
        /// Directory.CreateDirectory also creates any missing parent folders; callers invoke this
        /// inside the lock.
        /// </summary>
        private static void EnsureDirectoryExists()
        {
            if (!Directory.Exists(settingPath))
            {
                Directory.CreateDirectory(settingPath);
            }
        }
    }
}
