/*
 * Runs the host's lifetime: Start opens the OWIN web host, migrates and loads settings, raises a
 * start alert and starts two timers, and Stop tears these down. Loading settings first moves
 * staged older user files into their current locations once, then reads message logs, workflow
 * instance counters and function settings, and runs the one-time settings upgrade. A one-second
 * timer drives schedule processing and a weekly timer rechecks the license. State lives in the
 * shared singletons (WorkflowHost, SystemSettings, MessageLogger, Settings.Default). This class
 * holds only the web host handle and the two timers.
 */
using DravaZo;
using DravaZo.Functions;
using DravaZo.GlobalVariables;
using DravaZo.Http;
using DravaZo.MessageLog;
using IntegrationHost.Server.Properties;
using IntegrationHost.Types;
using Microsoft.Owin.Hosting;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Timers;
using System.Web;

namespace IntegrationHost.Server
{
    public class WorkflowHostService
    {
        /// <summary>
        /// Handle returned by WebApp.Start. Disposing it in Stop shuts the web host down.
        /// </summary>
        private IDisposable app;
        private System.Timers.Timer scheduleTimer;
        private System.Timers.Timer licenseTimer;

        /// <summary>
        /// Start must complete before Stop is called, because Stop uses app and both timers. The
        /// web host is opened before any settings are loaded, so a port failure ends startup before
        /// any settings file is touched.
        /// </summary>
        public void Start()
        {
            Log.Instance.Info("Starting");

            // The same address is used for the OWIN start and for the permission advice below.
            string url = SharedSettings.HostUrl;

            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("Server address is: " + url);
            Console.ResetColor();
            Log.Instance.Info("Server address is: " + url);

            try
            {
                // Start OWIN host 
                app = WebApp.Start<Startup>(url: url);
            }
            catch (TargetInvocationException e)
            {
                // Only a listener failure wrapped in the TargetInvocationException gets the
                // permission advice. Every other startup error is rethrown unchanged.
                if (e.InnerException is HttpListenerException)
                {
                    // Error code 5 is the Windows access-denied code. It is matched together with
                    // the message text.
                    if (((HttpListenerException)e.InnerException).ErrorCode == 5 || //Not Admin
                        ((HttpListenerException)e.InnerException).Message == @"Access is denied")
                    {
                        if (!url.EndsWith("/"))
                        {
                            url += "/";
                        }
                        // netsh is located in the 32-bit system folder only so the message can
                        // print a full path.
                        string netshPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "netsh.exe");
                        // Builds the reservation arguments using the user name returned by
                        // HttpHelpers.GetEveryoneUserName.
                        string stringForCommandLine = $"http add urlacl url={url} user={HttpHelpers.GetEveryoneUserName()}";
                        string msg = @"We don't have permission to open up that port:(  
                    Options:
                    1. Run as administrator (or configure the service to run as an admin)
                    2. Configure address as localhost. local host can't be called from other computers but doesn't require elevation.
                    3. Use the ""netsh http add"" command in an elevated cmd window to register the port to the integration host application. 
                       e.g. " + netshPath + " " + stringForCommandLine;

                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine(msg);
                        Console.ResetColor();
                        Log.Instance.Error(msg, e);
                        Thread.Sleep(1000); //sleep while the error message gets saved to the NLog
                    }
                }

                // Rethrown in every case, so the service fails to start and the rest of Start
                // never runs.
                throw;
            }

            Log.Instance.Info("Started");
            GlobalVariables.Instance.Host();

            // Settings must be in place before the start alert is processed and before the
            // schedule timer starts calling WorkflowHost.
            LoadAndUpdateSettings();

            WorkflowHost.Instance.ProcessAlert(AlertReason.HostServiceStarted, Guid.Empty);

            // System.Timers.Timer raises Elapsed on a pool thread. The handler disables the timer
            // while it works, so ticks never overlap.
            scheduleTimer = new System.Timers.Timer(1000); //every second
            scheduleTimer.Elapsed += ScheduleTimer_Elapsed;
            scheduleTimer.AutoReset = true;
            scheduleTimer.Enabled = true;

