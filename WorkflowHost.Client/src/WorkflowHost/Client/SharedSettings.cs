/*
 * Reads machine-wide shared settings from text files in a common application data folder and
 * inspects Windows services and processes to report on the local integration host. Storage follows
 * one file per setting name: GetSetting caches non-null values, GetSettingFromFile always reads
 * disk, and SetSetting updates the cache and then the file, all under a lock on settingPath.
 * HostUrl turns a wildcard listen address into one that uses this machine's name. The service
 * checks take the first service whose name starts with a fixed prefix, and flag files can force
 * the installed and running checks to report true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace WorkflowHost.Client
{
    public static class SharedSettings
    {
        /// <summary>
        /// Also the lock object for every setting read and write in this class; the trailing
        /// separator does not affect Path.Combine.
        /// </summary>
        private static string settingPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Landario\\SharedSettings\\");
        private static Dictionary<string, string> runtimeValues = new Dictionary<string, string>();

        /// <summary>
        /// Cached read via GetSetting, so a changed file is not picked up once a value is cached;
        /// null when no file exists.
        /// </summary>
        public static string HostUrl
        {
            get
            {
                return ReplaceDomainInUrl(GetSetting("HostUrl"), Environment.MachineName);
            }
        }

        private static string ReplaceDomainInUrl(string url, string newDomain)
        {
            if (url == null)
            {
                return null;
            }

            // Instead of "*:8000" or "+:8000" we must use the current computer's name to connect.
            if (url.Contains("://+") || url.Contains("://*"))
            {
                int startIndex = url.IndexOf("://", StringComparison.Ordinal);
                if (startIndex < 0)
                {
                    return url;
                }
                var remainder = url.Substring(startIndex + 3);
                var colonIndex = remainder.IndexOf(":", StringComparison.Ordinal) == -1 ? remainder.Length : remainder.IndexOf(":", StringComparison.Ordinal);
                var slashIndex = remainder.IndexOf("/", StringComparison.Ordinal) == -1 ? remainder.Length : remainder.IndexOf("/", StringComparison.Ordinal);
                var hostEnd = Math.Min(Math.Min(remainder.Length, colonIndex), slashIndex);
                return url.Substring(0, startIndex + 3) + newDomain + remainder.Substring(hostEnd);
            }

            return url;
        }

        /// <summary>
        /// Read from disk on each access; null when the file is absent.
        /// </summary>
        public static string LastUrlBinderError
        {
            get
            {
                return GetSettingFromFile("LastUrlBinderError");
            }
        }

        /// <summary>
        /// The flag file is checked first; otherwise any service whose name starts with the prefix
        /// (ordinal, case-sensitive) counts as installed, regardless of its status.
        /// </summary>
        public static bool IsIntegrationHostInstalledLocally()
        {
            if (ForceIsIntegrationHostInstalledLocally)
            {
                // This is so we can test on dev machine without a service installed by default
                return true;
            }

            if (ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.StartsWith("DravaZoIntegrationHost", StringComparison.Ordinal)) == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Re-read on every call; only content that lowercases to exactly "true", with no
        /// surrounding whitespace, enables it.
        /// </summary>
        private static bool ForceIsIntegrationHostInstalledLocally
        {
            get
            {
                string value = GetSettingFromFile("ForceIsIntegrationHostInstalledLocally");

                if (value != null && value.ToLower() == "true")
                {
                    return true;
                }

                return false;
            }
        }

        public static bool IsIntegrationHostServiceRunning()
        {
            // The override is checked before the services are listed; no matching service counts as
            // not running.
            if (ForceIsIntegrationHostServiceRunning || ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.StartsWith("DravaZoIntegrationHost", StringComparison.Ordinal))?.Status == ServiceControllerStatus.Running)
            {
                return true;
            }

            // For better status, check for running host processes
            if (System.Diagnostics.Process.GetProcessesByName("DravaZoIntegrationHost").Length != 0)
            {
                // A host process under that name counts as running even when the service is
                // stopped or not installed at all.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same exact "true" rule as the installed flag, read from its own file on each call.
        /// </summary>
        private static bool ForceIsIntegrationHostServiceRunning
        {
            get
            {
                string value = GetSettingFromFile("ForceIsIntegrationHostServiceRunning");

                if (value != null && value.ToLower() == "true")
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Unlike the two checks above, no flag file is consulted, and a missing service raises a
        /// plain Exception rather than returning a status.
        /// </summary>
        public static ServiceControllerStatus IntegrationHostServiceStatus()
        {
            var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.StartsWith("DravaZoIntegrationHost", StringComparison.Ordinal));
            if (service == null)
            {
                throw new Exception("DravaZoIntegrationHost is not installed on this computer");
            }

            return service.Status;
        }

        /// <summary>
        /// Getter goes through the cache, so it returns null while no file exists and stays fixed
        /// once a value is cached.
        /// </summary>
        public static string IntegrationWorkflowDesignerPath
        {
            get
            {
                return GetSetting("IntegrationWorkflowDesignerPath");
            }
            set
            {
                SetSetting("IntegrationWorkflowDesignerPath", value);
            }
        }

        /// <summary>
        /// Non-null values are served from runtimeValues; a missing file stores null, which is not
        /// a cache hit, so the disk is checked again next time.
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
        /// Bypasses the cache entirely so flag files and error text are seen as soon as they change
        /// on disk.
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

        private static string GetFilePath(string name)
        {
            return Path.Combine(settingPath, name + ".txt");
        }

        /// <summary>
        /// The cache is updated before the file write, so a failed write still leaves the new value
        /// visible through GetSetting in this process.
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

        private static void EnsureDirectoryExists()
        {
            if (!Directory.Exists(settingPath))
            {
                Directory.CreateDirectory(settingPath);
            }
        }
    }
}
