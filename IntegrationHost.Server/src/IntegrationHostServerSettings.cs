/*
 * Persists server settings as individual text files, one file named "<name>.txt" per setting, in a
 * folder under the common application data directory. Reads can be served from an in-memory
 * dictionary that every write updates along with the file. All access is serialized by locking on
 * the settingPath string. ClientCertificateRequired always rereads its file, while
 * ClientCertificate goes through the cached read path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Http;

namespace IntegrationHost.Server
{
    public static class IntegrationHostServerSettings
    {
        private static string settingPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Landario\\DravaZoIntegrationServer\\Settings");
        /// <summary>
        /// Caches setting values by name. A null entry counts as missing, so a setting whose file
        /// did not exist is looked up on disk again on the next read.
        /// </summary>
        private static Dictionary<string, string> runtimeValues = new Dictionary<string, string>();

        public static bool ClientCertificateRequired
        {
            get
            {
                // Reads straight from disk and bypasses the cache, so a change to the file takes
                // effect on the next read. Only the text "true" in any casing yields true. A
                // missing file, "1", or "true" with surrounding whitespace all yield false.
                var value = GetSettingFromFile("ClientCertificateRequired");
                if (value != null && value.ToLower() == "true")
                    return true;
                return false;
            }
            set
            {
                // bool.ToString writes "True" or "False", and the case-insensitive comparison in
                // the getter reads that back.
                SetSetting("ClientCertificateRequired", value.ToString());
            }
        }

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

        private static string GetSetting(string name)
        {
            // The lock object is the static settingPath string, which all three access methods
            // share, so cache and file updates do not interleave.
            lock (settingPath)
            {
                if (runtimeValues.ContainsKey(name) && runtimeValues[name] != null)
                    return runtimeValues[name];

                EnsureDirectoryExists();

                var filePath = GetFilePath(name);
                string value = null;
                if (File.Exists(filePath))
                {
                    value = File.ReadAllText(filePath);
                }
                runtimeValues[name] = value;
                return value;
            }
        }

        private static string GetSettingFromFile(string name)
        {
            lock (settingPath)
            {
                EnsureDirectoryExists();

                var filePath = GetFilePath(name);
                string value = null;
                if (File.Exists(filePath))
                {
                    value = File.ReadAllText(filePath);
                }
                return value;
            }
        }

        private static string GetFilePath(string name)
        {
            return Path.Combine(settingPath, name + ".txt");
        }

        private static void SetSetting(string name, string value)
        {
            lock (settingPath)
            {
                // The cache is updated before the file write, so if the write throws, later
                // GetSetting calls still return the new value.
                runtimeValues[name] = value;

                EnsureDirectoryExists();

                var filePath = GetFilePath(name);
                File.WriteAllText(filePath, value);
            }
        }

        private static void EnsureDirectoryExists()
        {
            // Every reader and writer calls this inside the lock, so the folder exists before any
            // file path under it is used.
            if (!Directory.Exists(settingPath))
                Directory.CreateDirectory(settingPath);
        }
    }

}
