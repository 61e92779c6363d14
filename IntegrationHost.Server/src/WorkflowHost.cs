/*
 * Hosts integration workflows in one process-wide instance. The first access to Instance loads the
 * function and runtime settings, applies the host-level log setting and restarts each workflow
 * saved as running. Every started workflow gets its own SendReceiveManager, kept by workflow id.
 * Its events come back into the handlers here, which update the workflow's counters and error
 * state and raise alerts. Runtime state (workflows, schedules, alerts, log settings) sits in one
 * static settings object that the mutators here save after they change it. License state comes
 * from record files and a license service, is cached for hours and is copied into every manager,
 * and imports must win a license slot before their settings are stored.
 */
using DravaZo;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.GlobalVariables;
using DravaZo.MessageLog;
using DravaZo.Workflow;
using IntegrationHost.Server.LicenseService;
using IntegrationHost.Types;
using Workflow = IntegrationHost.Types.Workflow;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

namespace IntegrationHost.Server
{
    /// <summary>
    /// Sealed with only a private constructor, so Instance is the single way to get an object.
    /// Everything below except the runtime settings belongs to that one object.
    /// </summary>
    public sealed class WorkflowHost
    {
        /// <summary>
        /// Volatile so that the unlocked null check in Instance sees a reference another thread
        /// assigned inside the lock.
        /// </summary>
        private static volatile WorkflowHost instance;
        /// <summary>
        /// Guards creation and the one-time loading in Instance and nothing else.
        /// </summary>
        private static object syncRoot = new object();
        /// <summary>
        /// Static so that the static SendAlertEmail can read workflow names. It stays null until
        /// the first Instance access loads it, which is why ProcessAlert checks it for null.
        /// </summary>
        private static WorkflowRuntimeSettings2 WorkflowRuntimeSettings;
        /// <summary>
        /// Cached license verdict. The IsLicenseValid getter refreshes it at most every seven
        /// hours, and SetLicenseNumber writes it directly.
        /// </summary>
        private bool isLicenseValid;
        /// <summary>
        /// Copied into each new manager by GetSendReceiveManager and into existing ones by
        /// UpdateAllRunningWorkflowsWithLicenseType.
        /// </summary>
        private bool isDevelopmentLicense;

        #region Private constructors

        /// <summary>
        /// Does nothing, because all loading happens in the Instance getter after the field is
        /// assigned.
        /// </summary>
        private WorkflowHost() { }

        #endregion Private constructors

        #region singleton creators

