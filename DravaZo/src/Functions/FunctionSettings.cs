/*
 * Holds one application's collections of workflow component settings and stores them as JSON in a
 * versioned folder under the program data path. Load deserializes that file when it exists;
 * otherwise it builds a new instance and saves it at once, in standalone mode converting a freshly
 * upgraded legacy DravaZo.FunctionSettings. The default editor sending behaviour and default
 * receiver are kept out of the JSON; each is stored as a GUID in its own text file beside it and
 * resolved against its collection when read. ApplicationName must be set before Save or any use of
 * the two defaults, because every instance path is built from it.
 */
using System;
using System.Xml.Serialization;
using DravaZo.Functions.Settings;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.IO;
namespace DravaZo.Functions
{
    public sealed class FunctionSettings {
        /// <summary>
        /// Forms the last folder segment of every path helper that does not take a version, so
        /// changing it makes Load look in a new, empty folder.
        /// </summary>
        private const int currentSettingsVersion = 1;

        public ObservableCollection<IEditorSendingBehaviourSetting> EditorSendingBehaviourSettings { get; private set; } = new ObservableCollection<IEditorSendingBehaviourSetting>();
        public ObservableCollection<ISenderSetting> SenderSettings { get; private set; } = new ObservableCollection<ISenderSetting>();
        public ObservableCollection<IReceiverSetting> ReceiverSettings { get; private set; } = new ObservableCollection<IReceiverSetting>();
        /// <summary>
        /// Cached id of the default; Guid.Empty means none is known yet, so the getter goes back to
        /// the text file on every read while it stays empty.
        /// </summary>
        private Guid defaultEditorSendingBehaviour = Guid.Empty;
        /// <summary>
        /// Cached default receiver id, with the same Guid.Empty rule as the editor sending
        /// behaviour field.
        /// </summary>
        private Guid defaultReceiver = Guid.Empty;
        public ObservableCollection<IAutomaticSendSetting> AutomaticSenderSettings { get; private set; } = new ObservableCollection<IAutomaticSendSetting>();
        public ObservableCollection<ISourceProviderSetting> SourceProviderSettings { get; private set; } = new ObservableCollection<ISourceProviderSetting>();
        public ObservableCollection<IClientResponseDestinationSetting> ClientResponseDestinationSettings { get; private set; } = new ObservableCollection<IClientResponseDestinationSetting>();
        public ObservableCollection<IFilterSetting> FilterSettings { get; private set; } = new ObservableCollection<IFilterSetting>();
        public ObservableCollection<ITransformerSetting> TransformerSettings { get; private set; } = new ObservableCollection<ITransformerSetting>();
        public ObservableCollection<IActivitySetting> ActivitySettings { get; private set; } = new ObservableCollection<IActivitySetting>();
        public ObservableCollection<IMessageTypeSetting> MessageTypeSettings { get; private set; } = new ObservableCollection<IMessageTypeSetting>();
        /// <summary>
        /// Load uses this constructor for a fresh instance outside standalone mode; Newtonsoft.Json
        /// also uses a public parameterless constructor when deserializing.
        /// </summary>
        public FunctionSettings()
        {
        }
        [Obsolete]
        public FunctionSettings(DravaZo.FunctionSettings ofs, string applicationName)
        {
            // The default editor sending behaviour and receiver are written to files under the
            // application's folder, so its name is set before they are.
            ApplicationName = applicationName;
            // Reference assignments, so this object and the legacy one share the same collection
            // instances from here on.
            ActivitySettings = ofs.ActivitySettings;
            EditorSendingBehaviourSettings = ofs.EditorSendingBehaviourSettings;
            SenderSettings = ofs.SenderSettings;
            ReceiverSettings = ofs.ReceiverSettings;
            // Goes through the property setter, so a non-null default is written to its text file,
            // and a null one removes any existing file.
            DefaultEditorSendingBehaviour = ofs.DefaultEditorSendingBehaviour;
            DefaultReceiver = ofs.DefaultReceiver;
            AutomaticSenderSettings = ofs.AutomaticSenderSettings;
            SourceProviderSettings = ofs.SourceProviderSettings;
            ClientResponseDestinationSettings = ofs.ClientResponseDestinationSettings;
            FilterSettings = ofs.FilterSettings;
            TransformerSettings = ofs.TransformerSettings;
            ActivitySettings = ofs.ActivitySettings;
            MessageTypeSettings = ofs.MessageTypeSettings;
        }

