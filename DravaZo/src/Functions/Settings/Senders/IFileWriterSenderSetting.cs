/*
 * File writer sender: a target file path and an optional directory to move the file into on
 * completion. Each of these can be read as stored text or as its value for one workflow instance.
 * A maximum record count per file is also set.
 */
using DravaZo.Functions.Settings.SourceProviders;
using DravaZo.Functions.Settings.Transformers;
using DravaZo.Workflow;

namespace DravaZo.Functions.Settings.Senders
{
    public interface IFileWriterSenderSetting : ISenderSetting, IActivitySetting, ISetting, ISettingWithFilters, ISettingWithTransformers, ISettingCanBeDisabled, IFunctionWithMessageSetting
    {
        string FilePathToWrite { get; set; }
        string FilePathToWriteRuntimeValue(WorkflowInstance workflowInstance);
        bool MoveIntoDirectoryOnComplete { get; set; }
        string DirectoryToMoveInto { get; set; }
        string DirectoryToMoveIntoRuntimeValue(WorkflowInstance workflowInstance);

        int MaxRecordsPerFile { get; set; }
    }
}
