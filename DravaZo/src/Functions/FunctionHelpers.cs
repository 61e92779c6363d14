using DravaZo.Functions.Activities;
using DravaZo.Functions.EditorSendingBehaviours;
using DravaZo.Functions.Filters;
using DravaZo.Functions.Receivers;
using DravaZo.Functions.Senders;
using DravaZo.Functions.Settings;
using DravaZo.Functions.SourceProviders;
using DravaZo.Functions.Transformers;
using DravaZo.Integrations;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DravaZo.Functions
{
    /// <summary>
    /// Finds settings by id in the saved function settings, creates the function provider that a
    /// setting names, and builds the message object for a message type.
    /// </summary>
    public static class FunctionHelpers
    {
        /// <summary>
        /// A variable is written ${name}, where the name may carry options after colons, e.g.
        /// ${PID-5.1:UpperCase}.
        /// </summary>
        private static readonly Regex variablePattern = new Regex(@"\$\{(.*?)\}");

        #region Settings

        private static FunctionSettings Settings
        {
            get { return SystemSettings.Instance.FunctionSettings; }
        }

        /// <summary>
        /// Searches every settings collection; null when no setting has the id.
        /// </summary>
        public static ISetting GetSettingById(Guid id)
        {
            var settings = Settings;
            return settings.ReceiverSettings.Cast<ISetting>()
                .Concat(settings.ActivitySettings)
                .Concat(settings.SenderSettings)
                .Concat(settings.FilterSettings)
                .Concat(settings.TransformerSettings)
                .Concat(settings.EditorSendingBehaviourSettings)
                .Concat(settings.AutomaticSenderSettings)
                .Concat(settings.SourceProviderSettings)
                .Concat(settings.ClientResponseDestinationSettings)
                .Concat(settings.MessageTypeSettings)
                .FirstOrDefault(s => s.Id == id);
        }

        /// <summary>
        /// The collection of the function settings that holds settings of this kind. Editor sending
        /// behaviours are senders and filters are transformers, so the narrower kinds are tested
        /// first.
        /// </summary>
        public static IList GetSettingsCollection(ISetting setting)
        {
            switch (setting)
            {
                case IReceiverSetting _:
                    return Settings.ReceiverSettings;
                case IEditorSendingBehaviourSetting _:
                    return Settings.EditorSendingBehaviourSettings;
                case ISenderSetting _:
                    return Settings.SenderSettings;
                case IActivitySetting _:
                    return Settings.ActivitySettings;
                case IFilterSetting _:
                    return Settings.FilterSettings;
                case ITransformerSetting _:
                    return Settings.TransformerSettings;
                case IAutomaticSendSetting _:
                    return Settings.AutomaticSenderSettings;
                case ISourceProviderSetting _:
                    return Settings.SourceProviderSettings;
                case IClientResponseDestinationSetting _:
                    return Settings.ClientResponseDestinationSettings;
                case IMessageTypeSetting _:
                    return Settings.MessageTypeSettings;
                default:
                    throw new Exception("There is no settings collection for " + setting.GetType().FullName);
            }
        }

        /// <summary>
        /// Activities are the plain activities and the senders, which are the activities that send.
        /// </summary>
        public static IActivitySetting GetActivitySettingById(Guid id)
        {
            return Settings.ActivitySettings.FirstOrDefault(s => s.Id == id)
                ?? Settings.SenderSettings.FirstOrDefault(s => s.Id == id);
        }

        /// <summary>
        /// A setting found once for a manager is kept in its DictionaryOfSettings, so a run goes on
        /// with the settings it started with.
        /// </summary>
        public static IActivitySetting GetActivitySettingById(Guid id, ISendReceiveManager manager)
        {
            lock (manager.DictionaryOfSettings)
            {
                if (manager.DictionaryOfSettings.TryGetValue(id, out ISetting setting))
                {
                    return setting as IActivitySetting;
                }
                var activitySetting = GetActivitySettingById(id);
                if (activitySetting != null)
                {
                    manager.DictionaryOfSettings[id] = activitySetting;
                }
                return activitySetting;
            }
        }

        public static ISenderSetting GetSenderSettingById(Guid id)
        {
            return Settings.SenderSettings.FirstOrDefault(s => s.Id == id);
        }

        public static IReceiverSetting GetReceiverSettingById(Guid id)
        {
            return Settings.ReceiverSettings.FirstOrDefault(s => s.Id == id);
        }

        public static ITransformerSetting GetTransformerSettingById(Guid id)
        {
            return Settings.TransformerSettings.FirstOrDefault(s => s.Id == id)
                ?? Settings.FilterSettings.FirstOrDefault(s => s.Id == id);
        }

        public static IFilterSetting GetFilterSettingById(Guid id)
        {
            return Settings.FilterSettings.FirstOrDefault(s => s.Id == id);
        }

        public static IEditorSendingBehaviourSetting GetEditorSendingBehaviourSettingById(Guid id)
        {
            return Settings.EditorSendingBehaviourSettings.FirstOrDefault(s => s.Id == id);
        }

        #endregion

        #region Function providers

        public static IActivity GetActivityInstance(IActivitySetting setting, ISendReceiveManager manager, WorkflowInstance workflowInstance)
        {
            return (IActivity)GetFunctionInstance(setting, manager, workflowInstance);
        }

        public static IFilter GetFilterInstance(IFilterSetting setting, ISendReceiveManager manager, WorkflowInstance workflowInstance)
        {
            return (IFilter)GetFunctionInstance(setting, manager, workflowInstance);
        }

        public static ITransformer GetTransformerInstance(ITransformerSetting setting, ISendReceiveManager manager, WorkflowInstance workflowInstance)
        {
            return (ITransformer)GetFunctionInstance(setting, manager, workflowInstance);
        }

        /// <summary>
        /// A sender is also the activity of its setting, so both share one instance.
        /// </summary>
        public static ISender GetSenderInstance(ISenderSetting setting, ISendReceiveManager manager, WorkflowInstance workflowInstance)
        {
            return (ISender)GetFunctionInstance(setting, manager, workflowInstance);
        }

        /// <summary>
        /// For reprocessing or injecting a single message the receiver is only created: it is not
        /// prepared, so it opens no port, listener or watcher beside the running workflow, and it is
        /// not kept by the manager to be closed.
        /// </summary>
        public static IReceiver GetReceiverInstance(IReceiverSetting setting, ISendReceiveManager manager, WorkflowInstance workflowInstance, bool singleMessage = false)
        {
            if (singleMessage)
            {
                return (IReceiver)CreateFunctionProvider(setting);
            }
            return (IReceiver)GetFunctionInstance(setting, manager, workflowInstance);
        }

        public static ISourceProvider GetSourceProviderInstance(ISourceProviderSetting setting, ISendReceiveManager manager, WorkflowInstance workflowInstance)
        {
            return (ISourceProvider)GetFunctionInstance(setting, manager, workflowInstance);
        }

        public static IEditorSendingBehaviour GetEditorSendingBehaviourInstance(IEditorSendingBehaviourSetting setting, ISendReceiveManager manager, WorkflowInstance workflowInstance)
        {
            return (IEditorSendingBehaviour)GetFunctionInstance(setting, manager, workflowInstance);
        }

        /// <summary>
        /// One provider per setting for the life of the manager's dictionaries: the first call
        /// creates and prepares it, later calls return it. It is registered before Prepare, so one
        /// that fails to prepare (Status Errored, the manager told) is still closed with the others.
        /// </summary>
        private static IFunctionProvider GetFunctionInstance(ISetting setting, ISendReceiveManager manager, WorkflowInstance workflowInstance)
        {
            lock (manager.DictionaryOfFunctions)
            {
                if (manager.DictionaryOfFunctions.TryGetValue(setting.Id, out IFunctionProvider provider))
                {
                    return provider;
                }
                provider = CreateFunctionProvider(setting);
                manager.DictionaryOfFunctions.Add(setting.Id, provider);
                lock (manager.DictionaryOfSettings)
                {
                    manager.DictionaryOfSettings[setting.Id] = setting;
                }
                provider.Prepare(setting, manager, workflowInstance);
                return provider;
            }
        }

        /// <summary>
        /// FunctionProviderType is the full name of a class in this assembly.
        /// </summary>
        private static IFunctionProvider CreateFunctionProvider(ISetting setting)
        {
            var type = Type.GetType(setting.FunctionProviderType);
            if (type == null)
            {
                throw new Exception("Cannot find the function " + setting.FunctionProviderType + " for " + setting.Name);
            }
            return (IFunctionProvider)Activator.CreateInstance(type);
        }

        #endregion

        #region Messages

        public static IMessage GetFunctionMessage(string text, MessageTypes messageType)
        {
            return GetFunctionMessage(text, messageType, null);
        }

        /// <summary>
        /// HL7 v3 is read as XML and FHIR as JSON. JSON is held as XML when the shared setting
        /// ProcessJsonAsXML is on. Unknown works the type out from the text.
        /// </summary>
        public static IMessage GetFunctionMessage(string text, MessageTypes messageType, IMessageTypeOptions messageTypeOptions)
        {
            switch (messageType)
            {
                case MessageTypes.Unknown:
                    return GetFunctionMessageDeterminedFromText(text, messageTypeOptions);
                case MessageTypes.HL7V2:
                    return new HL7V2MessageType(text, messageTypeOptions);
                case MessageTypes.HL7V3:
                case MessageTypes.XML:
                    return new XMLMessage(text, messageTypeOptions);
                case MessageTypes.FHIR:
                case MessageTypes.JSON:
                    if (SharedSettings.ProcessJsonAsXML)
                    {
                        return new JSONMessageAsXMLMessage(text, messageTypeOptions);
                    }
                    return new JSONMessage(text, messageTypeOptions);
                case MessageTypes.CSV:
                    return new CSVMessage(text, messageTypeOptions);
                case MessageTypes.SQL:
                case MessageTypes.TextWithVariables:
                case MessageTypes.Text:
                    return new TextMessage(text, messageTypeOptions);
                case MessageTypes.Binary:
                    return new BinaryMessage(text, messageTypeOptions);
                default:
                    throw new Exception("There is no message for the message type " + Helpers.GetEnumDescription(messageType));
            }
        }

        /// <summary>
        /// HL7 v2 when the text starts with an MSH, FHS or BHS segment, XML when it starts with &lt;,
        /// JSON when it starts with { or [, and text otherwise.
        /// </summary>
        public static IMessage GetFunctionMessageDeterminedFromText(string text, IMessageTypeOptions messageTypeOptions)
        {
            var start = (text ?? "").TrimStart();
            if (start.StartsWith("MSH", StringComparison.Ordinal) || start.StartsWith("FHS", StringComparison.Ordinal) || start.StartsWith("BHS", StringComparison.Ordinal))
            {
                return GetFunctionMessage(text, MessageTypes.HL7V2, messageTypeOptions);
            }
            if (start.StartsWith("<", StringComparison.Ordinal))
            {
                return GetFunctionMessage(text, MessageTypes.XML, messageTypeOptions);
            }
            if (start.StartsWith("{", StringComparison.Ordinal) || start.StartsWith("[", StringComparison.Ordinal))
            {
                return GetFunctionMessage(text, MessageTypes.JSON, messageTypeOptions);
            }
            return GetFunctionMessage(text, MessageTypes.Text, messageTypeOptions);
        }

        #endregion

        #region Variables and ids

        /// <summary>
        /// The text between each ${ and the next }, once each in order of first use, e.g.
        /// "${A} and ${B:UpperCase}" gives A and B:UpperCase. A null text has none.
        /// </summary>
        public static List<string> GetListOfVariablesInText(string text)
        {
            var variables = new List<string>();
            if (string.IsNullOrEmpty(text))
            {
                return variables;
            }
            foreach (Match match in variablePattern.Matches(text))
            {
                var name = match.Groups[1].Value;
                if (!variables.Contains(name))
                {
                    variables.Add(name);
                }
            }
            return variables;
        }

        /// <summary>
        /// Rewrites every activity id in the text that the dictionary maps to a new id, such as the
        /// id that starts an activity binding ${id inbound}.
        /// </summary>
        public static string ReplaceActivity(this string text, Dictionary<Guid, Guid> oldAndNewGuidDictionary)
        {
            if (text == null)
            {
                return null;
            }
            foreach (var pair in oldAndNewGuidDictionary)
            {
                text = Helpers.Replace(text, pair.Key.ToString(), pair.Value.ToString(), StringComparison.OrdinalIgnoreCase);
            }
            return text;
        }

        /// <summary>
        /// The new id for an activity id the dictionary maps, otherwise the id as it was.
        /// </summary>
        public static Guid ReplaceActivity(this Guid id, Dictionary<Guid, Guid> oldAndNewGuidDictionary)
        {
            if (oldAndNewGuidDictionary.TryGetValue(id, out Guid newId))
            {
                return newId;
            }
            return id;
        }

        #endregion
    }
}
