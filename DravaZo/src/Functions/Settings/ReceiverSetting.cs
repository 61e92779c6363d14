/*
 * Base for receiver settings. It keeps the id of one filter setting and an ordered list of
 * activity setting ids, and resolves them to setting objects. Lookups prefer the dictionary of
 * settings currently being edited and fall back to stored settings, so unsaved edits are seen
 * first. It also carries the received message type, its options and template, and a pattern name
 * that falls back to the setting's own name.
 */
using DravaZo.Functions;
using DravaZo.Workflow.MessageTypeOptions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DravaZo.Functions.Settings
{
    [Serializable()]
    public abstract class ReceiverSetting : Setting, IReceiverSetting
    {
        private bool addIncomingMessageToCurrentTab;

        /// <summary>
        /// Guid.Empty means no filter has been chosen; GetFilterInstances then returns a setting
        /// only if a lookup by that id finds one.
        /// </summary>
        private Guid filters = Guid.Empty;
        private List<Guid> activities = new List<Guid>();
        private string workflowPatternName = "";
        public DateTime LastModified { get; set; } = DateTime.MinValue;

        public override string ConnectionTypeName => "Receiver";

        public Guid Filters
        {
            get
            {
                return filters;
            }
            set
            {
                filters = value;
            }
        }

        public List<Guid> Activities
        {
            get
            {
                return activities;
            }
            set
            {
                activities = value;
            }
        }

        public virtual bool FiltersNotAvailable { get; set; }

        public virtual bool DisableNotAvailable { get; set; }

        public bool Disabled { get; set; }

        [DefaultValue(true)]
        public bool AddIncomingMessageToCurrentTab { get => addIncomingMessageToCurrentTab; set => addIncomingMessageToCurrentTab = value; }

        public MessageTypes MessageType { get; set; }
        public IMessageTypeOptions MessageTypeOptions { get; set; }
        public string ReceivedMessageTemplate { get; set; }

        public string WorkflowPatternName {
            get {
                // An empty or null stored value yields Name. For example, after setting "" with
                // Name "Inbound", the getter returns "Inbound".
                if (string.IsNullOrEmpty(workflowPatternName))
                    return Name;
                return workflowPatternName;
            }
            set
            {
                workflowPatternName = value;
            }
        }

        public List<ISetting> GetFilterInstances(Dictionary<Guid, ISetting> settingsBeingEdited)
        {
            List<ISetting> settings = new List<ISetting>();
            // An entry in settingsBeingEdited takes precedence over the stored one; the result
            // holds at most one setting, and none when the lookup returns null.
            if (settingsBeingEdited != null && settingsBeingEdited.ContainsKey(Filters))
                settings.Add(settingsBeingEdited[Filters]);
            else
            {
                ISetting setting = FunctionHelpers.GetFilterSettingById(Filters);
                if(setting != null)
                    settings.Add(setting);
            }
            return settings;
        }

        public List<ISetting> GetActivityInstances(Dictionary<Guid, ISetting> settingsBeingEdited)
        {
            List<ISetting> settings = new List<ISetting>();
            
            // Keeps the order of Activities and drops ids that resolve to nothing, so the result
            // can be shorter than the list.
            foreach (Guid id in Activities)
            {
                if (settingsBeingEdited != null && settingsBeingEdited.ContainsKey(id))
                    settings.Add(settingsBeingEdited[id]);
                else
                {
                    ISetting setting = FunctionHelpers.GetActivitySettingById(id);
                    if (setting != null)
                        settings.Add(setting);
                }
            }
            return settings;
        }

        public override List<ISetting> GetChildSettingInstances(Dictionary<Guid, ISetting> settingsBeingEdited)
        {
            // The resulting order is base children first, then the filter, then the activities.
            var list = base.GetChildSettingInstances(settingsBeingEdited);
            list.AddRange(GetFilterInstances(settingsBeingEdited));
            list.AddRange(GetActivityInstances(settingsBeingEdited));
            return list;
        }
    }
}
