/*
 * Stores the workflow runtime settings (workflows, alerts, schedules and log settings, each keyed
 * by Guid) in a JSON file under CommonApplicationData. The obsolete ApplicationSettingsBase class
 * is kept only as the source for the first-run conversion. Load returns the deserialized JSON when
 * the file exists. Otherwise it upgrades and saves the legacy settings, wraps their dictionaries
 * in a WorkflowRuntimeSettings2, sets ApplicationName and writes the JSON. Save and Load use the
 * same path helpers, so the folder depends on applicationName and currentSettingsVersion.
 */
using DravaZo;
using DravaZo.Workflow;
using IntegrationHost.Server.Properties;
using IntegrationHost.Types;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;

namespace IntegrationHost.Server
{
    /// <summary>
    /// It is really difficult to impliment getValue and setValue for the settings from the Settings.Designer.cs and simply handle the issue because we are using the debugger.
    /// So, if lets just write this our simply and handle it.  Note - you will need to manually modify the settings to get them working.
    /// </summary>
    public sealed class WorkflowRuntimeSettings2
    {
        public Dictionary<Guid, Types.Workflow> Workflows { get; private set; } = new Dictionary<Guid, Types.Workflow>();

        public Dictionary<Guid, Alert> Alerts { get; private set; } = new Dictionary<Guid, Alert>();

        public Dictionary<Guid, Schedule> Schedules = new Dictionary<Guid, Schedule>();

        public Dictionary<Guid, LogSetting> LogSettings { get; private set; } = new Dictionary<Guid, LogSetting>();

        /// <summary>
        /// Neither constructor sets this, yet Save builds its folder from it, so it must be set
        /// before Save is called. Load sets it on the first run, and the JSON file restores it
        /// after that.
        /// </summary>
        public string ApplicationName { get; set; }
        public bool UpgradeRequired { get; set; }


        public WorkflowRuntimeSettings2() { } //Precessable for Json reading from disk.

        /// <summary>
        /// Takes the legacy dictionaries by reference, so the new object and the legacy settings
        /// share the same instances. ApplicationName is left for the caller to set.
        /// </summary>
        public WorkflowRuntimeSettings2(WorkflowRuntimeSettings legacySettings)
        {
            Workflows = legacySettings.Workflows;
            Alerts = legacySettings.Alerts;
            Schedules = legacySettings.Schedules;
            LogSettings = legacySettings.LogSettings;
            UpgradeRequired = legacySettings.UpgradeRequired;
        }

        private string savingSettingsLock = "";
        /// <summary>
        /// Selects the version folder used by the one-argument path helpers. Raising it moves Load
        /// and Save to a new folder, where Load finds no file and takes the first-run path.
        /// </summary>
        private const int currentSettingsVersion = 1;

        public void Save()
        {
            // Creates the folder first so that the JSON helper can write the file into it.
            string folder = SettingsDirectory(ApplicationName);
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            lock (savingSettingsLock)
            {
                Helpers.SerializeNewtonSoftJSON(SettingsFilePath(ApplicationName), this);
            }
        }

        public static WorkflowRuntimeSettings2 Load(string applicationName)
        {
            var filepath = SettingsFilePath(applicationName);
            // This is the first run, when no JSON file exists. The legacy settings are upgraded
            // from any earlier version and saved before their dictionaries are taken over.
            if (!File.Exists(filepath) && !File.Exists(filepath))
            {
                DravaZo.Log.Instance.Info("Workflow Runtime Settings Created");
                // This is a first time run, return default settings.

                //Legacy Settings
                var workflowRuntimeSettings = new WorkflowRuntimeSettings();
                workflowRuntimeSettings.Upgrade();
                workflowRuntimeSettings.Save();

                var settings = new WorkflowRuntimeSettings2(workflowRuntimeSettings)
                {
                    ApplicationName = applicationName
                };

                settings.Save();

                return settings;
            }

            // Every later call reads the JSON directly and never consults the legacy settings
            // again.
            return Helpers.DeserializeNewtonSoftJSON<WorkflowRuntimeSettings2>(filepath);
        }

        public void Upgrade()
        {
        }

        public static string SettingsDirectory(string applicationName)
        {
            return SettingsDirectory(applicationName, currentSettingsVersion);
        }
        public static string SettingsDirectory(string applicationName, int version)
        {
            // For example, applicationName App with version 1 gives a folder ending in
            // App\Settings\1 under CommonApplicationData. SettingsFilePath then adds
            // WorkflowSettings.json.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"landario\" + applicationName + @"\Settings\" + version);
        }
        /// <summary>
        /// Path to HL7 Routers settings.
        /// </summary>
        public static string SettingsFilePath(string applicationName)
        {
            return SettingsFilePath(applicationName, currentSettingsVersion);
        }

        public static string SettingsFilePath(string applicationName, int version)
        {
            return Path.Combine(SettingsDirectory(applicationName, version), @"WorkflowSettings.json"); //Stay with the old name for now
        }
    }


    /// <summary>
    /// Each dictionary is stored through the ApplicationSettingsBase indexer under its property
    /// name, using binary serialization.
    /// </summary>
    [Obsolete("WorkflowRuntimeSettings is deprecated, please use WorkflowRuntimeSettings2 instead.")]
    public sealed class WorkflowRuntimeSettings : ApplicationSettingsBase
    {
        private int settingsVersion = 1;

        [UserScopedSetting()]
        [SettingsSerializeAs(SettingsSerializeAs.Binary)]
        public int SettingsVersion
        {
            get {return this.settingsVersion;}
            set { this.settingsVersion=value;}
        }

        [UserScopedSetting()]
        [SettingsSerializeAs(SettingsSerializeAs.Binary)]
        [DefaultSettingValue("")]
        public global::System.Collections.Generic.Dictionary<global::System.Guid, Types.Workflow> Workflows
        {
            get
            {
                return ((global::System.Collections.Generic.Dictionary<global::System.Guid, Types.Workflow>)(this["Workflows"]));
            }
            set
            {
                this["Workflows"] = value;
            }
        }

        [UserScopedSetting()]
        [SettingsSerializeAs(SettingsSerializeAs.Binary)]
        [DefaultSettingValue("")]
        public global::System.Collections.Generic.Dictionary<global::System.Guid, Alert> Alerts
        {
            get
            {
                return ((global::System.Collections.Generic.Dictionary<global::System.Guid, Alert>)(this["Alerts"]));
            }
            set
            {
                this["Alerts"] = value;
            }
        }

        [UserScopedSetting()]
        [SettingsSerializeAs(SettingsSerializeAs.Binary)]
        [DefaultSettingValue("")]
        public global::System.Collections.Generic.Dictionary<global::System.Guid, Schedule> Schedules
        {
            get
            {
                return ((global::System.Collections.Generic.Dictionary<global::System.Guid, Schedule>)(this["Schedules"]));
            }
            set
            {
                this["Schedules"] = value;
            }
        }

        [UserScopedSetting()]
        [SettingsSerializeAs(SettingsSerializeAs.Binary)]
        [DefaultSettingValue("")]
        public global::System.Collections.Generic.Dictionary<global::System.Guid, LogSetting> LogSettings
        {
            get
            {
                return ((global::System.Collections.Generic.Dictionary<global::System.Guid, LogSetting>)(this["LogSettings"]));
            }
            set
            {
                this["LogSettings"] = value;
            }
        }

        /// <summary>
        /// Defaults to true until a saved value replaces it.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UpgradeRequired
        {
            get
            {
                return ((bool)(this["UpgradeRequired"]));
            }
            set
            {
                this["UpgradeRequired"] = value;
            }
        }
    }
}