        /// <summary>
        /// Creates the host on first use and does the loading in the same locked block. Later calls
        /// return the field without taking the lock.
        /// </summary>
        public static WorkflowHost Instance
        {
            get
            {
                // Double-checked creation: the outer check avoids the lock once an instance
                // exists, and the inner check runs under the lock.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new WorkflowHost();
                        }
                        else
                        {
                            // A thread that waited on the lock while another created the host
                            // returns here, so the loading below runs once.
                            return instance;
                        }
                        // Function settings are loaded only when nothing has set them already.
                        // Every receiver, activity and other setting looked up later comes from
                        // this object.
                        if (SystemSettings.Instance.FunctionSettings == null)
                        {
                            SystemSettings.Instance.FunctionSettings = DravaZo.Functions.FunctionSettings.Load("DravaZoIntegrationServer");
                        }

                        // Runtime settings are loaded on this path only, by the caller that
                        // created the instance.
                        WorkflowRuntimeSettings = WorkflowRuntimeSettings2.Load("DravaZoIntegrationServer");
                        // An upgrade failure is logged and rethrown to whoever first touched
                        // Instance. The flag is cleared and saved only after a successful upgrade,
                        // so a failed upgrade is tried again on the next load.
                        if (WorkflowRuntimeSettings.UpgradeRequired)
                        {
                            try
                            {
                                WorkflowRuntimeSettings.Upgrade();
                            }
                            catch (Exception ex)
                            {
                                Log.Instance.Error(ex, "Failed to upgrade WorkflowRuntimeSettings");
                                throw new Exception("Failed to upgrade WorkflowRuntimeSettings", ex);
                            }
                            WorkflowRuntimeSettings.UpgradeRequired = false;
                            WorkflowRuntimeSettings.Save();
                        }
                        // Host-wide logging uses a default LogSetting unless the dictionary holds
                        // an entry under Guid.Empty, the same key that AddLogSetting applies to
                        // the logger.
                        LogSetting hostLogging = new LogSetting();
                        if (WorkflowRuntimeSettings.LogSettings.ContainsKey(Guid.Empty))
                        {
                            hostLogging = WorkflowRuntimeSettings.LogSettings[Guid.Empty];
                        }
                        instance.SetLogSetting(hostLogging);

                        // Restarts workflows saved as running. Each failure is logged and the loop
                        // moves on, so one broken workflow does not keep the rest from starting.
                        // Instance here reads the field that is already assigned and does not
                        // enter this loading path again.
                        foreach (Workflow workflow in WorkflowRuntimeSettings.Workflows.Values)
                        {
                            if (workflow.IsRunning)
                            {
                                try
                                {
                                    Instance.Start(workflow.Id);
                                }
                                catch (Exception ex)
                                {
                                    Log.Instance.Error(ex, string.Format("Couldn't start the workflow {0} while loading.  Continuing to attempt loading other workflows.", workflow.Id));
                                }
                            }
                        }
                    }
                }
                return instance;
            }
        }
        #endregion singleton creators

        #region ReceiveManager

        /// <summary>
        /// One manager per workflow id. Start adds entries, Stop removes them and
        /// UpdateAllRunningWorkflowsWithLicenseType walks the values. A manager that is not in here
        /// is a temporary one, such as the one ReprocessMessage uses.
        /// </summary>
        private Dictionary<Guid, DravaZo.SendReceiveManager> ReceiveManagers = new Dictionary<Guid, SendReceiveManager>();

        /// <summary>
        /// Reuses or creates the workflow's manager and starts it with the receiver setting whose
        /// id equals the workflow id. It waits up to ten seconds for IsReceiving. Only then does it
        /// mark the workflow running, save and raise the Started alert, so a timeout leaves the
        /// saved state unchanged.
        /// </summary>
        public Workflow Start(Guid workflowId)
        {
            Workflow workflow = GetWorkflow(workflowId);
            if (!ReceiveManagers.ContainsKey(workflowId))
            {
                // New managers come from GetSendReceiveManager with all event handlers already
                // attached.
                ReceiveManagers[workflowId] = GetSendReceiveManager();
            }
            if (!ReceiveManagers[workflowId].IsReceiving)
            {
                DravaZo.Functions.Settings.IReceiverSetting workflowSetting = GetReceiverSetting(workflowId);
                ReceiveManagers[workflowId].StartReceiving(workflowSetting);
                // SpinUntil returns as soon as the manager reports receiving or after 10000 ms.
                // Its result is ignored and the condition is checked again on the next step.
                SpinWait.SpinUntil(() =>
                {
                    return (ReceiveManagers[workflowId].IsReceiving);
                }, 10000);
            }
            // Still not receiving after the wait means the start timed out. The manager stays in
            // the dictionary, so a later Start reuses it.
            if (!ReceiveManagers[workflowId].IsReceiving)
            {
                throw new Exception("Could not start workflow '" + workflow.Name + "' in under 10 seconds, so not waiting.");
            }
            if (workflow != null)
            {
                workflow.IsRunning = true;
                WorkflowRuntimeSettings.Save();

                // Raises alerts configured for this workflow or for all workflows; any emails go
                // out on background tasks.
                Instance.ProcessAlert(AlertReason.Started, workflow.Id);
            }
            return workflow;
        }

        /// <summary>
        /// Does nothing beyond the lookup when no manager is registered. Otherwise IsRunning is
        /// cleared and saved before receiving stops. The ReceivingStopped handler restarts or stops
        /// only workflows still marked running, so clearing the flag first keeps it from restarting
        /// this one or calling Stop again.
        /// </summary>
        public Workflow Stop(Guid workflowId)
        {
            Workflow workflow = GetWorkflow(workflowId);
            if (!ReceiveManagers.ContainsKey(workflowId))
            {
                return workflow;
            }
            if (workflow != null)
            {
                workflow.IsRunning = false;
                WorkflowRuntimeSettings.Save();
            }
            // Waits up to ten seconds for the manager to report it has stopped. If it is still
            // receiving, the method throws before anything is detached or removed.
            if (ReceiveManagers[workflowId].IsReceiving)
            {
                ReceiveManagers[workflowId].StopReceiving();
                SpinWait.SpinUntil(() =>
                {
                    return (!ReceiveManagers[workflowId].IsReceiving);
                }, 10000);
            }
            if (ReceiveManagers[workflowId].IsReceiving)
            {
                throw new Exception("Could not stop workflow '" + workflow.Name + "' in under 10 seconds, so not waiting.");
            }
            // Clears the error state so a stopped workflow no longer shows its last error.
            workflow.HasErrored = false;
            workflow.ErrorMessage = "";
            // Detaching the handlers before dropping the manager keeps any late events from
            // reaching this host.
            CloseSendReceiveManager(ReceiveManagers[workflowId]);
            ReceiveManagers.Remove(workflowId);
            Instance.ProcessAlert(AlertReason.Stopped, workflow.Id);
            return workflow;
        }

        /// <summary>
        /// Stops the workflow, removes its whole settings tree and its runtime entry, and saves.
        /// Last it releases the slot with the license service and returns that service's integer
        /// result. An unknown id passes through Stop as a no-op.
        /// </summary>
        internal int RemoveWorkflow(Guid id)
        {
            Stop(id);
            RemoveActivityFromSystemSettings(id);
            WorkflowRuntimeSettings.Workflows.Remove(id);
            WorkflowRuntimeSettings.Save();
            return LicenseProxy.RemoveWorkflowFromWorkflowHost(CurrentLicenseNumber.ToString(), id, InstanceId.ToString());
        }

        /// <summary>
        /// Looks for the id in each settings collection in turn and removes the first match. For a
        /// receiver that carries activities, each child id other than its own is removed first
        /// through recursion. Every Remove is followed at once by return, so no loop goes on
        /// enumerating a collection that was just changed.
        /// </summary>
        private void RemoveActivityFromSystemSettings(Guid id)
        {
            foreach (DravaZo.Functions.Settings.IReceiverSetting receiversetting in SystemSettings.Instance.FunctionSettings.ReceiverSettings)
            {
                if (receiversetting.Id == id)
                {
                    if (receiversetting is DravaZo.Functions.Settings.ISettingWithActivities settingWithActivities)
                    {
                        foreach (Guid activityId in settingWithActivities.Activities)
                        {
                            if (id != activityId)
                            {
                                RemoveActivityFromSystemSettings(activityId);
                            }
                        }
                    }
                    SystemSettings.Instance.FunctionSettings.ReceiverSettings.Remove(receiversetting);
                    return;
                }
            }
            foreach (DravaZo.Functions.Settings.IActivitySetting activitysetting in SystemSettings.Instance.FunctionSettings.ActivitySettings)
            {
                if (activitysetting.Id == id)
                {
                    SystemSettings.Instance.FunctionSettings.ActivitySettings.Remove(activitysetting);
                    return;
                }
            }
            foreach (DravaZo.Functions.Settings.IFilterSetting filtersetting in SystemSettings.Instance.FunctionSettings.FilterSettings)
            {
                if (filtersetting.Id == id)
                {
                    SystemSettings.Instance.FunctionSettings.FilterSettings.Remove(filtersetting);
                    return;
                }
            }
            foreach (DravaZo.Functions.Settings.IMessageTypeSetting mtsetting in SystemSettings.Instance.FunctionSettings.MessageTypeSettings)
            {
                if (mtsetting.Id == id)
                {
                    SystemSettings.Instance.FunctionSettings.MessageTypeSettings.Remove(mtsetting);
                    return;
                }
            }
            foreach (DravaZo.Functions.Settings.ISenderSetting sendersetting in SystemSettings.Instance.FunctionSettings.SenderSettings)
            {
                if (sendersetting.Id == id)
                {
                    SystemSettings.Instance.FunctionSettings.SenderSettings.Remove(sendersetting);
                    return;
                }
            }
            foreach (DravaZo.Functions.Settings.ITransformerSetting tsetting in SystemSettings.Instance.FunctionSettings.TransformerSettings)
            {
                if (tsetting.Id == id)
                {
                    SystemSettings.Instance.FunctionSettings.TransformerSettings.Remove(tsetting);
                    return;
                }
            }
            SystemSettings.Instance.FunctionSettings.Save();
        }

        /// <summary>
        /// Calls Upgrade on every setting in each of the six function-setting collections and then
        /// saves the function settings once.
        /// </summary>
        private void UpgradeAllWorkflowsToTheCurrentVersion()
        {
            foreach (DravaZo.Functions.Settings.IReceiverSetting setting in SystemSettings.Instance.FunctionSettings.ReceiverSettings)
            {
                setting.Upgrade();
            }
            foreach (DravaZo.Functions.Settings.IActivitySetting setting in SystemSettings.Instance.FunctionSettings.ActivitySettings)
            {
                setting.Upgrade();
            }
            foreach (DravaZo.Functions.Settings.IFilterSetting setting in SystemSettings.Instance.FunctionSettings.FilterSettings)
            {
                setting.Upgrade();
            }
            foreach (DravaZo.Functions.Settings.IMessageTypeSetting setting in SystemSettings.Instance.FunctionSettings.MessageTypeSettings)
            {
                setting.Upgrade();
            }
            foreach (DravaZo.Functions.Settings.ISenderSetting setting in SystemSettings.Instance.FunctionSettings.SenderSettings)
            {
                setting.Upgrade();
            }
            foreach (DravaZo.Functions.Settings.ITransformerSetting setting in SystemSettings.Instance.FunctionSettings.TransformerSettings)
            {
                setting.Upgrade();
            }
            SystemSettings.Instance.FunctionSettings.Save();
        }

        /// <summary>
        /// Sends one stored message through the workflow again on a new, temporary manager, not the
        /// one in ReceiveManagers, and the workflow's running state is not checked. Because the
        /// temporary manager carries the usual handlers, its events update the same workflow's
        /// counters. The finally block detaches them even when reprocessing throws.
        /// </summary>
        internal void ReprocessMessage(Guid workflowId, string source)
        {
            DravaZo.Functions.Settings.IReceiverSetting workflowSetting = GetReceiverSetting(workflowId);
            if (workflowSetting == null)
            {
                throw new Exception("Workflow doesn't exist.");
            }

            SendReceiveManager manager = GetSendReceiveManager();
            try
            {
                manager.ReprocessMessage(workflowSetting, source);
            }
            finally
            {
                CloseSendReceiveManager(manager);
            }
        }

        /// <summary>
        /// Builds a manager with all six event handlers attached. The development-license flag is
        /// copied now. Later license changes reach only the managers kept in ReceiveManagers.
        /// </summary>
        private SendReceiveManager GetSendReceiveManager()
        {
            SendReceiveManager srm = new SendReceiveManager();
            srm.MessageReceived += MessageReceived;
            srm.ReceivingStarted += SendReceiveManager_ReceivingStarted;
            srm.ReceivingStartedWorkflow += Manager_ReceivingStartedWorkflow;
            srm.ReceivingStopped += SendReceiveManager_ReceivingStopped;
            srm.RaiseMessage += SendReceiveManager_RaiseMessage;
            srm.RaiseError += SendReceiveManager_RaiseError;
            srm.IsHosted = true;
            srm.IsDevelopmentLicense = IsDevelopmentLicense;
            return srm;
        }

        /// <summary>
        /// Detaches the same six handlers GetSendReceiveManager attached. Any handler added there
        /// must be removed here too, or a discarded manager keeps calling into the host. It returns
        /// the manager it was given.
        /// </summary>
        private SendReceiveManager CloseSendReceiveManager(SendReceiveManager manager)
        {
            manager.MessageReceived -= MessageReceived;
            manager.ReceivingStarted -= SendReceiveManager_ReceivingStarted;
            manager.ReceivingStartedWorkflow -= Manager_ReceivingStartedWorkflow;
            manager.ReceivingStopped -= SendReceiveManager_ReceivingStopped;
            manager.RaiseMessage -= SendReceiveManager_RaiseMessage;
            manager.RaiseError -= SendReceiveManager_RaiseError;
            return manager;
        }

        /// <summary>
        /// Earliest time the next error alert may go out, per workflow. For example, an error at
        /// 10:00 sends an alert and sets 10:05, errors at 10:02 send nothing, and the first error
        /// after 10:05 sends again. Error and ResponseError alerts share this one entry.
        /// </summary>
        private Dictionary<Guid, DateTime> AlertErrorNextSend = new Dictionary<Guid, DateTime>();

        /// <summary>
        /// Finds the workflow through the manager's receive connection id and records the error
        /// text. Once the manager reports that a workflow run has started, the error counts as a
        /// failed message and raises a ResponseError alert; before that it raises an Error alert.
        /// Every handler here catches everything and writes it to the console and log, because
        /// event handlers run on the manager's own call path.
        /// </summary>
        private void SendReceiveManager_RaiseError(object sender, string text)
        {
            try
            {
                SendReceiveManager manager = (SendReceiveManager)sender;
                Workflow workflow = GetWorkflow(manager.ReceiveConnection.Id);
                workflow.HasErrored = true;
                workflow.ErrorMessage = text;
                if (manager.hasWorkflowStarted)
                {
                    workflow.FailedMessagesCount++;
                    // The alert fires when no time is recorded yet or the recorded time has
                    // passed, and the next allowed time is then pushed five minutes ahead.
                    if (!AlertErrorNextSend.ContainsKey(workflow.Id) || AlertErrorNextSend[workflow.Id] < DateTime.Now)
                    {
                        AlertErrorNextSend[workflow.Id] = DateTime.Now.AddMinutes(5);
                        Instance.ProcessAlert(AlertReason.ResponseError, workflow.Id);
                    }
                }
                else
                {
                    if (!AlertErrorNextSend.ContainsKey(workflow.Id) || AlertErrorNextSend[workflow.Id] < DateTime.Now)
                    {
                        AlertErrorNextSend[workflow.Id] = DateTime.Now.AddMinutes(5);
                        Instance.ProcessAlert(AlertReason.Error, workflow.Id);
                    }
                }
                // The error text is written to the console in red whether or not an alert was
                // sent.
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(text);
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Magenta;
                Console.WriteLine(ex.ToString());
                Console.ResetColor();
                Log.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Only casts the sender; the message text itself is not used.
        /// </summary>
        private void SendReceiveManager_RaiseMessage(object sender, string text)
        {
            try
            {
                SendReceiveManager manager = (SendReceiveManager)sender;
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Magenta;
                Console.WriteLine(ex.ToString());
                Console.ResetColor();
                Log.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Reacts only when the workflow is still marked running. An errored workflow whose stop
        /// was not asked for by the workflow itself is restarted on the same manager after a 50 ms
        /// pause. Any other stop goes through Stop, which clears the running flag and removes the
        /// manager.
        /// </summary>
        private void SendReceiveManager_ReceivingStopped(object sender, Guid workflowId)
        {
            try
            {
                SendReceiveManager manager = (SendReceiveManager)sender;
                Workflow workflow = GetWorkflow(manager.ReceiveConnection.Id);
                if (workflow.IsRunning)
                {
                    if (workflow.HasErrored && !manager.StopWorkflowRequestedByWorkflow)
                    {
                        System.Threading.Thread.Sleep(50);
                        manager.StartReceiving();
                    }
                    else
                    {
                        Stop(workflow.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Magenta;
                Console.WriteLine(ex.ToString());
                Console.ResetColor();
                Log.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Only looks the workflow up; a lookup failure is caught and logged like in the other
        /// handlers.
        /// </summary>
        private void SendReceiveManager_ReceivingStarted(object sender, EventArgs e)
        {
            try
            {
                SendReceiveManager manager = (SendReceiveManager)sender;
                Workflow workflow = GetWorkflow(manager.ReceiveConnection.Id);
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Magenta;
                Console.WriteLine(ex.ToString());
                Console.ResetColor();
                Log.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Clears the error state when a workflow run starts, so an automatic restart after an
        /// error shows as healthy again once work begins.
        /// </summary>
        private void Manager_ReceivingStartedWorkflow(object sender, EventArgs e)
        {
            try
            {
                SendReceiveManager manager = (SendReceiveManager)sender;
                Workflow workflow = GetWorkflow(manager.ReceiveConnection.Id);
                workflow.HasErrored = false;
                workflow.ErrorMessage = "";
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Magenta;
                Console.WriteLine(ex.ToString());
                Console.ResetColor();
                Log.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Increments the workflow's received count, which GetWorkflowUsage reports to the license
        /// service. It echoes at most 1000 characters of the message. The count is changed in
        /// memory only and is stored the next time any method saves the runtime settings.
        /// </summary>
        private void MessageReceived(object sender, IDocumentManagerMessage message)
        {
            try
            {
                SendReceiveManager manager = (SendReceiveManager)sender;
                GetWorkflow(manager.ReceiveConnection.Id).MessagesCount++;
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("Received Message: ");
                Console.ResetColor();
                Console.Write(Helpers.TruncateString(message.Text, 1000));
                Console.WriteLine();
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Magenta;
                Console.WriteLine(ex.ToString());
                Console.ResetColor();
                Log.Instance.Error(ex);
            }
        }

        /// <summary>
        /// An unknown id is ignored. Otherwise the failed count is reset and saved straight away.
        /// </summary>
        public void ClearFailedCount(Guid workflowId)
        {
            Workflow workflow = GetWorkflow(workflowId);
            if (workflow != null)
            {
                workflow.FailedMessagesCount = 0;
                WorkflowRuntimeSettings.Save();
            }
        }

        /// <summary>
        /// Same as ClearFailedCount but for the received-message count.
        /// </summary>
        public void ClearReceivedCount(Guid workflowId)
        {
            Workflow workflow = GetWorkflow(workflowId);
            if (workflow != null)
            {
                workflow.MessagesCount = 0;
                WorkflowRuntimeSettings.Save();
            }
        }

        /// <summary>
        /// Copies the workflows into a new list sorted by name with string.CompareTo, which is
        /// culture-sensitive. Changing the list does not touch the dictionary, but the entries are
        /// the same Workflow objects.
        /// </summary>
        public List<Workflow> GetWorkflows()
        {
            List<Workflow> workflows = new List<Workflow>();
            foreach (Workflow workflow in WorkflowRuntimeSettings.Workflows.Values)
            {
                workflows.Add(workflow);
            }
            workflows.Sort((Workflow w1, Workflow w2) => { return w1.Name.CompareTo(w2.Name); });
            return workflows;
        }

        /// <summary>
        /// Used to send to the license server
        /// </summary>
        /// <returns>List of all workflows to share with the LicenseHost</returns>
        public List<WFU> GetWorkflowUsage()
        {
            // Each workflow becomes one record holding its id as a string and its received count.
            // For example, a workflow with 42 messages gives WID set to its GUID text and C set to
            // 42.
            List<Workflow> workflows = GetWorkflows();
            List<WFU> output = new List<WFU>();
            if (workflows != null)
            {
                foreach (Workflow wf in workflows)
                {
                    output.Add(new WFU()
                    {
                        WID = wf.Id.ToString(),
                        C = wf.MessagesCount,
                    });
                }
            }
            return output;
        }

        /// <summary>
        /// Returns null for unknown ids, which Start, Stop and the counter methods test for.
        /// </summary>
        public Workflow GetWorkflow(Guid id)
        {
            if (WorkflowRuntimeSettings.Workflows.ContainsKey(id))
            {
                return WorkflowRuntimeSettings.Workflows[id];
            }
            return null;
        }

        /// <summary>
        /// Linear search through the receiver settings. A receiver setting's id is also its
        /// workflow's id, and that shared id is what ties a runtime Workflow to its function
        /// settings.
        /// </summary>
        public DravaZo.Functions.Settings.IReceiverSetting GetReceiverSetting(Guid id)
        {
            foreach (DravaZo.Functions.Settings.IReceiverSetting receiver in SystemSettings.Instance.FunctionSettings.ReceiverSettings)
            {
                if (receiver.Id == id)
                {
                    return receiver;
                }
            }
            return null;
        }

        /// <summary>
        /// Collects the receiver and every setting GetAllSettingInstances reaches from it, and
        /// writes them as one JSON workflow file stream. Unknown ids throw rather than returning an
        /// empty file.
        /// </summary>
        internal Stream ExportWorkflowPattern(Guid id)
        {
            DravaZo.Functions.Settings.IReceiverSetting receiverSetting = GetReceiverSetting(id);
            if (receiverSetting == null)
            {
                throw new Exception("Could not find the workflow with id " + id.ToString());
            }

            List<DravaZo.Functions.Settings.ISetting> settingsList = new List<DravaZo.Functions.Settings.ISetting>();
            settingsList.AddRange(DravaZo.Functions.Settings.Setting.GetAllSettingInstances(receiverSetting));
            return WorkflowFile.CreateWorkflowFileJSONStream(settingsList);
        }

        /// <summary>
        /// Loads a workflow file, upgrades its settings and treats the first setting as the main
        /// one, whose id becomes the workflow id. Any existing workflow with that id is
        /// snapshotted, removed and replaced only after the license service grants a slot. The new
        /// settings and runtime entry are then saved, and the workflow starts per the rules below.
        /// The whole update holds the lock on the workflow dictionary, the same lock SendAlertEmail
        /// takes for name lookups.
        /// </summary>
        public Workflow ImportWorkflow(byte[] workflowBytes)
        {
            Workflow workflow = new Workflow();
            WorkflowFile workflowFile = WorkflowFile.GetWorkflowFile(workflowBytes);
            // Stamped in UTC; ArchiveWorkflowFile uses it as the archive file name prefix.
            workflowFile.ImportedDate = DateTime.UtcNow;
            lock (WorkflowRuntimeSettings.Workflows)
            {
                foreach (DravaZo.Functions.Settings.ISetting setting in workflowFile.WorkflowPattern)
                {
                    setting.Upgrade();
                }

                // The first entry of the pattern must be the main setting; it is later cast to
                // IWorkflowPattern for the workflow name.
                DravaZo.Functions.Settings.ISetting mainSetting = workflowFile.WorkflowPattern[0];

                Workflow existingWorkflow = null;
                bool wfisrunning = false;
                List<DravaZo.Functions.Settings.ISetting> existingSettings = new List<DravaZo.Functions.Settings.ISetting>();
                // The snapshot of the old workflow, its running flag and its full settings tree is
                // what the catch block below restores if the import fails.
                if (WorkflowRuntimeSettings.Workflows.ContainsKey(mainSetting.Id))
                {
                    existingWorkflow = WorkflowRuntimeSettings.Workflows[mainSetting.Id];
                    wfisrunning = existingWorkflow.IsRunning;
                    var existingReceiver = GetReceiverSetting(mainSetting.Id);
                    if (existingReceiver != null)
                    {
                        existingSettings = DravaZo.Functions.Settings.Setting.GetAllSettingInstances(existingReceiver);
                    }
                }

                try
                {
                    // Any existing workflow with the same id is stopped and removed first, including
                    // its license registration. The license slot is then requested again below. If
                    // either step fails, the existing workflow and its settings are put back.
                    RemoveWorkflow(mainSetting.Id);

                    IntegrationHost.Server.LicenseService.Workflow wf = new LicenseService.Workflow();
                    wf.Name = mainSetting.Name;
                    wf.WorkflowId = mainSetting.Id.ToString();
                    wf.InstanceId = InstanceId;
                    // Result codes: -1000 means no valid license; a value below -1 gives the
                    // shortfall as its magnitude, so -3 asks the user to remove 3 workflows; -1
                    // gives the general message; zero or more is a grant.
                    int added = LicenseProxy.AddWorkflowToWorkflowHost(CurrentLicenseNumber.ToString(), wf);
                    if (added == -1000)
                    {
                        throw new Exception("No valid license found.  Please get a license to create workflows.");
                    }
                    if (added < -1)
                    {
                        throw new Exception(string.Format("No more workflows available on this license.  Please either upgrade your license to include more workflows, or remove {0} workflows before importing this one.", Math.Abs(added)));
                    }
                    if (added < 0)
                    {
                        throw new Exception("No more workflows available on this license.  Please either upgrade your license to include more workflows, or remove an existing workflow before importing this one.");
                    }
                }
                catch
                {
                    // Puts the old settings back into their collections, reinserts the old runtime
                    // entry, saves both stores and restarts the workflow if it had been running.
                    // The original exception is then rethrown unchanged.
                    if (existingWorkflow != null)
                    {
                        SaveImportedSetting(existingSettings);
                        WorkflowRuntimeSettings.Workflows[existingWorkflow.Id] = existingWorkflow;
                        WorkflowRuntimeSettings.Save();
                        SystemSettings.Instance.FunctionSettings.Save();
                        if (wfisrunning)
                        {
                            Start(existingWorkflow.Id);
                        }
                    }
                    throw;
                }
                // Each imported setting replaces the current one with the same id or is appended.
                SaveImportedSetting(workflowFile.WorkflowPattern);
                workflow.Name = ((DravaZo.Functions.Settings.IWorkflowPattern)mainSetting).WorkflowPatternName;
                workflow.Id = mainSetting.Id;
                workflow.LastModified = DateTime.Now;
                // Received and failed counts carry over from the replaced workflow, so
                // re-importing does not reset statistics.
                if (existingWorkflow != null)
                {
                    workflow.MessagesCount = existingWorkflow.MessagesCount;
                    workflow.FailedMessagesCount = existingWorkflow.FailedMessagesCount;
                }

                // A workflow already present and running is replaced and restarted, and one
                // present but stopped is only replaced.
                if (WorkflowRuntimeSettings.Workflows.ContainsKey(workflow.Id) && WorkflowRuntimeSettings.Workflows[workflow.Id].IsRunning)
                {
                    // Modify Workflow in WorkflowHost
                    WorkflowRuntimeSettings.Workflows[workflow.Id] = workflow;
                    Start(workflow.Id);
                }
                else if (WorkflowRuntimeSettings.Workflows.ContainsKey(workflow.Id))
                {
                    // Modify Workflow in Workflowhost
                    WorkflowRuntimeSettings.Workflows[workflow.Id] = workflow;
                }
                else
                {
                    // Add Workflow to WorkflowHost
                    WorkflowRuntimeSettings.Workflows.Add(workflow.Id, workflow);

                    // Start the workflow automatically
                    if (Properties.Settings.Default.StartWorkflowsAutomatically)
                    {
                        // Auto-start applies to a workflow that is new or whose replaced version
                        // was running. Re-importing a stopped workflow leaves it stopped.
                        if ((existingWorkflow == null) || wfisrunning)
                        {
                            Start(workflow.Id);
                        }
                    }
                }
                // Schedules are keyed by workflow id and RemoveWorkflow leaves them in place, so a
                // re-imported workflow takes its HasSchedule flag from the existing schedule.
                if (WorkflowRuntimeSettings.Schedules.ContainsKey(workflow.Id))
                {
                    Schedule schedule = WorkflowRuntimeSettings.Schedules[workflow.Id];
                    workflow.HasSchedule = schedule.IsEnabled;
                }
                // Runtime settings, function settings and application settings are each saved,
                // because the import changed all three.
                WorkflowRuntimeSettings.Save();
                SystemSettings.Instance.FunctionSettings.Save();
                Properties.Settings.Default.Save();

            }

            // Archiving runs after the lock is released; it only reads the workflow file.
            ArchiveWorkflowFile(workflowFile);
            return workflow;
        }

        /// <summary>
        /// When archiving is enabled, writes the imported file as JSON into a per-workflow-id
        /// folder under the common application data folder. The file name is the import time as
        /// fourteen digits (year to second) followed by the workflow id, so repeated imports of one
        /// workflow sort by time.
        /// </summary>
        private void ArchiveWorkflowFile(WorkflowFile workflowFile)
        {
            if (SharedSettings.ArchiveWorkflows)
            {
                var archiveDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Landario\WorkflowArchive\" + workflowFile.WorkflowId + @"\");
                if (!Directory.Exists(archiveDirectory))
                {
                    Directory.CreateDirectory(archiveDirectory);
                }
                File.WriteAllText(Path.Combine(archiveDirectory, string.Format(@"{0:yyyyMMddHHmmss}{1}.hl7Workflow", workflowFile.ImportedDate, workflowFile.WorkflowId)), WorkflowFile.WorkflowFileToJson(workflowFile));
            }
        }

        /// <summary>
        /// Finds each setting's collection by its type and its current entry by id. The import path
        /// and the rollback path both use it.
        /// </summary>
        private void SaveImportedSetting(List<DravaZo.Functions.Settings.ISetting> importedSettingsList)
        {
            foreach (DravaZo.Functions.Settings.ISetting importedSetting in importedSettingsList)
            {
                UpdateSettingsCollection(FunctionHelpers.GetSettingsCollection(importedSetting), FunctionHelpers.GetSettingById(importedSetting.Id), importedSetting);
            }
        }

        /// <summary>
        /// Swaps the new setting in at the old one's index so the collection keeps its order. When
        /// there is no current setting, nothing is found and the new setting is appended.
        /// </summary>
        private static void UpdateSettingsCollection(System.Collections.IList currentSettingCollection, DravaZo.Functions.Settings.ISetting oldsetting, DravaZo.Functions.Settings.ISetting newSetting)
        {
            int i = currentSettingCollection.IndexOf(oldsetting);
            if (i > -1)
            {
                currentSettingCollection[i] = newSetting;
            }
            else
            {
                currentSettingCollection.Add(newSetting);
            }
        }

        /// <summary>
        /// Makes sure four folders exist. The per-user application data folder must exist before
        /// its CustomSchema subfolder, and the record folders must exist before CheckLicense writes
        /// into them. Directory.CreateDirectory also succeeds when a folder already exists.
        /// </summary>
        public static void CreateAppdataDirectory()
        {
            string AppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IntegrationHost.Server");
            if (!Directory.Exists(AppDataFolder))
            {
                Directory.CreateDirectory(AppDataFolder);
            }
            AppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"IntegrationHost.Server\CustomSchema");
            if (!Directory.Exists(AppDataFolder))
            {
                Directory.CreateDirectory(AppDataFolder);
            }
            AppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Landario\DravaZoIntegrationHost.ex_Url_6ydf2bfls3ryzlcurixpdffg1v4tenpui");
            if (!Directory.Exists(AppDataFolder))
            {
                Directory.CreateDirectory(AppDataFolder);
            }
            // The folder of the licence record; where case counts, it is not the "landario" one.
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Landario\DravaZoIntegrationServer"));
        }

        /// <summary>
        /// Checks a new license number with the license service and, when the result is one of four
        /// accepted values, writes the license record to both record locations and updates the
        /// cached flags. Any other result, bad input or exception ends in false, with the record
        /// left as it was.
        /// </summary>
        public bool SetLicenseNumber(string license)
        {
            // Fixed result values compared as strings below. REVOKED marks the license invalid,
            // and DEVREVOKED switches on the development flag.
            string REVOKED = new Guid("3e70332f-b6b1-4dc2-8d29-6a31b987db73").ToString();
            string DEVREVOKED = new Guid("3e70332f-b6b7-4dc2-8d29-6a31b987db73").ToString();
            try
            {
                // Only a 36-character string that parses as a non-empty GUID goes on to the
                // service; anything else returns false at the end.
                if ((license.Length == 36) && (license != Guid.Empty.ToString()))
                {
                    string version = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
                    var licenseguid = Guid.Empty; Guid.TryParse(license, out licenseguid);
                    if (licenseguid == Guid.Empty)
                    {
                        Log.Instance.Error("Invalid License format");
                        return false;
                    }
                    // A host with no instance id gets a new one before registering, so the service
                    // call always carries one.
                    if (InstanceId == null)
                    {
                        InstanceId = Guid.NewGuid().ToString();
                    }
                    LicenseService.LicenseServiceClient sc = LicenseProxy.GetLicenseService();
                    LicenseService.WorkflowHostRes response = null;
                    bool hascolor = false;
                    try
                    {
                        // When the service endpoint cannot be reached, a fixed result is
                        // substituted, chosen by LicenseProxy.HasColor. hascolor also skips the
                        // UpdateWorkflowHost call further down. Other exceptions go to the outer
                        // catch.
                        response = LicenseProxy.CheckWorkflowHostLicense(license, version, InstanceId);
                    }
                    catch (EndpointNotFoundException ex)
                    {
                        if (LicenseProxy.HasColor(license))
                        {
                            response = new LicenseService.WorkflowHostRes() { Result = new Guid("3e70332f-b6b1-4dc2-8d29-6437d981da73") };
                            hascolor = true;
                        }
                        else
                        {
                            Log.Instance.Error("Couldn't add license for " + InstanceId + ": " + ex.ToString(), ex);
                            response = new LicenseService.WorkflowHostRes() { Result = new Guid("3e70332f-b6b1-4dc2-8d29-6437d987da73") };
                        }
                    }
                    // Saves the notification URL from whatever response is at hand. A substituted
                    // response carries the property's default value.
                    Properties.Settings.Default.CurrentServerNotificationURL = response.URL; Properties.Settings.Default.Save();
                    if ((response.Result.ToString() == "3e70332f-b6b1-4dc2-8d29-6437d981da73")
                        || (response.Result.ToString() == "3e70332f-b6b1-4dc2-8d29-6431b987db73")
                        || (response.Result.ToString() == REVOKED)
                        || (response.Result.ToString() == DEVREVOKED))
                    {
                        // Record layout that CheckLicense reads back: license number, last online
                        // check time, reminder time, result value and instance id. Both times are
                        // set to now here.
                        List<string> savefile = null;
                        savefile = new List<string>();
                        savefile.Add(license);
                        savefile.Add(Helpers.GetIso8601String(DateTime.Now));
                        savefile.Add(Helpers.GetIso8601String(DateTime.Now));
                        savefile.Add(response.Result.ToString());
                        savefile.Add(InstanceId);
                        string filename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Landario\DravaZoIntegrationServer\ghf.prl");
                        string filename2 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Landario\DravaZoIntegrationHost.ex_Url_6ydf2bfls3ryzlcurixpdffg1v4tenpui\ytr.hrl");

                        // Deletes each copy before writing it, and writes the same list to both
                        // locations so the two copies match.
                        File.Delete(filename);
                        Helpers.Serialize(filename, savefile);
                        File.Delete(filename2);
                        Helpers.Serialize(filename2, savefile);
                        // REVOKED is accepted as a response and recorded, but it leaves the
                        // license invalid. The other three accepted values, DEVREVOKED included,
                        // make it valid.
                        if (response.Result.ToString() == REVOKED)
                        {
                            Log.Instance.Error("Trial License Expired");
                            isLicenseValid = false;
                        }
                        else
                        {
                            isLicenseValid = true;
                        }
                        if (response.Result.ToString() == DEVREVOKED)
                        {
                            isDevelopmentLicense = true;
                        }
                        else
                        {
                            isDevelopmentLicense = false;
                        }

                        // update all currently loaded workflows with our license status
                        UpdateAllRunningWorkflowsWithLicenseType();

                        // The license number is only adopted after the service accepted it.
                        CurrentLicenseNumber = license;
                        if (!hascolor)
                        {
                            sc.UpdateWorkflowHost(CurrentLicenseNumber.ToString(), InstanceId.ToString(), InstanceName);
                        }
                        // The next IsLicenseValid read still returns this value until the
                        // seven-hour check is due.
                        return isLicenseValid;
                    }
                    else
                    {
                        Log.Instance.Error("Invalid License");
                    }
                }
            }
            catch (Exception ex)
            {
                // A null argument fails at the Length check and ends up here as false, like any
                // other exception.
                Log.Instance.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Pushes the development flag into every registered manager and resets each manager's
        /// StartTime to now.
        /// </summary>
        private void UpdateAllRunningWorkflowsWithLicenseType()
        {
            // update all currently loaded workflows with our license status
            foreach (SendReceiveManager orm in ReceiveManagers.Values)
            {
                orm.IsDevelopmentLicense = isDevelopmentLicense;
                orm.StartTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Set by SetLicenseNumber after acceptance and by CheckLicense before its online check.
        /// </summary>
        public string CurrentLicenseNumber { get; set; }

        /// <summary>
        /// CheckLicense replaces this with a new GUID unless the license record holds a fifth
        /// entry.
        /// </summary>
        public string InstanceId { get; set; }

        public string InstanceName
        {
            get
            {
                return Properties.Settings.Default.InstanceName;
            }
            set
            {
                Properties.Settings.Default.InstanceName = value;
                Properties.Settings.Default.Save();
                LicenseProxy.UpdateWorkflowHost(CurrentLicenseNumber.ToString(), InstanceId.ToString(), value);
            }
        }

        /// <summary>
        /// Reads IsLicenseValid, so it can start an online license check when the cache is due.
        /// </summary>
        public void ThrowErrorIfLicenseIsInvalid()
        {
            if (!IsLicenseValid)
            {
                throw new Exception("Invalid License");
            }
        }

        /// <summary>
        /// Starts at MinValue so the first IsLicenseValid read always runs CheckLicense.
        /// </summary>
        DateTime licenseNextTest = DateTime.MinValue;

        /// <summary>
        /// Runs CheckLicense at most once per seven hours. For example, a read at time T checks and
        /// sets the next check to T plus seven hours, and reads before then return the cached flag.
        /// </summary>
        public bool IsLicenseValid
        {
            get
            {
                if (licenseNextTest < DateTime.Now)
                {
                    isLicenseValid = CheckLicense();
                    licenseNextTest = DateTime.Now.AddHours(7);
                }
                return isLicenseValid;
            }
        }

        public bool IsDevelopmentLicense
        {
            get
            {
                return isDevelopmentLicense;
            }
        }

        /// <summary>
        /// Works under a lock on this host so concurrent checks do not clash over the record files.
        /// It brings the record in from the Program Files location if one is there and makes the
        /// two record copies match. It then reads the record, refreshes it online when it can, and
        /// decides from the last stored or received result value. Offline, the result stored in the
        /// record decides.
        /// </summary>
        private bool CheckLicense()
        {
            lock (this)
            {
                CreateAppdataDirectory();
                string licenselocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Landario\DravaZoIntegrationServer\ghf.prl");

                try
                {
                    // A record under Program Files (x86) replaces the common application data copy
                    // each time this runs. Any failure while copying is logged and the check goes
                    // on with whatever copy exists.
                    if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Landario\DravaZo\ghf.prl")))
                    {
                        string filename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Landario\DravaZoIntegrationServer");
                        if (!Directory.Exists(filename))
                        {
                            Directory.CreateDirectory(filename);
                        }
                        if (File.Exists(licenselocation))
                        {
                            File.Delete(licenselocation);
                        }
                        File.Copy(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Landario\DravaZo\ghf.prl"), licenselocation);
                    }
                }
                catch (Exception ex)
                {
                    Log.Instance.Error(ex, "Error shifting license from prog files");
                }

                string licenselocation2 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Landario\DravaZoIntegrationHost.ex_Url_6ydf2bfls3ryzlcurixpdffg1v4tenpui\ytr.hrl");

                // With neither copy present, both get a one-entry placeholder list, so the read
                // below finds the placeholder and the method returns false. With one copy missing,
                // the other is copied over it.
                if (!File.Exists(licenselocation))
                {
                    if (!File.Exists(licenselocation2))
                    {
                        List<string> l = new List<string>();
                        l.Add(Guid.Empty.ToString());
                        Helpers.Serialize(licenselocation, l);
                        Helpers.Serialize(licenselocation2, l);
                    }
                    else
                    {
                        File.Copy(licenselocation2, licenselocation);
                    }
                }
                else
                {
                    if (!File.Exists(licenselocation2))
                    {
                        string filename2 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Landario\DravaZo.exe_Url_6ydf2bfls3ryzlcurixpdffg1v4tenpui");
                        if (!Directory.Exists(filename2))
                        {
                            Directory.CreateDirectory(filename2);
                        }
                        File.Copy(licenselocation, licenselocation2);
                    }
                }
                List<string> license = null;
                try
                {
                    // An unreadable record is deleted and every field keeps its default below.
                    license = (List<string>)Helpers.Deserialize(licenselocation);
                }
                catch (Exception ex)
                {
                    File.Delete(licenselocation);
                }
                string licenseNumber = "";
                string lastResult = "";
                // Defaults used when the record is short. For example, a three-entry record sets
                // the license number and both times, but lastResult stays empty and InstanceId
                // stays the new GUID.
                InstanceId = Guid.NewGuid().ToString();
                DateTime lastCheckedOnline = DateTime.Now;
                DateTime remindLater = DateTime.MinValue;
                if ((license != null) && (license.Count > 0))
                {
                    licenseNumber = license[0];
                    if (license.Count > 1)
                    {
                        lastCheckedOnline = Helpers.ParseISO8601String(license[1]);
                        if (license.Count > 2)
                        {
                            remindLater = Helpers.ParseISO8601String(license[2]);
                            if (license.Count > 3)
                            {
                                lastResult = license[3];
                                if (license.Count > 4)
                                {
                                    InstanceId = license[4];
                                }
                            }
                        }
                    }
                }
                // The placeholder written above means no license, so nothing is sent to the
                // service.
                if (licenseNumber == Guid.Empty.ToString())
                {
                    //no license file? no license!
                    return false;
                }

                // Sends the version and per-workflow usage counts, then rewrites the record. Entry
                // 1 keeps its previous time, entry 2 becomes now, and the new result and instance
                // id follow. Any failure is swallowed, and lastResult keeps the value read from
                // the record.
                try
                {
                    string version = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;

                    CurrentLicenseNumber = licenseNumber;
                    LicenseService.WorkflowHostRes res = LicenseProxy.CheckWorkflowHostLicense(licenseNumber, version, InstanceId, GetWorkflowUsage());
                    Properties.Settings.Default.CurrentServerNotificationURL = res.URL; Properties.Settings.Default.Save();
                    lastResult = res.Result.ToString();
                    license = new List<string>();
                    license.Add(licenseNumber);
                    license.Add(Helpers.GetIso8601String(lastCheckedOnline));
                    license.Add(Helpers.GetIso8601String(DateTime.Now));
                    license.Add(lastResult);
                    license.Add(InstanceId);
                    File.Delete(licenselocation);
                    Helpers.Serialize(licenselocation, license);
                }
                catch (Exception ex)
                {
                    //shhhhh...wait for someone to let us know the server is out there ... slacker.
                }

                // Three listed values go on to the development flag and return true. The four
                // other listed values and any unknown value return false.
                if (lastResult == new Guid("3e70332f-b6b1-4dc2-8d29-6437d981da73").ToString())
                {
                    //standard license, do nothing
                }
                else if (lastResult == new Guid("3e70332f-b6b1-4dc2-8d29-6431b987db73").ToString())
                {
                    //trial license, do nothing.
                }
                else if (lastResult == new Guid("3e70332f-b6b7-4dc2-8d29-6a31b987db73").ToString())
                {
                    //development license, do nothing.
                }
                else if (lastResult == new Guid("3e70332f-b6b1-4dc2-8d29-6431d981da73").ToString())
                {
                    return false;
                }
                else if (lastResult == new Guid("3e70332f-b6b1-4dc2-8d29-6437d987db73").ToString())
                {
                    return false;
                }
                else if (lastResult == new Guid("3e70332f-b6b1-4dc2-8d29-6431b981db73").ToString())
                {
                    return false;
                }
                else if (lastResult == new Guid("3e70332f-b6b1-4dc2-8d29-6a31b987db73").ToString())
                {
                    return false;
                }
                else
                {
                    return false;
                }

                // Only one of the three accepted values turns on development mode; the other two
                // clear it.
                isDevelopmentLicense = (lastResult == new Guid("3e70332f-b6b7-4dc2-8d29-6a31b987db73").ToString());

                // update all currently loaded workflows with our license status
                UpdateAllRunningWorkflowsWithLicenseType();

                return true;
            }
        }
        #endregion ReceiveManager

        #region Other functions

        /// <summary>
        /// Shutdown sequence: saves runtime settings and instance counters, then raises the
        /// HostServiceStopped alert. Passing Guid.Empty as the workflow id means only alerts whose
        /// WorkflowId is Guid.Empty match it. When workflow logs are kept, they are saved last.
        /// </summary>
        internal void Close()
        {
            WorkflowRuntimeSettings.Save();
            SaveWorkflowInstanceCounters();
            ProcessAlert(AlertReason.HostServiceStopped, Guid.Empty);
            if (Properties.Settings.Default.SaveWorkflowLogs)
            {
                try
                {
                    // Drops logs for workflows that no longer exist before saving, and times the
                    // save for the debug log. Failures are logged as warnings so shutdown goes on.
                    MessageLogger.Instance.RemoveLogsForMissingWorkflows(WorkflowRuntimeSettings.Workflows.Keys.ToList());

                    Stopwatch timer = new Stopwatch();
                    timer.Start();
                    MessageLogger.Instance.Save();
                    timer.Stop();
                    Log.Instance.Debug("Workflow logs saved in " + timer.ElapsedMilliseconds.ToString() + " milliseconds");
                }
                catch (Exception ex)
                {
                    Log.Instance.Warn(ex, "Failed to save current logs.");
                }
            }
        }

        /// <summary>
        /// Copies the shared counter dictionary under its lock, so the file write happens without
        /// holding that lock. The file is written only when the number of values or any value at
        /// the same position differs from the last write. For example, last saved [3, 7] and
        /// current [3, 8] cause a write. Keys are written to the file but not compared.
        /// </summary>
        internal void SaveWorkflowInstanceCounters()
        {
            var currentCounters = new Dictionary<Guid, int>();
            lock (SystemSettings.Instance.WorkflowInstanceIdDictionary)
            {
                currentCounters = new Dictionary<Guid, int>(SystemSettings.Instance.WorkflowInstanceIdDictionary);
            }
            lock (lastSavedWorkflowInstanceCounters)
            {
                bool issaveneeded = (lastSavedWorkflowInstanceCounters.Count != currentCounters.Values.Count);
                if (!issaveneeded)
                {
                    issaveneeded = false;
                    List<int> currvals = new List<int>(currentCounters.Values);
                    for (int x = 0; x < lastSavedWorkflowInstanceCounters.Count; x++)
                    {
                        if (lastSavedWorkflowInstanceCounters[x] != currvals[x])
                        {
                            issaveneeded = true;
                            break;
                        }
                    }
                }

                if (issaveneeded)
                {
                    Helpers.SerializeNewtonSoftJSON(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Landario\DravaZoIntegrationServer\WorkflowInstanceCounters.json"), currentCounters);
                    lastSavedWorkflowInstanceCounters.Clear();
                    lastSavedWorkflowInstanceCounters.AddRange(currentCounters.Values);
                }
            }
        }

        /// <summary>
        /// The values from the last write, in the dictionary's enumeration order; it doubles as the
        /// lock for SaveWorkflowInstanceCounters.
        /// </summary>
        private List<int> lastSavedWorkflowInstanceCounters = new List<int>();

        #endregion Other functions

        #region Schedule

        /// <summary>
        /// Stores the schedule under the given key and sets HasSchedule on the workflow named by
        /// schedule.WorkflowId, if that workflow exists. It saves after leaving the lock.
        /// </summary>
        internal void AddSchedule(Guid workflowId, Schedule schedule)
        {
            lock (WorkflowRuntimeSettings.Schedules)
            {
                WorkflowRuntimeSettings.Schedules[workflowId] = schedule;
                if (WorkflowRuntimeSettings.Workflows.ContainsKey(schedule.WorkflowId))
                {
                    WorkflowRuntimeSettings.Workflows[schedule.WorkflowId].HasSchedule = schedule.IsEnabled;
                }
            }
            WorkflowRuntimeSettings.Save();
        }

        /// <summary>
        /// Returns a new list, so callers can enumerate it while schedules change.
        /// </summary>
        internal List<Schedule> GetAllSchedules()
        {
            return WorkflowRuntimeSettings.Schedules.Values.ToList();
        }

        /// <summary>
        /// Missing schedules are normal here, so they are logged at debug level and give null.
        /// </summary>
        internal Schedule GetSchedule(Guid workflowId)
        {
            if (!WorkflowRuntimeSettings.Schedules.ContainsKey(workflowId))
            {
                Log.Instance.Debug("Could not find the schedule requested " + workflowId.ToString());
                return null;
            }
            return WorkflowRuntimeSettings.Schedules[workflowId];
        }

        /// <summary>
        /// A missing schedule is logged as a warning. The settings are saved in either case, and a
        /// removed schedule also clears the workflow's HasSchedule flag.
        /// </summary>
        internal void RemoveSchedule(Guid workflowId)
        {
            if (!WorkflowRuntimeSettings.Schedules.ContainsKey(workflowId))
            {
                Log.Instance.Warn("Could not find the schedule requested for deletion " + workflowId.ToString());
            }
            else
            {
                WorkflowRuntimeSettings.Schedules.Remove(workflowId);
                if (WorkflowRuntimeSettings.Workflows.ContainsKey(workflowId))
                {
                    WorkflowRuntimeSettings.Workflows[workflowId].HasSchedule = false;
                }
            }
            WorkflowRuntimeSettings.Save();
        }

        /// <summary>
        /// The minute last evaluated, with seconds cut off, so each minute is processed once.
        /// </summary>
        DateTime ScheduleLastTested = DateTime.MinValue;

        /// <summary>
        /// Cuts the current time down to the minute and returns early if that minute was already
        /// handled. For example, calls at 10:15:05 and 10:15:40 both become 10:15:00, and the
        /// second one does nothing. It then starts each enabled schedule's stopped workflow whose
        /// RunsAtThisTime accepts that minute, and a failed start is logged while the remaining
        /// schedules are still checked.
        /// </summary>
        internal void ProcessSchedules()
        {
            if (WorkflowRuntimeSettings.Schedules.Count > 0)
            {
                lock (WorkflowRuntimeSettings.Schedules)
                {
                    DateTime dt = DateTime.Now;
                    dt = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, 0);
                    if (ScheduleLastTested == dt)
                    {
                        return;
                    }
                    ScheduleLastTested = dt;
                    bool save = false;
                    foreach (KeyValuePair<Guid, Schedule> kvp in WorkflowRuntimeSettings.Schedules)
                    {
                        Schedule schedule = kvp.Value;
                        if (schedule.IsEnabled)
                        {
                            if (WorkflowRuntimeSettings.Workflows.ContainsKey(schedule.WorkflowId))
                            {
                                Workflow workflow = WorkflowRuntimeSettings.Workflows[schedule.WorkflowId];
                                if (!workflow.IsRunning)
                                {
                                    if (schedule.RunsAtThisTime(dt))
                                    {
                                        //start workflow;
                                        schedule.LastStarted = dt;
                                        // LastStarted is set and the save is marked before Start
                                        // runs, so a start that throws still records the attempt.
                                        save = true;
                                        Log.Instance.Info("Workflow '" + workflow.Name + "' is going to be started by the scheduler.");
                                        try
                                        {
                                            Start(workflow.Id);
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.Instance.Error(ex, string.Format("The scheduler couldn't start the workflow {0}.  Continuing with the other schedules.", workflow.Id));
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // LastStarted changes are persisted only when a schedule fired.
                    if (save)
                    {
                        WorkflowRuntimeSettings.Save();
                    }
                }
            }
        }

        #endregion Schedule

        #region Alert

        /// <summary>
        /// Adds or replaces the alert under the given id, then saves after leaving the lock.
        /// </summary>
        internal void AddAlert(Guid alertId, Alert alert)
        {
            lock (WorkflowRuntimeSettings.Alerts)
            {
                WorkflowRuntimeSettings.Alerts[alertId] = alert;
            }
            WorkflowRuntimeSettings.Save();
        }

        internal List<Alert> GetAllAlerts()
        {
            return WorkflowRuntimeSettings.Alerts.Values.ToList();
        }

        internal Alert GetAlert(Guid alertId)
        {
            if (!WorkflowRuntimeSettings.Alerts.ContainsKey(alertId))
            {
                Log.Instance.Warn("Could not find the alert requested " + alertId.ToString());
                return null;
            }
            return WorkflowRuntimeSettings.Alerts[alertId];
        }

        /// <summary>
        /// A missing alert is logged as a warning; the settings are saved in either case.
        /// </summary>
        internal void RemoveAlert(Guid alertId)
        {
            if (!WorkflowRuntimeSettings.Alerts.ContainsKey(alertId))
            {
                Log.Instance.Warn("Could not find the alert requested for deletion " + alertId.ToString());
            }
            else
            {
                WorkflowRuntimeSettings.Alerts.Remove(alertId);
            }
            WorkflowRuntimeSettings.Save();
        }

        /// <summary>
        /// Returns quietly when the runtime settings or their alert table are not loaded. Otherwise
        /// each enabled alert scoped to all workflows or to this one is checked against its flag
        /// for the reason. Every match sends its own email.
        /// </summary>
        internal void ProcessAlert(AlertReason reason, Guid workflowId)
        {
            if (WorkflowRuntimeSettings == null || WorkflowRuntimeSettings.Alerts == null)
            {
                return;
            }
            if (WorkflowRuntimeSettings.Alerts.Count > 0)
            {
                lock (WorkflowRuntimeSettings.Alerts)
                {
                    foreach (KeyValuePair<Guid, Alert> kvp in WorkflowRuntimeSettings.Alerts)
                    {
                        Alert alert = kvp.Value;
                        if ((alert != null) && alert.IsEnabled)
                        {
                            if ((alert.WorkflowId == Guid.Empty) || (alert.WorkflowId == workflowId))
                            {
                                bool doSend = false;
                                // When Integration Started, on Integration Error, On Response Error, Host Service Started, Host Service Stopped
                                switch (reason)
                                {
                                    case AlertReason.Started:
                                        if (alert.AlertWhenIntegrationStarted)
                                        {
                                            doSend = true;
                                        }
                                        break;

                                    case AlertReason.Stopped:
                                        if (alert.AlertWhenIntegrationStopped)
                                        {
                                            doSend = true;
                                        }
                                        break;

                                    case AlertReason.Error:
                                        if (alert.AlertOnIntegrationError)
                                        {
                                            doSend = true;
                                        }
                                        break;

                                    case AlertReason.ResponseError:
                                        if (alert.AlertOnResponseError)
                                        {
                                            doSend = true;
                                        }
                                        break;

                                    case AlertReason.HostServiceStarted:
                                        if (alert.AlertWhenHostServiceStarted)
                                        {
                                            doSend = true;
                                        }
                                        break;

                                    case AlertReason.HostServiceStopped:
                                        if (alert.AlertWhenHostServiceStopped)
                                        {
                                            doSend = true;
                                        }
                                        break;
                                }

                                if (doSend)
                                {
                                    // Sending on a background task keeps SMTP time out of the
                                    // caller and out of the Alerts lock held by this loop. alert
                                    // is declared inside the loop, so each task captures its own
                                    // alert.
                                    Task.Run(() =>
                                    {
                                        SendAlertEmail(reason, workflowId, alert);
                                    });
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Static and run on a background task, so every failure is caught and logged rather than
        /// thrown. The workflow name comes from the shared runtime settings under the same lock
        /// ImportWorkflow holds, and an unknown id just leaves the name out of the subject.
        /// </summary>
        private static void SendAlertEmail(AlertReason reason, Guid workflowId, Alert alert)
        {
            string workflowName = "";
            lock (WorkflowRuntimeSettings.Workflows)
            {
                if (WorkflowRuntimeSettings.Workflows.ContainsKey(workflowId))
                {
                    workflowName = " for " + WorkflowRuntimeSettings.Workflows[workflowId].Name;
                }
            }
            // For example, ResponseError becomes something like "DravaZo Response Error alert for
            // <name>". For host events the " for" suffix is absent.
            string subject = "DravaZo " + Helpers.CamelCaseToText(Enum.GetName(typeof(AlertReason), reason)) + " alert" + workflowName;
            try
            {
                SmtpClient sc = new SmtpClient(alert.SmtpServer);
                if (alert.PassCredentials)
                {
                    // Credentials are set only when the alert asks for them; otherwise the client
                    // sends none of its own.
                    sc.Credentials = new NetworkCredential(alert.UserName, alert.Password);
                }
                sc.Port = alert.Port;
                sc.EnableSsl = alert.EnableSSL;
                MailMessage message = new MailMessage();
                // Every stored address becomes a recipient. A malformed one makes MailAddress
                // throw, which ends the whole send in the catch.
                foreach (string toemail in alert.ToEmailAddress)
                {
                    MailAddress m = new MailAddress(toemail);
                    message.To.Add(m);
                }
                message.From = new MailAddress(alert.FromEmailAddress);

                // Global-variable placeholders are replaced in both subject and body just before
                // sending.
                message.Subject = GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVariableValues(subject);
                message.Body = GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVariableValues(alert.EmailBody);
                message.IsBodyHtml = alert.IsEmailBodyHTML;
                sc.Send(message);
                Log.Instance.Info("Alert sent successfully: " + subject);
            }
            catch (Exception ex)
            {
                Log.Instance.Error("Error sending alert: " + subject + " - " + ex.ToString());
            }
        }

        #endregion Alert

        #region MessageLog

        /// <summary>
        /// Stores the setting under the given key. It is applied to the message logger at once only
        /// when its own WorkflowId is Guid.Empty, the entry that Instance also applies at startup.
        /// </summary>
        internal void AddLogSetting(Guid workflowId, LogSetting logSetting)
        {
            lock (WorkflowRuntimeSettings.LogSettings)
            {
                WorkflowRuntimeSettings.LogSettings[workflowId] = logSetting;
            }
            WorkflowRuntimeSettings.Save();
            if (logSetting.WorkflowId == Guid.Empty)
            {
                SetLogSetting(logSetting);
            }
        }

        /// <summary>
        /// Converts enum choices to the logger's booleans. SqlServer location gives true. Each
        /// exemption style gives an include flag and an exclude flag; for example,
        /// ExcludeSelectedActivities gives false then true, and any other style gives two falses.
        /// The variable style is compared against the same two enum members.
        /// </summary>
        private void SetLogSetting(LogSetting logSetting)
        {
            MessageLogger.Instance.SetLogSettings(logSetting.IsEnabled,
              (logSetting.LogLocation == LogLocations.SqlServer),
              logSetting.MaxRecords,
              logSetting.RecordSource,
              logSetting.RecordResponse,
              logSetting.RecordActivities,
              logSetting.RecordVariables,
              logSetting.PurgeDays,
              logSetting.ConnectionString,
              logSetting.WriteBatched,
              logSetting.PurgeTimerSeconds,
              logSetting.BatchTimerMilliseconds,
              (logSetting.ActivityExemptionStyle == LogExemptionStyles.IncludeSelectedActivities),
              (logSetting.ActivityExemptionStyle == LogExemptionStyles.ExcludeSelectedActivities),
              logSetting.IncludedActivities,
              logSetting.ExcludedActivities,
              (logSetting.VariableExemptionStyle == LogExemptionStyles.IncludeSelectedActivities),
              (logSetting.VariableExemptionStyle == LogExemptionStyles.ExcludeSelectedActivities),
              logSetting.IncludedVariables,
              logSetting.ExcludedVariables
              , logSetting.MaxMessageSize
              , logSetting.RecordVariablesPerActivity
              );
        }

        /// <summary>
        /// Returns a new list of every stored log setting.
        /// </summary>
        internal List<LogSetting> GetAllLogSetting()
        {
            return WorkflowRuntimeSettings.LogSettings.Values.ToList();
        }

        /// <summary>
        /// Missing entries are logged as warnings and give null.
        /// </summary>
        internal LogSetting GetLogSetting(Guid workflowId)
        {
            if (!WorkflowRuntimeSettings.LogSettings.ContainsKey(workflowId))
            {
                Log.Instance.Warn("Could not find the messagelog requested " + workflowId.ToString());
                return null;
            }
            return WorkflowRuntimeSettings.LogSettings[workflowId];
        }

        /// <summary>
        /// A missing entry is logged as a warning. The settings are saved in either case, and the
        /// message logger's current configuration is not changed here.
        /// </summary>
        internal void RemoveLogSetting(Guid workflowId)
        {
            if (!WorkflowRuntimeSettings.LogSettings.ContainsKey(workflowId))
            {
                Log.Instance.Warn("Could not find the messagelog requested for deletion " + workflowId.ToString());
            }
            else
            {
                WorkflowRuntimeSettings.LogSettings.Remove(workflowId);
            }
            WorkflowRuntimeSettings.Save();
        }

        #endregion MessageLog
    }
}
