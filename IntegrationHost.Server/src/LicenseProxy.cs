/*
 * Wraps calls to a remote license service, using a direct client call first and fallbacks when the
 * endpoint cannot be reached. GetLicenseService builds a new HTTPS client for every call. On
 * EndpointNotFoundException each operation logs a debug message and retries through ProcessAsUser.
 * The add and remove operations first consult HasColor, which compares a SHA-256 value built from
 * the input and the machine's first physical address with entries in a file under the common
 * application data folder. As a result, the integer results can come from the service, the
 * fallback or local constants.
 */
using DravaZo;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.Text;
using System.Web.Http;

namespace IntegrationHost.Server
{
    public static class LicenseProxy
    {
        internal static global::IntegrationHost.Server.LicenseService.WorkflowHostRes CheckWorkflowHostLicense(string lic, string version, string instanceId)
        {
            // Passing null for the usage list selects the service's CheckWorkflowHostLicense call
            // rather than CheckWorkflowHostLicense2.
            return CheckWorkflowHostLicense(lic, version, instanceId, null);
        }

        internal static global::IntegrationHost.Server.LicenseService.WorkflowHostRes CheckWorkflowHostLicense(string lic, string version, string instanceId, List<LicenseService.WFU> workflowUsage)
        {
            LicenseService.WorkflowHostRes ret = null;
            try
            {
                LicenseService.LicenseServiceClient proxy = GetLicenseService();
                if (workflowUsage != null)
                    ret = proxy.CheckWorkflowHostLicense2(lic, version, instanceId, workflowUsage.ToArray());
                else
                    ret = proxy.CheckWorkflowHostLicense(lic, version, instanceId);
            }
            catch (EndpointNotFoundException ex)
            {
                Log.Instance.Debug("Could not access license server CheckWorkflowHostLicense, probably because the user account the service is running under doesn't have access to the proxy. " + ex.Message);
                try
                {
                    // Only EndpointNotFoundException leads here; other service faults propagate
                    // directly. A successful fallback returns its result at once.
                    return IntegrationHost.Server.ProcessAsUser.CheckWorkflowHostLicense(lic, version, instanceId);
                }
                catch (Exception ex2)
                {
                    Log.Instance.Debug("Could not access license server CheckWorkflowHostLicense with the proxy. " + ex2.ToString());
                }
                // When the fallback also fails, its error is logged at debug level and the
                // original endpoint exception is rethrown, not the fallback's.
                throw;
            }

            return ret;
        }

        internal static void UpdateWorkflowHost(string currentLicenseNumber, string instanceId, string value)
        {
            try
            {
                LicenseService.LicenseServiceClient proxy = GetLicenseService();
                proxy.UpdateWorkflowHost(currentLicenseNumber, instanceId, value);
            }
            catch (EndpointNotFoundException ex)
            {
                Log.Instance.Debug("Could not access license server UpdateWorkflowHost, probably because the user account the service is running under doesn't have access to the proxy. " + ex.Message);
                // Unlike the other operations, a failure of this fallback is not caught here and
                // propagates to the caller.
                IntegrationHost.Server.ProcessAsUser.UpdateWorkflowHost(currentLicenseNumber, instanceId, value);
            }

        }

        internal static int RemoveWorkflowFromWorkflowHost(string currentLicenseNumber, Guid id, string instanceId)
        {
            try
            {
                LicenseService.LicenseServiceClient proxy = GetLicenseService();
                return proxy.RemoveWorkflowFromWorkflowHost(currentLicenseNumber, id.ToString(), instanceId);
            }
            catch (EndpointNotFoundException ex)
            {
                // A matching HasColor entry for the workflow id is reported as 1 without any
                // further remote contact.
                if (HasColor(id.ToString()))
                    return 1;

                try
                {
                    Log.Instance.Debug("Could not access license server RemoveWorkflowFromWorkflowHost, probably because the user account the service is running under doesn't have access to the proxy. " + ex.Message);
                    return IntegrationHost.Server.ProcessAsUser.RemoveWorkflowFromWorkflowHost(currentLicenseNumber, id.ToString(), instanceId);
                }
                catch (Exception ex2)
                {
                    Log.Instance.Debug("Could not access license server RemoveWorkflowFromWorkflowHost with the proxy. " + ex2.ToString());
                    // When both the service and the fallback fail, 0 is returned instead of an
                    // exception.
                    return 0;
                }
            }
        }

