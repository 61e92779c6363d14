using DravaZo;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace IntegrationHost.Server
{
    /// <summary>
    /// Makes a license service call from a process of the user logged on at the console, whose
    /// proxy settings may reach the license server when the account that the host service runs
    /// under cannot. That process is this program, started with the call and its arguments
    /// (RunCall); it leaves the answer in SharedSettings.ProcessAsUserResult77 (check), 78
    /// (update), 82 (remove) or 85 (add), and an error in LastProcessAsUserError.
    /// Windows only: elsewhere the first Windows call throws, into the callers' error paths.
    /// </summary>
    public static class ProcessAsUser
    {
        private const string ProcessAsUserArgument = "ProcessAsUser";
        private const uint MAXIMUM_ALLOWED = 0x02000000;
        private const uint CREATE_NO_WINDOW = 0x08000000;
        private const uint INFINITE = 0xFFFFFFFF;

        internal static LicenseService.WorkflowHostRes CheckWorkflowHostLicense(string lic, string version, string instanceId)
        {
            Run("77", lic, version, instanceId);
            return JsonConvert.DeserializeObject<LicenseService.WorkflowHostRes>(SharedSettings.ProcessAsUserResult77);
        }

        internal static void UpdateWorkflowHost(string lic, string instanceId, string name)
        {
            Run("78", lic, instanceId, name);
        }

        internal static int RemoveWorkflowFromWorkflowHost(string lic, string workflowId, string instanceId)
        {
            Run("82", lic, workflowId, instanceId);
            return int.Parse(SharedSettings.ProcessAsUserResult82);
        }

        internal static int AddWorkflowToWorkflowHost(string lic, LicenseService.Workflow workflow)
        {
            Run("85", lic, workflow.Name, workflow.WorkflowId, workflow.InstanceId);
            return int.Parse(SharedSettings.ProcessAsUserResult85);
        }

        /// <summary>
        /// In the process that Run starts: makes the call that the arguments name and leaves its
        /// answer. False when the arguments are not such a call.
        /// </summary>
        internal static bool RunCall(string[] args)
        {
            if (args.Length != 3 || args[0] != ProcessAsUserArgument)
            {
                return false;
            }

            try
            {
                string[] values = JsonConvert.DeserializeObject<string[]>(Encoding.UTF8.GetString(Convert.FromBase64String(args[2])));
                LicenseService.LicenseServiceClient proxy = LicenseProxy.GetLicenseService();
                switch (args[1])
                {
                    case "77":
                        SharedSettings.ProcessAsUserResult77 = JsonConvert.SerializeObject(proxy.CheckWorkflowHostLicense(values[0], values[1], values[2]));
                        break;
                    case "78":
                        proxy.UpdateWorkflowHost(values[0], values[1], values[2]);
                        break;
                    case "82":
                        SharedSettings.ProcessAsUserResult82 = proxy.RemoveWorkflowFromWorkflowHost(values[0], values[1], values[2]).ToString();
                        break;
                    case "85":
                        var workflow = new LicenseService.Workflow() { Name = values[1], WorkflowId = values[2], InstanceId = values[3] };
                        SharedSettings.ProcessAsUserResult85 = proxy.AddWorkflowToWorkflowHost(values[0], workflow).ToString();
                        break;
                }
                SharedSettings.LastProcessAsUserError = "";
            }
            catch (Exception e)
            {
                SharedSettings.LastProcessAsUserError = e.Message;
            }
            return true;
        }

        /// <summary>
        /// Starts this program as the console user with the call and its arguments, and waits for
        /// it to end. Throws the error that it left.
        /// </summary>
        private static void Run(string call, params string[] values)
        {
            IntPtr userToken = IntPtr.Zero;
            IntPtr primaryToken = IntPtr.Zero;
            PROCESS_INFORMATION processInformation = new PROCESS_INFORMATION();
            try
            {
                if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out userToken))
                {
                    throw new Win32Exception();
                }

                SECURITY_ATTRIBUTES attributes = new SECURITY_ATTRIBUTES();
                attributes.nLength = (uint)Marshal.SizeOf(attributes);
                if (!DuplicateTokenEx(userToken, MAXIMUM_ALLOWED, ref attributes, SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation, TOKEN_TYPE.TokenPrimary, out primaryToken))
                {
                    throw new Win32Exception();
                }

                STARTUPINFO startupInfo = new STARTUPINFO();
                startupInfo.cb = (uint)Marshal.SizeOf(startupInfo);
                startupInfo.lpDesktop = @"winsta0\default";

                // The arguments travel as one base64 JSON array, so no quoting can break them.
                string commandLine = string.Format("\"{0}\" {1} {2} {3}", Assembly.GetEntryAssembly().Location, ProcessAsUserArgument, call,
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(values))));

                // Stays if the process ends without answering.
                SharedSettings.LastProcessAsUserError = "The process started as the user did not answer.";
                if (!CreateProcessAsUser(primaryToken, null, commandLine, ref attributes, ref attributes, false, CREATE_NO_WINDOW, IntPtr.Zero, null, ref startupInfo, out processInformation))
                {
                    throw new Win32Exception();
                }
                WaitForSingleObject(processInformation.hProcess, INFINITE);
            }
            finally
            {
                foreach (IntPtr handle in new[] { processInformation.hThread, processInformation.hProcess, primaryToken, userToken })
                {
                    if (handle != IntPtr.Zero)
                    {
                        CloseHandle(handle);
                    }
                }
            }

            if (!string.IsNullOrEmpty(SharedSettings.LastProcessAsUserError))
            {
                throw new Exception(SharedSettings.LastProcessAsUserError);
            }
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, ref SECURITY_ATTRIBUTES tokenAttributes,
            SECURITY_IMPERSONATION_LEVEL impersonationLevel, TOKEN_TYPE tokenType, out IntPtr newToken);

        // STARTUPINFO's strings are ANSI (the struct's default), so this is CreateProcessAsUserA.
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine, ref SECURITY_ATTRIBUTES processAttributes,
            ref SECURITY_ATTRIBUTES threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory,
            ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
