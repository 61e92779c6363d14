/*
 * Settings for a workflow activity, which refers by id to a filter setting, a transformer setting
 * and a sender setting. The child lookups prefer copies from a dictionary of settings under edit,
 * so unsaved changes are seen before the stored settings.
 */
using System;
using System.Collections.Generic;

namespace DravaZo.Functions.Settings
{

    [Serializable]
    public class ActivitySetting : Setting, IActivitySetting
    {
        private Guid filters = Guid.Empty;
        private Guid transformers = Guid.Empty;
        private Guid sender = Guid.Empty;

        public override string ConnectionTypeName => "Activity";
        public Guid Filters
        {
            get { return filters; }
            set { filters = value; }
        }

        public Guid Transformers
        {
            get { return transformers; }
            set { transformers = value; }
        }

        public virtual bool FiltersNotAvailable { get; set; }

        public virtual bool TransformersNotAvailable { get; set; }

        public Guid Sender
        {
            get { return sender; }
            set { sender = value; }
        }

        public virtual bool DisableNotAvailable { get; set; }

        public override string Details
        {
            get
            {
                // When no sender setting is found for the id, the text is "Send to ..."; otherwise
                // it names the sender.
                if (this.Sender == Guid.Empty) return "Send to ...";
                if (FunctionHelpers.GetSenderSettingById(sender) == null) return "Send to ...";
                return $"Send to {FunctionHelpers.GetSenderSettingById(sender).Name}";
            }
        }

        public override string SettingDialogType
        {
            get
            {
                return "DravaZo.Dialogs.EditActivitySetting";
            }
        }

        public override string FunctionProviderType
        {
            get
            {
                return "DravaZo.Functions.Activities.Activity";
            }
        }

        public bool Disabled { get; set; }

        public List<ISetting> GetFilterInstances(Dictionary<Guid, ISetting> settingsBeingEdited)
        {
            var settings = new List<ISetting>();

            // A setting under edit with the same id takes precedence over the stored one. The list
            // holds at most one setting and is empty when neither is found.
            if (settingsBeingEdited != null && settingsBeingEdited.ContainsKey(this.Filters))
            {
                settings.Add(settingsBeingEdited[this.Filters]);
            }
            else
            {
                var setting = FunctionHelpers.GetFilterSettingById(filters);
                if (setting != null) settings.Add(setting);
            }

            return settings;
        }

        public List<ISetting> GetTransformerInstances(Dictionary<Guid, ISetting> settingsBeingEdited)
        {
            var settings = new List<ISetting>();

            // Same lookup order as GetFilterInstances, applied to the transformer id.
            if (settingsBeingEdited != null && settingsBeingEdited.ContainsKey(this.Transformers))
            {
                settings.Add(settingsBeingEdited[this.Transformers]);
            }
            else
            {
                var setting = FunctionHelpers.GetTransformerSettingById(this.Transformers);
                if (setting != null) settings.Add(setting);
            }

            return settings;
        }

        public override List<ISetting> GetChildSettingInstances(Dictionary<Guid, ISetting> settingsBeingEdited)
        {
            // The base children come first, then the filter, then the transformer.
            var settings = base.GetChildSettingInstances(settingsBeingEdited);

            settings.AddRange(GetFilterInstances(settingsBeingEdited));
            settings.AddRange(GetTransformerInstances(settingsBeingEdited));
            return settings;
        }
    }
}
