using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace DravaZo.Http
{
    /// <summary>
    /// Reserves HTTP addresses so that a listener may open them without running as administrator.
    /// On Windows this is netsh's urlacl (and sslcert for https with a certificate); elsewhere the
    /// HttpListener needs no reservation.
    /// </summary>
    public static class HttpHelpers
    {
        /// <summary>
        /// The GUID of this assembly, which netsh records as the application that owns a
        /// certificate binding; null when the assembly declares none.
        /// </summary>
        public static string AssemblyGuid
        {
            get { return typeof(HttpHelpers).Assembly.GetCustomAttribute<GuidAttribute>()?.Value; }
        }

        public static void EnableUrlToBeOpenedWithoutElevation(string url, string assemblyGuid)
        {
            EnableUrlToBeOpenedWithoutElevation(url, assemblyGuid, null);
        }

        /// <summary>
        /// Reserves the url for everyone and, with a certificate thumbprint, binds that certificate
        /// to the url's port for all addresses.
        /// </summary>
        public static void EnableUrlToBeOpenedWithoutElevation(string url, string assemblyGuid, string certThumbprint)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return;
            }
            RunNetsh($"http delete urlacl url={url}");
            RunNetsh($"http add urlacl url={url} user=\"{GetEveryoneUserName()}\"");
            if (!string.IsNullOrEmpty(certThumbprint))
            {
                var port = new Uri(url.Replace("://+", "://localhost")).Port;
                RunNetsh($"http delete sslcert ipport=0.0.0.0:{port}");
                RunNetsh($"http add sslcert ipport=0.0.0.0:{port} certhash={certThumbprint} appid={{{assemblyGuid}}}");
            }
        }

        /// <summary>
        /// The name of the Everyone group in the language of the machine, e.g. "Jeder" in German.
        /// </summary>
        public static string GetEveryoneUserName()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return "Everyone";
            }
            return new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount)).Value;
        }

        /// <summary>
        /// A failure is logged and not thrown: the listener's own error says when the address is
        /// still not open.
        /// </summary>
        private static void RunNetsh(string arguments)
        {
            var startInfo = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe"), arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            };
            using (var process = Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    Log.Instance.Info($"netsh {arguments}: {output.Trim()}");
                }
            }
        }
    }
}
