/*
 * Base for sender settings that only define sending behaviour. Filters, transformers and disabling
 * are marked unavailable, an inbound message stays available, and it keeps two Guid references to
 * other settings.
 */
using DravaZo.Functions;
using DravaZo.Workflow.MessageTypeOptions;
using Newtonsoft.Json;
using System;

namespace DravaZo.Functions.Settings
{
    [Serializable()]
    public abstract class EditorSendingBehaviourSetting : SenderSetting, IEditorSendingBehaviourSetting
    {
        public override bool FiltersNotAvailable => true;
        public override bool TransformersNotAvailable => true;
        public override string ConnectionTypeName => "Sending Behavior";
        public Guid AutomaticSendSettings { get; set; }
        public Guid SourceProviderSettings { get; set; }
        public override bool DisableNotAvailable => true;
        public override bool InboundMessageNotAvailable => false;
    }
}