            // 604,800,000 ms is 7 × 24 × 3,600 × 1,000, which is one week between license checks.
            licenseTimer = new System.Timers.Timer(604800000);  // 7 days.
            licenseTimer.Elapsed += LicenseTimer_Elapsed; ;
            licenseTimer.AutoReset = true;
            licenseTimer.Enabled = true;
        }

        /// <summary>
        /// Order matters here. The staged migration runs first so that migrated files and the
        /// counters JSON exist before the reads below. The function settings are loaded before the
        /// upgrade block works on them.
        /// </summary>
        private static void LoadAndUpdateSettings()
        {
            RestoreUserSettingsForNetCore();

            // Message logs load only when logs are kept. A load failure is logged as a warning,
            // and startup continues with whatever the logger already holds.
            if (Settings.Default.SaveWorkflowLogs)
            {
                try
                {
                    var sw = new Stopwatch();
                    sw.Start();
                    MessageLogger.Instance.Load();
                    sw.Stop();
                    Log.Instance.Debug("Workflow logs loaded in " + sw.ElapsedMilliseconds + " milliseconds");
                }
                catch (Exception e)
                {
                    Log.Instance.Warn(e, "Failed to load current logs.  System will continue loading anyway.");
                }
            }

            //We're storing the data in JSON in a fixed location, however since we were previously using a .dat 
            // Make sure we import the data from the .dat if its there.
            var jsonPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                            @"Landario\DravaZoIntegrationServer\WorkflowInstanceCounters.json");
            // The JSON file wins when both files exist. If neither exists, the counter dictionary
            // is left as SystemSettings already has it.
            if (File.Exists(jsonPath))
            {
                //deserialize the values and assign for use
                var workflowCounters = Helpers.DeserializeNewtonSoftJSON<Dictionary<Guid, int>>(jsonPath);
                SystemSettings.Instance.SetWorkflowInstanceIdDictionary(workflowCounters);
            }
            else//if json doesn't exist, but dat does, then load from dat
            {
                var datPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                            @"IntegrationHost.Server\WorkflowInstanceCounters.dat");
                if (File.Exists(datPath))
                {
                    // The older file is read with the general Deserialize helper and cast. A file
                    // holding any other non-null type throws InvalidCastException here, which
                    // stops startup.
                    SystemSettings.Instance.SetWorkflowInstanceIdDictionary((Dictionary<Guid, int>)Helpers.Deserialize(datPath));
                }
            }
            
            // Replaces any FunctionSettings object set during the migration step with the one Load
            // returns.
            SystemSettings.Instance.FunctionSettings = DravaZo.Functions.FunctionSettings.Load("DravaZoIntegrationServer");

            // UpgradeRequired defaults to true, so a fresh settings file runs this block once. The
            // flag is cleared and saved below.
            if (Settings.Default.UpgradeRequired)
            {
                try
                {
                    // Upgrade any settings from previous versions.
                    Settings.Default.Upgrade();
                    // Host, workflow and function settings are upgraded together, so a failure in
                    // any of them aborts startup through the rethrow below.
                    DravaZo.Workflow.Properties.Settings.Default.Upgrade();//Upgrade workflow settings

                    SystemSettings.Instance.FunctionSettings.Upgrade();
                }
                catch (Exception e)
                {
                    //Capture the exception and then throw it up a level.
                    Log.Instance.Error(e, "Failed to upgrade settings");
                    throw new Exception("Failed to upgrade settings", e);
                }

                // This is reached only when every upgrade above succeeded, so nothing is saved
                // half-upgraded.
                SystemSettings.Instance.FunctionSettings.Save();

                // Save settings
                Settings.Default.UpgradeRequired = false;
                DravaZo.Workflow.Properties.Settings.Default.Save(); //Save workflow settings
                // Saved after the flag is cleared, so the stored value is false and this block
                // does not run again at the next start.
                Settings.Default.Save();

                //When upgrading functions, it is necessary to upgrade all of the saved workflows.
                SystemSettings.Instance.FunctionSettings.UpgradeAllWorkflowsToTheCurrentVersion();
            }
        }

        /// <summary>
        /// Runs once per machine. The SharedSettings flag is set only at the very end, so any
        /// exception leaves it false and the whole import is retried on the next start. Each step
        /// copies from a staged folder under CommonApplicationData into the system profile's
        /// folders, and skips any destination that already exists.
        /// </summary>
        private static void RestoreUserSettingsForNetCore()
        {
            if (!SharedSettings.UserSettingsHaveBeenUpgradedForCore)
            {
                try
                {
                    //Before 3.2.9, .net core did not work that saved user settings were isolated on a per-version basis.  As a result, at upgrade, the user settings from the older files
                    // need to be moved into the path for the new system.  
                    // The files have been put into a temporary location temp\OldConfig\3.2.0.0\user.config


                    //3.2.0.0
                    var tempPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"landario\temp\OldConfig\3.2.0.0\user.config");
                    // Each staged user.config is copied only when it is present, into a folder
                    // created on demand. The three blocks differ only in their version folder
                    // name.
                    if (File.Exists(tempPath))
                    {
                        var configFile = @"SelteTix.ex_Url_ajtgmd550fe0lecmi0prb2phcg1uday4\3.2.0.0";
                        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"config\systemprofile\AppData\Local\Landario\" + configFile);
                        Directory.CreateDirectory(path);

                        //don't overwrite existing files, can't be sure which direction things have gone already.
                        path = Path.Combine(path, "user.config");
                        if (!File.Exists(path))
                        {
                            File.Copy(tempPath, path);
                        }
                    }

                    //3.2.9.0
                    tempPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"landario\temp\OldConfig\3.2.9.0\user.config");
                    if (File.Exists(tempPath))
                    {
                        var configFile = @"SelteTix.ex_Url_ajtgmd550fe0lecmi0prb2phcg1uday4\3.2.9.0";
                        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"config\systemprofile\AppData\Local\Landario\" + configFile);
                        Directory.CreateDirectory(path);

                        //don't overwrite existing files, can't be sure which direction things have gone already.
                        path = Path.Combine(path, "user.config");
                        if (!File.Exists(path))
                        {
                            File.Copy(tempPath, path);
                        }
                    }

                    //3.2.9.1
                    tempPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"landario\temp\OldConfig\3.2.9.1\user.config");
                    if (File.Exists(tempPath))
                    {
                        var configFile = @"SelteTix.ex_Url_ajtgmd550fe0lecmi0prb2phcg1uday4\3.2.9.1";
                        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"config\systemprofile\AppData\Local\Landario\" + configFile);
                        Directory.CreateDirectory(path);

                        //don't overwrite existing files, can't be sure which direction things have gone already.
                        path = Path.Combine(path, "user.config");
                        if (!File.Exists(path))
                        {
                            File.Copy(tempPath, path);
                        }
                    }

                    //The last file is where the file has been saved when the url header doesn't contain bad characters
                    var upgradeDatafile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"landario\temp\OldConfig\SelteTix.ex_Url_6ydf2bfls3ryzlcurixpdffg1v4tenpui\ytr.hrl");
                    // Follows the same copy-if-absent rule as the user.config blocks, applied to a
                    // single data file under a different folder.
                    if (File.Exists(upgradeDatafile))
                    {
                        var upgradeDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"config\systemprofile\AppData\Local\Landario\SelteTix.ex_Url_6ydf2bfls3ryzlcurixpdffg1v4tenpui");
                        Directory.CreateDirectory(upgradeDataPath);

                        upgradeDataPath = Path.Combine(upgradeDataPath, "ytr.hrl");
                        if (!File.Exists(upgradeDataPath)) //Don't overwrite existing files, can't be sure which direction things have gone already.
                        {
                            File.Copy(upgradeDatafile, upgradeDataPath);
                        }
                    }

                    //The Message logs need to be copied across as well.
                    var messageLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"landario\temp\OldConfig\IntegrationHost.Server");
                    // The message log folder is copied only when the destination folder does not
                    // exist yet, so an existing destination is never merged into.
                    if (Directory.Exists(messageLogPath))
                    {
                        var newPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"config\systemprofile\AppData\Roaming\IntegrationHost.Server");
                        if (!Directory.Exists(newPath))
                        {
                            Helpers.DirectoryCopy(messageLogPath, newPath, true);
                        }

                    }

                    //Other things that changed in this version. When the new version loads it will override the temp data.
                    MessageLogger.Instance.Load();
                    // Loading and then saving straight away writes the just-copied logs back
                    // through the current MessageLogger.
                    MessageLogger.Instance.Save();

                    //Workflow counters are in the same place, but are just not getting deserialized properly. So reload them if necessary.
                    var workflowCountersFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"landario\temp\OldConfig\IntegrationHost.Server\WorkflowInstanceCounters.dat");
                    if (File.Exists(workflowCountersFile))
                    {
                        // The staged .dat counters replace the in-memory dictionary and are then
                        // written to the JSON path that LoadAndUpdateSettings reads next. Because
                        // JSON is preferred there, that later read picks up these same values.
                        SystemSettings.Instance.SetWorkflowInstanceIdDictionary((Dictionary<Guid, int>)Helpers.Deserialize(workflowCountersFile));

                        //If you are here then you want the new JSON version to be saved.  We have already loaded it to memory, so just re save over the top.
                        var jsonPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Landario\DravaZoIntegrationServer\WorkflowInstanceCounters.json");
                        Helpers.SerializeNewtonSoftJSON(jsonPath, SystemSettings.Instance.WorkflowInstanceIdDictionary);
                    }

                    //Remove the temporary directory now that we are finished.
                    var temporaryDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"landario\temp\OldConfig");
                    try
                    {
                        if (Directory.Exists(temporaryDirectory))
                        {
                            // A failed deletion is only warned about; the flag below is still set,
                            // so the import still counts as done.
                            Helpers.DirectoryDelete(temporaryDirectory);
                        }
                    }
                    catch (Exception)
                    {
                        //the deleting the temporary directory failed, Which is only a minor inconvenience to the support staff.      
                        Log.Instance.Warn("failed to clean out the old settings.  Please delete the directory and restart. " + temporaryDirectory);
                    }

                    //Overwrite the function settings with blank functions, this will write the current version of the functions as the core functions
                    SystemSettings.Instance.FunctionSettings = new DravaZo.Functions.FunctionSettings();
                    SystemSettings.Instance.FunctionSettings.Save();

                    SharedSettings.UserSettingsHaveBeenUpgradedForCore = true;
                }
                catch (Exception e)
                {
                    Log.Instance.Warn("Failed to import historic settings, They will be recreated fresh.  Contact DravaZo for support.  This process will continue. " + e.ToString());
                }
            }
        }

        private void LicenseTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Disabled during the check and re-enabled in finally, so checks never overlap and
            // each one-week interval restarts when the previous check ends.
            licenseTimer.Enabled = false;
            try
            {
                var isValid = WorkflowHost.Instance.IsLicenseValid;
            }
            finally
            {
                licenseTimer.Enabled = true;
            }
        }

        private void ScheduleTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Disabling first stops a slow pass from overlapping the next tick. Re-enabling
            // restarts the one-second interval, so a pass that takes 3 s is followed by the next
            // one about 1 s after it ends.
            scheduleTimer.Enabled = false;
            try
            {
                WorkflowHost.Instance.ProcessSchedules();

                // The counters are written on each pass only when the shared flag asks for it.
                if (DravaZo.SharedSettings.SaveWorkflowInstanceCountersRegularly)
                {
                    WorkflowHost.Instance.SaveWorkflowInstanceCounters();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so that one failing pass does not stop
                // scheduling, and finally still re-enables the timer.
                DravaZo.Log.Instance.Error(ex);
            }
            finally
            {
                scheduleTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Both timers are stopped and unhooked first, so no schedule pass or license check starts
        /// while WorkflowHost closes. The web host is disposed last.
        /// </summary>
        public void Stop()
        {
            Log.Instance.Info("Stopping");

            scheduleTimer.Stop();
            scheduleTimer.Enabled = false;
            scheduleTimer.Elapsed -= ScheduleTimer_Elapsed;

            licenseTimer.Stop();
            licenseTimer.Enabled = false;
            licenseTimer.Elapsed -= LicenseTimer_Elapsed;

            //Wait for Workflows that run on their own thread to complete.
            WorkflowHost.Instance.Close();

            app.Dispose();
            Log.Instance.Info("Stopped");
        }
    }
}
