/*
 * Declares what a workflow designer host offers to activity editing dialogs. It builds and
 * rebuilds the activity tree, looks up and stores settings by Guid, tracks settings being edited
 * or deleted, and lists bindable activities, transformer types and variables. It also steers which
 * dialog and tabs are shown and highlights paths for a message type. Dialogs reach the host
 * through ISettingDialog.ActivityHost.
 */
using System;
using System.Collections.Generic;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Transformers;

namespace DravaZo.Dialogs
{
    public interface IActivityHost
    {
        void BuildTree();
        void RebuildTree();
        List<Guid> GetAllActivitiesAtRootLevel();
        List<ISetting> GetAllActivityInstances();
        List<MessageSettingAndDirection> GetAllBindableActivitiesForFiltersOrTransformers(Guid fromActivity);
        List<MessageSettingAndDirection> GetAllBindableActivitiesForActivities(Guid fromActivity);
        /// <summary>
        /// Both dictionaries are keyed by setting Guid, the same key used by GetSetting and
        /// GetActivity.
        /// </summary>
        Dictionary<Guid, ISetting> SettingsBeingEdited { get; }
        Dictionary<Guid, ISetting> SettingsBeingDeleted { get; }
        void ActivityAdded(IActivityUI activityUI);
        void ActivityRemoved(IActivityUI activityUI);
        ISetting GetSetting(Guid id);
        void SetSetting(ISetting setting);
        Guid CurrentSettingId { get; }
        string GetCurrentMessage();
        bool IsWorkflowDesignerRunningInDravaZo { get; }
        bool HostNewWorkflowWhenSaved { get; set; }
        string WorkflowPatternName { get; set; }
        ISetting RootSetting { get; }
        ISettingDialog GetCurrentDialogForSetting(ISetting setting);
        ISettingDialog CurrentDialog { get; }
        IActivityUI GetActivityUIForSetting(Guid id);
        Dictionary<string, IVariableCreator> GetAllVariables();
        /// <summary>
        /// This overload takes the Guid of a last activity, the same parameter GetExistingVariable
        /// takes.
        /// </summary>
        Dictionary<string, IVariableCreator> GetAllVariables(Guid lastActivityId);
        IVariableCreator GetExistingVariable(CreateVariableTransformerAction potentialVariable, Guid lastActivityId);
        bool IsSettingDialogValid(Guid id);
        ISetting NavigateToTransformerOfActivity(ISetting activitySettingWithTransformers);
        ISetting NavigateToFilterOfActivity(ISetting activitySettingWithTransformers);
        ISetting GetParentActivity(Guid settingId);
        ISetting GetActivity(Guid settingId);
        List<TransformerType> GetAllTransformerTypes();
        ITransformerAction CreateNewTransformerActionInstance(TransformerType transformerType);
        /// <summary>
        /// One overload takes the setting's Guid and the other the setting itself, each with the
        /// direction asked about.
        /// </summary>
        MessageTypes GetMessageType(Guid setting, MessageSourceDirection direction);
        MessageTypes GetMessageType(ISetting setting, MessageSourceDirection direction);
        void RefreshBindingTree();
        ISettingDialog GetOrCreateTransformerDialog(ISetting activitySettingWithTransformers);
        void ShowCorrectTabsForActivity(ISetting setting);
        void HighlightCurrentPath(string path, MessageTypes messageType);
        bool IsHosted();
    }

    /// <summary>
    /// An activity UI element only needs an Id, and it is the object passed to ActivityAdded and
    /// ActivityRemoved.
    /// </summary>
    public interface IActivityUI
    {
        Guid Id { get; }
    }
}
