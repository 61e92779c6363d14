/*
 * Keeps the older per-user function settings readable so they can be carried forward. Each
 * collection and default is a user-scoped, binary-serialized setting, read and written through the
 * ApplicationSettingsBase indexer under a key equal to its property name. The base infrastructure
 * members are overridden only to mark them JsonIgnore, so serializing this object with
 * Newtonsoft.Json emits the setting values without the provider, context and property metadata.
 * SettingsVersion is fixed rather than stored. UpgradeAllWorkflowsToTheCurrentVersion walks the
 * settings reached through SystemSettings.Instance.FunctionSettings, asks each item to upgrade
 * itself, and saves once at the end.
 */
using DravaZo.Functions.Settings;
using System;
using System.Collections.ObjectModel;
using System.Configuration;

namespace DravaZo
{
    /// <summary>
    /// Legacy function settings.
    /// </summary>
    [Obsolete("DravaZo.FunctionSettings is deprecated, please use DravaZo.Functions.FunctionSettings instead.")]
    public sealed class FunctionSettings : ApplicationSettingsBase
    {
        /// <summary>
        /// Legacy properties.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public override SettingsPropertyCollection Properties => base.Properties;

        /// <summary>
        /// Legacy property values.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public override SettingsPropertyValueCollection PropertyValues => base.PropertyValues;

        /// <summary>
        /// Legacy Context.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public override SettingsContext Context => base.Context;

        /// <summary>
        /// Legacy Providers.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public override SettingsProviderCollection Providers => base.Providers;

        /// <summary>
        /// Legacy version of settings.
        /// </summary>
        [UserScopedSetting]
        [SettingsSerializeAs(SettingsSerializeAs.Binary)]
        [DefaultSettingValue("0")]
        public string SettingsVersion
        {
            // Reports version zero whatever the settings store holds. The indexer is never read,
            // so any persisted SettingsVersion value has no effect on callers.
            get
            {
                return "0";
            }
            // Assignments are discarded and never reach the indexer, so setting this neither
            // changes what the getter returns nor marks a value for saving.
            set
            {
                //Do nothing.
            }
        }

        /// <summary>
        /// Legacy settings.
        /// </summary>
        [UserScopedSetting]
        [SettingsSerializeAs(SettingsSerializeAs.Binary)]
        [DefaultSettingValue("")]
        public ObservableCollection<IEditorSendingBehaviourSetting> EditorSendingBehaviourSettings
        {
            get
            {
                // The cast yields null when nothing is held and throws InvalidCastException if the
                // stored object has another type. The key string must equal the property name, or
                // the base lookup throws SettingsPropertyNotFoundException.
                return ((ObservableCollection<IEditorSendingBehaviourSetting>)(this["EditorSendingBehaviourSettings"]));
            }
            set
            {
                // Stores the reference in the in-memory property values. It is written out only
                // when Save runs, and the binary format needs each element to be serializable.
                this["EditorSendingBehaviourSettings"] = value;
            }
        }

        /// <summary>
        /// Legacy setting.
        /// </summary>
        [UserScopedSetting]
        [SettingsSerializeAs(SettingsSerializeAs.Binary)]
        [DefaultSettingValue("")]
        public ObservableCollection<ISenderSetting> SenderSettings
        {
            get
            {
                // Returned as an ObservableCollection, so bound views are notified when items are
                // added or removed, but not when something inside an item changes.
                return ((ObservableCollection<ISenderSetting>)(this["SenderSettings"]));
            }
            set
            {
                this["SenderSettings"] = value;
            }
        }

        /// <summary>
        /// Legacy setting.
        /// </summary>
        [UserScopedSetting]
        [SettingsSerializeAs(SettingsSerializeAs.Binary)]
        [DefaultSettingValue("")]
        public ObservableCollection<IReceiverSetting> ReceiverSettings
        {
            get
            {
                return ((ObservableCollection<IReceiverSetting>)(this["ReceiverSettings"]));
            }
            set
            {
                this["ReceiverSettings"] = value;
            }
        }

        /// <summary>
        /// Legacy setting.
        /// </summary>
        [UserScopedSetting]
        [SettingsSerializeAs(SettingsSerializeAs.Binary)]
        [DefaultSettingValue("")]
        public IEditorSendingBehaviourSetting DefaultEditorSendingBehaviour
        {
            get
            {
                // Holds one default behaviour rather than a collection, under its own key,
                // separate from EditorSendingBehaviourSettings.
                return ((IEditorSendingBehaviourSetting)(this["DefaultEditorSendingBehaviour"]));
            }
            set
            {
                this["DefaultEditorSendingBehaviour"] = value;
            }
        }

        /// <summary>
        /// Legacy setting.
        /// </summary>
        [UserScopedSetting]
        [SettingsSerializeAs(SettingsSerializeAs.Binary)]
        [DefaultSettingValue("")]
        public IReceiverSetting DefaultReceiver
        {
            get
            {
                return ((IReceiverSetting)(this["DefaultReceiver"]));
            }
            set
            {
                // Replaces the stored receiver reference; like every setter here, it changes only
                // in-memory values until Save.
                this["DefaultReceiver"] = value;
            }
        }