        internal static int AddWorkflowToWorkflowHost(string currentLicenseNumber, LicenseService.Workflow licenseServiceWorkflow)
        {
            // The client is created outside the try, so only the service call itself is covered by
            // the EndpointNotFoundException handling.
            LicenseService.LicenseServiceClient proxy = GetLicenseService();
            int result = 0;
            try
            {
                result = proxy.AddWorkflowToWorkflowHost(currentLicenseNumber, licenseServiceWorkflow);
            }
            catch (EndpointNotFoundException ex)
            {
                // The workflow id is checked first, then the license number. If the license number
                // matches but the workflow does not, the method stops with an error naming the
                // workflow and skips the fallback.
                if (HasColor(licenseServiceWorkflow.WorkflowId.ToString()))
                {
                    result = 1;
                }
                else
                {
                    if (HasColor(currentLicenseNumber) == true)
                        throw new Exception("The workflow '" + licenseServiceWorkflow.Name + "' needs to be added to this offline license.");

                    try
                    {
                        Log.Instance.Debug("Could not access license server AddWorkflowToWorkflowHost, probably because the user account the service is running under doesn't have access to the proxy. " + ex.Message);
                        // A successful fallback returns its own result directly. Only when it
                        // throws does execution go on to the error log and -1.
                        return IntegrationHost.Server.ProcessAsUser.AddWorkflowToWorkflowHost(currentLicenseNumber, licenseServiceWorkflow);
                    }
                    catch (Exception ex2)
                    {
                        Log.Instance.Debug("Could not access license server AddWorkflowToWorkflowHost with the proxy. " + ex2.Message);
                    }

                    Log.Instance.Error("Couldn't contact license server to add workflow", ex);
                    // -1 marks that neither the service nor the fallback could be reached, which
                    // the caller can tell apart from the 1 given by a local match.
                    result = -1;
                }
            }
            return result;
        }

        public static LicenseService.LicenseServiceClient GetLicenseService()
        {
            //Due to issues with the Dot Net Framework messing up the binding, we're manually going to use the BasicHttpBinding binding that we used originally when the webservice was made 
            var binding = new BasicHttpBinding();
            // The default system proxy is used only when SharedSettings.LicenseUseProxy equals
            // UseDefaultProxy; any other value sends requests without it.
            binding.UseDefaultWebProxy = SharedSettings.LicenseUseProxy == DravaZo.Functions.Settings.Senders.ProxySettings.UseDefaultProxy;//This will allow the request to go through a proxy.  This would be necessary if the Windows Service it running with a different user account than the person managing ST.
            binding.Security.Mode = BasicHttpSecurityMode.Transport;//This sets security to use HTTPS.
            var address = new EndpointAddress(new Uri("https://license.example/LicenseService/LicenseService.svc"));//Make sure the address doesn't end with /
            return new LicenseService.LicenseServiceClient(binding, address);
        }

        internal static bool HasColor(string hue)
        {
            // The same text serves both as the entry file's path relative to common application
            // data and as part of the hashed input.
            char[] freq = "Landario\\DravaZoIntegrationServer\\remote.lic".ToCharArray();
            char[] pH = "MACHINE_CODE_SALT_PLACEHOLDER".ToCharArray();

            var hueFile = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), new string(freq));
            if (File.Exists(hueFile) == true)
            {
                // The hash is nested. First the machine's physical address joined with pH is
                // hashed. Then the input, that hex digest and freq are joined and hashed again,
                // and the result is compared with each entry.
                string hueHash = GetHueHash(hue + GetHueHash(GetMachineColorSet() + new string(pH)) + new string(freq));
                // Every occurrence of the fixed hex string in the file is turned into a comma
                // before splitting on commas, so both act as separators. An entry matches only on
                // exact, case-sensitive equality, with surrounding whitespace or line breaks
                // counted.
                foreach (var hues in File.ReadAllText(hueFile).Replace("1e98f25a276e973a656cce623ba05f0f4eb5fbbd8ca0821322184cf7c8c5e094", ",").Split(new char[] { ',' }))
                {
                    if (hueHash == hues)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the SHA-256 digest of the UTF-8 bytes as 64 lowercase hex characters, two per
        /// byte via "x2".
        /// </summary>
        private static string GetHueHash(string value)
        {
            StringBuilder sBuilder = new StringBuilder();
            using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
            {
                Encoding enc = Encoding.UTF8;
                foreach (byte b in sha256.ComputeHash(enc.GetBytes(value)))
                {
                    sBuilder.Append(b.ToString("x2"));
                }
            }
            return sBuilder.ToString();
        }

        private static string GetMachineColorSet()
        {
            // Only the first interface with a non-empty physical address counts. Once result is
            // set, later interfaces are skipped, and if none has one the empty string is returned.
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            string result = string.Empty;
            foreach (NetworkInterface nic in nics)
            {
                if (result == string.Empty)
                    result = nic.GetPhysicalAddress().ToString();
            }
            return result;
        }
    }

}
