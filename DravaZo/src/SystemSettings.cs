/*
 * Process-wide settings singleton. It holds the loaded function settings, read-only mode and the
 * workflow instance id map, and it picks send and source-provider connections by id. It also finds
 * custom transformer and activity types in the Custom Libraries folder next to the executing
 * assembly. Creating the instance hooks assembly resolution, so types from that folder can be
 * loaded by name. Discovery results are cached on the first call.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System;
using DravaZo.Functions;
using DravaZo.Integrations;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Transformers;
using System.IO;
using System.Reflection;
namespace DravaZo;
public sealed class SystemSettings
{
    static volatile SystemSettings instance;
    static readonly object syncRoot = new();

    private SystemSettings()
    {
        // Custom activities and transformers are named by assembly-qualified type names, and
        // their assemblies are in the Custom Libraries folder, where the runtime does not look.
        AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
        {
            // Maps a requested assembly to a file by simple name; for example, "Extras,
            // Version=..., Culture=neutral" becomes "<assembly folder>\Custom
            // Libraries\Extras.dll". Returning null lets resolution fail as normal when no such
            // file exists.
            var file = CustomLibrariesDirectory + new AssemblyName(args.Name).Name + ".dll";
            return File.Exists(file) ? Assembly.LoadFrom(file) : null;
        };
    }

    static string CustomLibrariesDirectory => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Custom Libraries\\";

    public static SystemSettings Instance
    {
        get
        {
            if (instance == null)
            {
                lock (syncRoot)
                {
                    if (instance == null)
                    {
                        // The dictionary starts empty here and can later be replaced whole through
                        // SetWorkflowInstanceIdDictionary.
                        instance = new SystemSettings { WorkflowInstanceIdDictionary = new Dictionary<Guid, int>() };
                    }
                }
            }
            return instance;
        }
    }

    public Functions.FunctionSettings FunctionSettings { get; set; }

    public IAutomaticSendSetting GetAutomaticSendConnectionBySendConnection(IEditorSendingBehaviourSetting setting)
    {
        if (setting == null)
        {
            throw new ArgumentNullException(nameof(setting));
        }

        return GetAutomaticSendConnectionById(setting.AutomaticSendSettings);
    }

    /// <summary>
    /// Returns the setting whose Id matches. An unknown id falls back to the first configured
    /// connection, and only a missing or empty list throws.
    /// </summary>
    public IAutomaticSendSetting GetAutomaticSendConnectionById(Guid id)
    {
        if (FunctionSettings != null && FunctionSettings.AutomaticSenderSettings is { Count: > 0 })
        {
            foreach (var automaticSendSetting in FunctionSettings.AutomaticSenderSettings)
            {
                if (id == automaticSendSetting.Id)
                {
                    return automaticSendSetting;
                }
            }
            return FunctionSettings.AutomaticSenderSettings[0];
        }
        throw new Exception("Cannot continue without any Automatic Send connections");
    }

    public ISourceProviderSetting GetSourceProviderBySendConnection(IEditorSendingBehaviourSetting setting)
    {
        if (setting == null)
        {
            throw new ArgumentNullException(nameof(setting));
        }

        return GetSourceProviderById(setting.SourceProviderSettings);
    }

    /// <summary>
    /// Same lookup as for automatic send connections: an exact Id match, else the first source
    /// provider, else an exception when none are configured.
    /// </summary>
    public ISourceProviderSetting GetSourceProviderById(Guid id)
    {
        if (FunctionSettings != null && FunctionSettings.SourceProviderSettings is { Count: > 0 })
        {
            foreach (var sourceProviderSetting in FunctionSettings.SourceProviderSettings)
            {
                if (id == sourceProviderSetting.Id)
                {
                    return sourceProviderSetting;
                }
            }
            return FunctionSettings.SourceProviderSettings[0];
        }
        throw new Exception("Cannot continue without any Source Provider connections");
    }

    public bool ReadOnlyMode { get; set; }
    public bool NotReadOnlyMode => !ReadOnlyMode;

    public Dictionary<Guid, int> WorkflowInstanceIdDictionary { get; private set; }

    public void SetWorkflowInstanceIdDictionary(Dictionary<Guid, int> settings)
    {
        // Keeps the caller's dictionary itself, so later changes the caller makes show through
        // here.
        WorkflowInstanceIdDictionary = settings;
    }
    List<TransformerType> customTransformerTypes;
    List<Type> customActivityTypes;

    /// <summary>
    /// Scans once and then returns the cached list, so libraries added to the folder afterwards are
    /// not seen by this instance.
    /// </summary>
    public IEnumerable<TransformerType> GetCustomTransformerTypes()
    {
        if (customTransformerTypes != null)
        {
            return instance.customTransformerTypes;
        }
        else
        {
            customTransformerTypes = new List<TransformerType>();
            foreach (var type in GetImplementationsOfInterfaceFromCustomLibs(typeof(ICustomTransformer)))
            {
                string name = type.Name;
                // The display name comes from a DisplayNameAttribute on the type or a base class;
                // for example, [DisplayName("Trim Spaces")] shows as "Trim Spaces". Without one
                // the class name is used.
                var ctAttribute = type.GetCustomAttributes(typeof(DisplayNameAttribute), true).FirstOrDefault() as DisplayNameAttribute;
                if (ctAttribute == null)
                {
                    name = type.Name;
                }
                else
                {
                    name = ctAttribute.DisplayName;
                }
                customTransformerTypes.Add(new TransformerType(type, name));
            }

            return Instance.customTransformerTypes;
        }
    }

    /// <summary>
    /// Cached like the transformer list, but the types are returned without any display names.
    /// </summary>
    internal IEnumerable<Type> GetCustomActivityTypes()
    {
        if (customActivityTypes != null)
        {
            return instance.customActivityTypes;
        }

        else
        {
            Instance.customActivityTypes = GetImplementationsOfInterfaceFromCustomLibs(typeof(ICustomActivity));
            return Instance.customActivityTypes;
        }
    }

    static List<Type> GetImplementationsOfInterfaceFromCustomLibs(Type interfaceType)
    {
        var implementationTypes = new List<Type>();
        var directoryPath = CustomLibrariesDirectory;
        Log.Instance.Debug("Searching for Custom Libraries in " + directoryPath);
        var directory = new DirectoryInfo(directoryPath);
        // A missing folder yields an empty list rather than an error.
        foreach (var file in directory.Exists ? directory.GetFiles("*.dll") : new FileInfo[0])
        {
            // A dll that is not a .NET assembly, or whose types cannot all be loaded, is skipped
            // whole and silently, and the scan moves on to the next file.
            try
            {
                Log.Instance.Debug("Custom Library dll found " + file.FullName);
                foreach (var type in Assembly.LoadFrom(file.FullName).GetTypes())
                {
                    Log.Instance.Debug("Custom Library type found " + type.FullName);
                    // Keeps only concrete implementations, so the interface itself and abstract
                    // base classes are skipped.
                    if (interfaceType.IsAssignableFrom(type) && !type.IsAbstract)
                    {
                        Log.Instance.Info("Custom Library found and loaded " + type.FullName);
                        implementationTypes.Add(type);
                    }
                }
            }
            catch (BadImageFormatException)
            {
            }
            catch (ReflectionTypeLoadException)
            {
            }
        }

        return implementationTypes;
    }
    /// <summary>
    /// Has the shape of a TypeFilter: it returns true when the type's string form equals the
    /// criterion's, as when comparing a full interface name.
    /// </summary>
    public static bool InterfaceFilter(Type typeObj, Object criteriaObj)
    {
        return typeObj.ToString() == criteriaObj.ToString();
    }
}