        /// <summary>
        /// The folder is created first because the serializer is given a file path whose folder may
        /// not exist yet on a first run.
        /// </summary>
        public void Save()
        {
            EnsureSettingsDirectoryExists();
            Helpers.SerializeNewtonSoftJSON(FunctionSettingsFilePath(ApplicationName), this);
        }

        /// <summary>
        /// Directory.CreateDirectory also creates any missing parent folders, such as the landario
        /// and application levels.
        /// </summary>
        private string EnsureSettingsDirectoryExists()
        {
            string dir = FunctionSettingsDirectory(ApplicationName);
            if(!System.IO.Directory.Exists(dir))
                System.IO.Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Uses only the current version folder; files kept under older version numbers are not
        /// read.
        /// </summary>
        public static FunctionSettings Load(string applicationName)
        {
            string functionSettingsFile = FunctionSettingsFilePath(applicationName);
            if (!System.IO.File.Exists(functionSettingsFile))
            {
                if (!System.IO.File.Exists(functionSettingsFile)) //special exception when upgrading.
                {
                    Log.Instance.Info("Function Settings Created");
                    // In standalone mode the legacy settings are upgraded and saved before being
                    // converted, so the new file starts with their contents.
                    if (EnvironmentFunctions.Instance.IsStandAlone)
                    {
                        DravaZo.FunctionSettings ofs = new DravaZo.FunctionSettings();
                        ofs.Upgrade();
                        ofs.Save();
                        FunctionSettings fs = new FunctionSettings(ofs, applicationName);
                        fs.ApplicationName = applicationName;
                        // Writing the file here means the next Load for this name takes the
                        // deserialization path instead.
                        fs.Save();
                        return fs;
                    }
                    else
                    {
                        FunctionSettings fs = new FunctionSettings();
                        fs.ApplicationName = applicationName;
                        fs.Save();
                        return fs;
                    }
                }
            }
            // ApplicationName on the returned object comes from the JSON content, not from the
            // applicationName argument.
            return Helpers.DeserializeNewtonSoftJSON<FunctionSettings>(functionSettingsFile);
        }
        public static string FunctionSettingsDirectory(string applicationName)
        {
            return FunctionSettingsDirectory(applicationName, currentSettingsVersion);
        }
        public static string FunctionSettingsDirectory(string applicationName, int version)
        {
            // For application "App" and version 1 this gives landario/App/Settings/1 (with the
            // platform separator) under ProgramDataPath.
            string relativeDirectory = string.Format("landario{0}{1}{2}Settings{3}{4}", System.IO.Path.DirectorySeparatorChar, applicationName, System.IO.Path.DirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar, version.ToString());
            return System.IO.Path.Combine(EnvironmentFunctions.Instance.ProgramDataPath, relativeDirectory);
        }
        public static string FunctionSettingsFilePath(string applicationName)
        {
            return FunctionSettingsFilePath(applicationName, currentSettingsVersion);
        }
        public static string FunctionSettingsFilePath(string applicationName, int version)
        {
            return FunctionSettingsFilePath(applicationName, version, "FunctionSettings.json");
        }
        /// <summary>
        /// For "App", version 1 and "DefaultReceiver.txt" this gives
        /// ProgramDataPath/landario/App/Settings/1/DefaultReceiver.txt.
        /// </summary>
        public static string FunctionSettingsFilePath(string applicationName, int version, string fileName)
        {
            return System.IO.Path.Combine(FunctionSettingsDirectory(applicationName, version), fileName);
        }

        /// <summary>
        /// Serialized into the JSON; Save and the default properties build their paths from it.
        /// </summary>
        public string ApplicationName { get; set; }
        
        [JsonIgnore]
        public IEditorSendingBehaviourSetting DefaultEditorSendingBehaviour
        {
            get
            {
                // The file is read only while no id is cached; new Guid throws FormatException if
                // the file holds text that is not a GUID.
                if(defaultEditorSendingBehaviour == Guid.Empty)
                {
                    string filename = FunctionSettingsFilePath(ApplicationName, currentSettingsVersion, "DefaultEditorSendingBehaviour.txt");
                    if(File.Exists(filename))
                        defaultEditorSendingBehaviour = new Guid(File.ReadAllText(filename));
                    else
                        return null;
                }
                // Linear search by id; if no setting has that id any more, null is returned while
                // the cached id and the file stay as they are.
                foreach (IEditorSendingBehaviourSetting seb in EditorSendingBehaviourSettings)
                {
                    if (seb.Id == defaultEditorSendingBehaviour)
                        return seb;
                }
                return null;
            }
            set
            {
                
                // Only a changed id or a null value touches the disk, so setting the same default
                // twice writes once. A null value always clears the cache and deletes the file
                // when present.
                if(value == null || defaultEditorSendingBehaviour != value.Id)
                {
                    // File.WriteAllText does not create folders, so the settings folder has to
                    // exist before the write below.
                    EnsureSettingsDirectoryExists();
                    string filename = FunctionSettingsFilePath(ApplicationName, currentSettingsVersion, "DefaultEditorSendingBehaviour.txt");
                    if(value == null)
                    {
                        defaultEditorSendingBehaviour = Guid.Empty;
                        if(File.Exists(filename))
                            File.Delete(filename);
                    }
                    else
                    {
                        defaultEditorSendingBehaviour = value.Id;
                        File.WriteAllText(filename, value.Id.ToString());
                    }
                }
            }
        }
        [JsonIgnore]
        public IReceiverSetting DefaultReceiver
        {
            get
            {
                // Same lookup as DefaultEditorSendingBehaviour: the id is read from
                // DefaultReceiver.txt while uncached, then matched against ReceiverSettings.
                if(defaultReceiver == Guid.Empty)
                {
                    string filename = FunctionSettingsFilePath(ApplicationName, currentSettingsVersion, "DefaultReceiver.txt");
                    if(File.Exists(filename))
                        defaultReceiver = new Guid(File.ReadAllText(filename));
                    else
                        return null;

                }
                foreach (IReceiverSetting receiverSetting in ReceiverSettings)
                {
                    if (receiverSetting.Id == defaultReceiver)
                        return receiverSetting;
                }
                return null;
            }
            set
            {
                // Same write rule as DefaultEditorSendingBehaviour: unchanged ids skip the disk,
                // and null clears the cache and deletes DefaultReceiver.txt.
                if(value == null || defaultReceiver != value.Id)
                {
                    EnsureSettingsDirectoryExists();
                    string filename = FunctionSettingsFilePath(ApplicationName, currentSettingsVersion, "DefaultReceiver.txt");
                    if(value == null)
                    {
                        defaultReceiver = Guid.Empty;
                        if(File.Exists(filename))
                            File.Delete(filename);
                    }
                    else
                    {
                        defaultReceiver = value.Id;
                        File.WriteAllText(filename, value.Id.ToString());
                    }

                }
            }
        }

        /// <summary>
        /// Has an empty body, so calling it changes nothing.
        /// </summary>
        public void Upgrade()
        {
            //nothing
        }

        /// <summary>
        /// Works on SystemSettings.Instance.FunctionSettings rather than on this instance. It
        /// upgrades the receiver, activity, filter, message type, sender, transformer and editor
        /// sending behaviour settings; the automatic sender, source provider and client response
        /// destination collections are left as they are.
        /// </summary>
        public void UpgradeAllWorkflowsToTheCurrentVersion()
        {
            foreach(IReceiverSetting setting in SystemSettings.Instance.FunctionSettings.ReceiverSettings)
            {
                setting.Upgrade();
            }

            foreach(IActivitySetting setting in SystemSettings.Instance.FunctionSettings.ActivitySettings)
            {
                setting.Upgrade();
            }

            foreach(IFilterSetting setting in SystemSettings.Instance.FunctionSettings.FilterSettings)
            {
                setting.Upgrade();
            }

            foreach(IMessageTypeSetting setting in SystemSettings.Instance.FunctionSettings.MessageTypeSettings)
            {
                setting.Upgrade();
            }

            foreach(ISenderSetting setting in SystemSettings.Instance.FunctionSettings.SenderSettings)
            {
                setting.Upgrade();
            }

            foreach(ITransformerSetting setting in SystemSettings.Instance.FunctionSettings.TransformerSettings)
            {
                setting.Upgrade();
            }

            foreach(IEditorSendingBehaviourSetting setting in SystemSettings.Instance.FunctionSettings.EditorSendingBehaviourSettings)
            {
                setting.Upgrade();
            }
            // Saves that shared instance under its own ApplicationName so the upgraded settings
            // persist.
            SystemSettings.Instance.FunctionSettings.Save();
        }
    }
}