        /// <summary>
        /// Legacy setting.
        /// </summary>
        [UserScopedSetting]
        [SettingsSerializeAs(SettingsSerializeAs.Binary)]
        [DefaultSettingValue("")]
        public ObservableCollection<IAutomaticSendSetting> AutomaticSenderSettings
        {
            get
            {
                return ((ObservableCollection<IAutomaticSendSetting>)(this["AutomaticSenderSettings"]));
            }
            set
            {
                this["AutomaticSenderSettings"] = value;
            }
        }
        /// <summary>
        /// Legacy setting.
        /// </summary>
        [UserScopedSetting]
        [SettingsSerializeAs(SettingsSerializeAs.Binary)]
        [DefaultSettingValue("")]
        public ObservableCollection<ISourceProviderSetting> SourceProviderSettings
        {
            get
            {
                return ((ObservableCollection<ISourceProviderSetting>)(this["SourceProviderSettings"]));
            }
            set
            {
                this["SourceProviderSettings"] = value;
            }
        }

        /// <summary>
        /// Legacy setting.
        /// </summary>
        [UserScopedSetting]
        [SettingsSerializeAs(SettingsSerializeAs.Binary)]
        [DefaultSettingValue("")]
        public ObservableCollection<IClientResponseDestinationSetting> ClientResponseDestinationSettings
        {
            get
            {
                return ((ObservableCollection<IClientResponseDestinationSetting>)(this["ClientResponseDestinationSettings"]));
            }
            set
            {
                this["ClientResponseDestinationSettings"] = value;
            }
        }

        /// <summary>
        /// Legacy setting.
        /// </summary>
        [UserScopedSetting]
        [SettingsSerializeAs(SettingsSerializeAs.Binary)]
        [DefaultSettingValue("")]
        public ObservableCollection<IFilterSetting> FilterSettings
        {
            get
            {
                return ((ObservableCollection<IFilterSetting>)(this["FilterSettings"]));
            }
            set
            {
                this["FilterSettings"] = value;
            }
        }
        /// <summary>
        /// Legacy setting.
        /// </summary>
        [UserScopedSetting]
        [SettingsSerializeAs(SettingsSerializeAs.Binary)]
        [DefaultSettingValue("")]
        public ObservableCollection<ITransformerSetting> TransformerSettings
        {
            get
            {
                return ((ObservableCollection<ITransformerSetting>)(this["TransformerSettings"]));
            }
            set
            {
                this["TransformerSettings"] = value;
            }
        }

        /// <summary>
        /// Legacy setting.
        /// </summary>
        [UserScopedSetting]
        [SettingsSerializeAs(SettingsSerializeAs.Binary)]
        [DefaultSettingValue("")]
        public ObservableCollection<IActivitySetting> ActivitySettings
        {
            get
            {
                return ((ObservableCollection<IActivitySetting>)(this["ActivitySettings"]));
            }
            set
            {
                // Activities are stored under their own key, so assigning a new collection here
                // leaves the other groups untouched.
                this["ActivitySettings"] = value;
            }
        }

        /// <summary>
        /// Legacy setting.
        /// </summary>
        [UserScopedSetting]
        [SettingsSerializeAs(SettingsSerializeAs.Binary)]
        [DefaultSettingValue("")]
        public ObservableCollection<IMessageTypeSetting> MessageTypeSettings
        {
            get
            {
                return ((ObservableCollection<IMessageTypeSetting>)(this["MessageTypeSettings"]));
            }
            set
            {
                this["MessageTypeSettings"] = value;
            }
        }

        /// <summary>
        /// Upgrades all functions from an old version to the new version.
        /// </summary>
        public void UpgradeAllWorkflowsToTheCurrentVersion()
        {
            // Works on the collections reached through SystemSettings.Instance.FunctionSettings
            // rather than on this object's own properties. It upgrades them in a fixed order:
            // receivers, activities, filters, message types, senders, transformers, then editor
            // sending behaviours. A null collection would make its foreach throw
            // NullReferenceException. An exception from any Upgrade call stops the method before
            // Save, leaving later groups unconverted and nothing saved.
            foreach (var receiver in SystemSettings.Instance.FunctionSettings.ReceiverSettings)
            {
                // Upgrade is called on the item itself; the loop never replaces collection
                // entries, so it relies on each setting changing its own state.
                receiver.Upgrade();
            }
            foreach (var activity in SystemSettings.Instance.FunctionSettings.ActivitySettings)
            {
                activity.Upgrade();
            }
            foreach (var filter in SystemSettings.Instance.FunctionSettings.FilterSettings)
            {
                filter.Upgrade();
            }
            foreach (var messageType in SystemSettings.Instance.FunctionSettings.MessageTypeSettings)
            {
                // Because this is a foreach, Upgrade must not add or remove items in the
                // collection being walked, or the enumerator throws InvalidOperationException.
                messageType.Upgrade();
            }
            foreach (var sender in SystemSettings.Instance.FunctionSettings.SenderSettings)
            {
                sender.Upgrade();
            }
            foreach (var transformer in SystemSettings.Instance.FunctionSettings.TransformerSettings)
            {
                transformer.Upgrade();
            }
            foreach (var editor in SystemSettings.Instance.FunctionSettings.EditorSendingBehaviourSettings)
            {
                // Editor behaviours are the last group. The single Save runs only after this loop
                // finishes, so this method never persists a partial upgrade.
                editor.Upgrade();
            }

            //save once we have converted them
            SystemSettings.Instance.FunctionSettings.Save();
        }
    }
}
