/*
 * Keeps the process's named global variables. The definitions are saved as a JSON list under
 * ProgramDataPath, and each value lives in a text file, in the database through MessageLogger, or
 * in an Azure Key Vault secret. Instance is a lazily created singleton, and Host must be called on
 * it to load the saved definitions; until any definition exists, lookups report no variable. Reads
 * go through a case-insensitive in-memory copy when a definition asks for caching. Writes update
 * that copy and reach storage only when the value changed.
 * ReplaceVariablePlaceHoldersWithGlobalVariableValues swaps ${name} placeholders in text for
 * current values.
 */
namespace DravaZo.GlobalVariables
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Azure.Core;
    using Azure.Identity;
    using Azure.Security.KeyVault.Secrets;
    using DravaZo.Functions;
    using DravaZo.MessageLog;
    using Newtonsoft.Json;

    public sealed class GlobalVariables
    {
        /// <summary>
        /// Static initializers run when the class is first touched and read
        /// EnvironmentFunctions.Instance, so SetInstance must already have been called or type
        /// initialization fails. The string also serves as the lock object for every file read and
        /// write.
        /// </summary>
        private static string fileStoragePath = Path.Combine(EnvironmentFunctions.Instance.ProgramDataPath, string.Format(@"Landario{0}GlobalVariables{0}", Path.DirectorySeparatorChar));
        private static volatile GlobalVariables instance;
        /// <summary>
        /// Guards only the creation of the singleton.
        /// </summary>
        private static object syncRoot = new Object();

        /// <summary>
        /// Set by Host; no member of this class reads it.
        /// </summary>
        private bool isHosted = false;
        /// <summary>
        /// Definitions file, in a SharedSettings folder beside the value files' folder.
        /// </summary>
        private string settingPath = Path.Combine(EnvironmentFunctions.Instance.ProgramDataPath, string.Format(@"Landario{0}SharedSettings{0}GlobalVariables.json", Path.DirectorySeparatorChar));

        private GlobalVariables()
        {
        }

        public static GlobalVariables Instance
        {
            get
            {
                // Double-checked locking: the volatile field lets later callers skip the lock once
                // the instance exists.
                if (instance == null)
                {
                    lock(syncRoot)
                    {
                        if(instance == null)
                        {
                            // These run only inside the lock on first creation, so the dictionaries
                            // are created once, before the instance is published; both ignore case,
                            // so "Key" and "KEY" are the same variable.
                            EnsureDirectoryExists();
                            instance = new GlobalVariables
                            {
                                VariableDictionary = new Dictionary<string, GlobalVariable>(StringComparer.InvariantCultureIgnoreCase),
                                InMemoryValues = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
                            };
                        }
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// Loads through the singleton field, so call it on Instance. A second call overwrites
        /// entries of the same name but removes none.
        /// </summary>
        public void Host()
        {
            isHosted = true;
            instance.LoadGlobalVariables();
        }

        /// <summary>
        /// Checked first by IsGlobalVariable, GetValue and SetValueIfGlobalVariable, so while it is
        /// false every name is treated as unknown.
        /// </summary>
        public bool HasVariables { get; private set; }

        private Dictionary<string, GlobalVariable> VariableDictionary { get;  set; }
        private Dictionary<string, string> InMemoryValues { get; set; }

        private void LoadGlobalVariables()
        {
            Log.Instance.Debug($"Global variable will be loaded from - {settingPath}");
            if (File.Exists(settingPath))
            {
                // Names ignore case, so a later entry such as "KEY" replaces an earlier "Key". An
                // empty list leaves HasVariables as it was.
                var variables = Helpers.DeserializeNewtonSoftJSON<List<GlobalVariable>>(settingPath);
                foreach (var item in variables)
                {
                    VariableDictionary[item.Name] = item;
                    Log.Instance.Debug("Global variable loaded - " + item.Name);
                }

                if(variables.Count > 0)
                {
                    HasVariables = true;
                }
                else
                {
                    Log.Instance.Debug($"No Global variables found.");
                }

                

            }
            else
            {
                HasVariables = false;
                Log.Instance.Debug($"Global path not found - {settingPath}");
            }
        }

        /// <summary>
        /// Saves definitions only, never values. The directory is created first so the first save
        /// also works.
        /// </summary>
        private void SaveGlobalVariables()
        {
            var list = this.ListGlobalVariableDefinitions();
            Directory.CreateDirectory(Path.GetDirectoryName(settingPath));
            Helpers.SerializeNewtonSoftJSON(settingPath, list);
        }

        public List<GlobalVariable> ListGlobalVariableDefinitions()
        {
            return VariableDictionary.Values.ToList();
        }

        public GlobalVariable GetVariableDefinition(string name)
        {
            // Lookup ignores case; an unknown name gives null.
            if (VariableDictionary.ContainsKey(name))
            {
                return VariableDictionary[name];
            }
            return null;
        }

        public void AddOrEditGlobalVariableDefinition(string name, StorageLocations storageLocation, bool cache, string value)
        {
            // The new definition replaces any old one completely, taking its storage and cache
            // flag from the arguments.
            var newGlobalVariable = new GlobalVariable(name, storageLocation, cache);
            GlobalVariable oldGlobalVariable = null;
            // The previous definition is kept so a switch of storage, such as away from the vault,
            // can still drop its cached value.
            if (VariableDictionary.ContainsKey(name))
            {
                oldGlobalVariable = VariableDictionary[name];
            }
          
            VariableDictionary[name] = newGlobalVariable;
            // Must be set before the value is stored, or SetValueIfGlobalVariable would return
            // early on the first definition.
            HasVariables = true;
            // Vault values are never written by this class, so only the cached copy is cleared and
            // the next read goes back to the vault. A switch of storage clears it too, so the value
            // given is stored in the new place even when it equals the cached one.
            if (storageLocation == StorageLocations.AzureVault || oldGlobalVariable != null && oldGlobalVariable.StorageLocation != storageLocation)
            {
                lock (InMemoryValues)
                {
                    if (InMemoryValues.ContainsKey(name))
                    {
                        InMemoryValues.Remove(name);
                    }
                }
            }

            if (storageLocation != StorageLocations.AzureVault)
            {
                // Stores through the same path as any write, so a value equal to the cached copy
                // is not written again.
                SetValueIfGlobalVariable(name, value);
            }

            // Persists the definitions after the value has been stored.
            SaveGlobalVariables();
        }

        public void RemoveGlobalVariableDefinition(string name)
        {
            // Only the definition goes; the stored value and any cached copy stay where they are.
            if (VariableDictionary.ContainsKey(name))
            {
                VariableDictionary.Remove(name);
                SaveGlobalVariables();
            }

            // Checked even when the name was unknown, so the flag drops once no definition is
            // left.
            if (VariableDictionary.Count == 0)
            {
                HasVariables = false;
            }
        }

        public bool IsGlobalVariable(string variableName)
        {
            // True only when the name has a definition, ignoring case.
            if (!HasVariables)
            {
                return false;
            }

            if (!VariableDictionary.ContainsKey(variableName))
            {
                return false;
            }

            return true;
        }

        public string GetValue(string variableName)
        {
            // Unknown names throw KeyNotFoundException, unlike IsGlobalVariable, which returns
            // false.
            if(!HasVariables)
            {
                throw new KeyNotFoundException("Cannot find the global variable " + variableName);
            }

            if (!VariableDictionary.ContainsKey(variableName))
            {
                throw new KeyNotFoundException("Cannot find the global variable " + variableName);
            }

            var global = VariableDictionary[variableName];
            // The cached copy is used only when the definition asks for caching. Values are stored
            // in memory either way, so a variable without caching is fetched from storage on each
            // read.
            if (global.Cache)
            {
                lock (InMemoryValues)
                {
                    if (InMemoryValues.ContainsKey(variableName))
                    {
                        return InMemoryValues[variableName];
                    }
                }
            }

            switch (global.StorageLocation)
            {
                case StorageLocations.File:
                    // The file is named as the definition is, whatever the case of the name asked for.
                    var value = GetSettingFromFile(global.Name);
                    lock (InMemoryValues)
                    {
                        // A missing value file gives null, which is cached and returned.
                        InMemoryValues[variableName] = value;
                    }
                    return value;
                case StorageLocations.Database:
                    // The database is queried with the name as asked for, not as defined.
                    value = MessageLogger.Instance.GlobalVariableGet(variableName);
                    lock (InMemoryValues)
                    {
                        InMemoryValues[variableName] = value;
                    }
                    return value;
                case StorageLocations.AzureVault:
                    var result = GetSettingFromVault(variableName);
                    // Vault failures come back as text beginning with this prefix. They are
                    // returned to the caller as the value but not cached, so the next read tries
                    // the vault again.
                    if (!result.StartsWith("Failed to get secret from vault", StringComparison.Ordinal))
                    {
                        lock (InMemoryValues)
                        {
                            InMemoryValues[variableName] = result;
                        }
                    }
                    return result;
                default:
                    throw new NotImplementedException("Invalid global variable storage type");
            }
        }

        /// <summary>
        /// Unknown names, or no definitions at all, make this a no-op.
        /// </summary>
        public void SetValueIfGlobalVariable(string variableName, string value)
        {
            if (!HasVariables)
            {
                return;
            }

            if (!VariableDictionary.ContainsKey(variableName))
            {
                return;
            }

            var global = VariableDictionary[variableName];
            // The lock is held through the storage write, so writes to different variables run one
            // at a time, including file retries.
            lock (InMemoryValues)
            {
                // Only save if it changed
                if(!InMemoryValues.ContainsKey(variableName) || InMemoryValues[variableName] != value)
                {
                    InMemoryValues[variableName] = value;
                    switch (global.StorageLocation)
                    {
                        case StorageLocations.AzureVault:
                            // Nothing to do
                            break;
                        case StorageLocations.File:
                            // The file takes the definition's spelling of the name, while the
                            // database takes the caller's spelling.
                            SetSetting(global.Name, value);
                            break;
                        case StorageLocations.Database:
                            MessageLogger.Instance.GlobalVariableSet(variableName, value);
                            break;
                        default:
                            throw new NotImplementedException("Invalid global variable storage type");
                    }
                }
            }
        }

        /// <summary>
        /// With Server defined as "db1", "host=${Server}" becomes "host=db1". Undefined names and
        /// null values leave their placeholders in place.
        /// </summary>
        public string ReplaceVariablePlaceHoldersWithGlobalVariableValues(string value)
        {
            foreach (var globalVariable in FunctionHelpers.GetListOfVariablesInText(value))
            {
                if (instance.IsGlobalVariable(globalVariable))
                {
                    string newValue = Instance.GetValue(globalVariable);
                    if (newValue != null)
                    {
                        value = value.Replace("${" + globalVariable + "}", newValue);
                    }
                }
            }

            return value;
        }

        private static string GetSettingFromFile(string name)
        {
            // Shares the path-string lock with SetSetting, so a read never overlaps a write of
            // these files.
            lock (fileStoragePath)
            {
                var filePath = GetFilePath(name);
                string value = null;
                if (File.Exists(filePath))
                {
                    value = File.ReadAllText(filePath);
                }

                return value;
            }
        }

        /// <summary>
        /// Failures never throw from here; they come back as text that GetValue checks by its
        /// prefix.
        /// </summary>
        private static string GetSettingFromVault(string name)
        {
            // A new client per read, with the vault address from SharedSettings. Passing false
            // excludes interactive browser sign-in from DefaultAzureCredential.
            var client = new SecretClient(new Uri(SharedSettings.AzureVaultUrl), new DefaultAzureCredential(false));

            try
            {
                var secretResponse = client.GetSecret(name);
                if (secretResponse == null || secretResponse.Value == null)
                {
                    return $"Failed to get secret from vault: Secret for '{name}' is not readable.  It must be text.";
                }

                // The secret's string value; an exception instead yields its message inside the
                // failure text.
                return secretResponse.Value.Value;

            }
            catch (Exception ie)
            {
                Log.Instance.Error($"Failed to get secret from vault '{name}'");
                return $"Failed to get secret from vault '{name}': {ie.Message}";

            }

        }

        private static string GetFilePath(string name)
        {
            // The variable name becomes the file name, so "Key" maps to Key.txt in the storage
            // folder.
            return Path.Combine(fileStoragePath, name + ".txt");
        }

        private static void SetSetting(string name, string value)
        {
            lock (fileStoragePath)
            {
                try
                {
                    // Up to four attempts on IOException, sleeping 10, 50 and 140 ms between them;
                    // a fourth failure propagates. Other exceptions are not retried.
                    File.WriteAllText(GetFilePath(name), value);
                } catch(IOException ioe)
                {
                    Thread.Sleep(10);
                    try
                    {
                        File.WriteAllText(GetFilePath(name), value);
                    }
                    catch (IOException ioe2)
                    {
                        Thread.Sleep(50);
                        try
                        {
                            File.WriteAllText(GetFilePath(name), value);
                        }
                        catch (IOException ioe3)
                        {
                            Thread.Sleep(140);
                            File.WriteAllText(GetFilePath(name), value);
                        }
                    }
                }
            }
        }
            
        private static void EnsureDirectoryExists()
        {
            // Called only inside the singleton's creation, so the folder exists before any value
            // file is read or written.
            if (!Directory.Exists(fileStoragePath))
            {
                Directory.CreateDirectory(fileStoragePath);
            }
        }
    }

    /// <summary>
    /// A definition only: name, storage place and cache flag. It is the item type of the saved JSON
    /// list, and no value is held in it.
    /// </summary>
    public class GlobalVariable
    {
        public GlobalVariable(string name, StorageLocations storageLocation, bool cache)
        {
            Name = name;
            StorageLocation = storageLocation;
            Cache = cache;
        }

        public string Name { get; set; }

        public StorageLocations StorageLocation { get; set; }

        public bool Cache { get; set; }
    }
}
