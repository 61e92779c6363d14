/*
 * Holds the configuration for a sender that writes messages to a file. It stores the target path,
 * a record limit per file, and an optional directory to move the file into when done. Both paths
 * may contain workflow variables, which the RuntimeValue methods expand against a workflow
 * instance. Details shows the target path, shortened by GetFileName.
 */
using DravaZo.Dialogs;
using DravaZo.Functions.Senders;
using System;
using System.Collections.Generic;

namespace DravaZo.Functions.Settings.Senders
{
    [Serializable]
    public class FileWriterSenderSetting : SenderSetting, ISenderSetting, IFunctionWithMessageSetting, IFileWriterSenderSetting
    {
        /// <summary>
        /// The defaults are an empty path, 5000 records per file, c:\ as move directory, and moving
        /// switched off.
        /// </summary>
        public FileWriterSenderSetting() : base()
        {
            FilePathToWrite = "";
            MaxRecordsPerFile = 5000;
            DirectoryToMoveInto = @"c:\";
            MoveIntoDirectoryOnComplete = false;
        }

        public override string SettingDialogType
        {
            get
            {
                return "DravaZo.Dialogs.EditFileWriterSenderSetting";
            }
        }
        public override string FunctionProviderType
        {
            get
            {
                return "DravaZo.Functions.Senders.FileWriterSender";
            }
        }
        public string FilePathToWrite { get; set; }
        /// <summary>
        /// Expands variables each time it is called; FilePathToWrite itself is not changed.
        /// </summary>
        public string FilePathToWriteRuntimeValue(WorkflowInstance workflowInstance)
        {
            return workflowInstance.ProcessVariables(FilePathToWrite);
        }

        public bool MoveIntoDirectoryOnComplete { get; set; }
        public string DirectoryToMoveInto { get; set; }
        public string DirectoryToMoveIntoRuntimeValue(WorkflowInstance workflowInstance)
        {
            return workflowInstance.ProcessVariables(DirectoryToMoveInto);
        }

        public int MaxRecordsPerFile { get; set; }

        public override string Details
        {
            get
            {
                return "Write to file " + GetFileName(FilePathToWrite);
            }
        }

        public string GetFileName(string filePath)
        {
            // Paths over 40 characters keep only their last 40, prefixed by "...". A 50-character
            // path becomes "..." plus characters 10 to 49, 43 characters in all. Null or shorter
            // paths come back as they are, so a null path makes Details "Write to file ".
            if (filePath != null && filePath.Length > 40)
                return @"..." + filePath.Substring(filePath.Length - 40);
            return filePath;
        }

        public override string ConnectionTypeName
        {
            get { return "File Writer Sender"; }
        }
        public ReturnResponsePriority ReponsePriority { get; set; }
        public override void SwapActivityIds(Dictionary<Guid, Guid> oldAndNewGuidDictionary)
        {
            // The template's activity references are remapped before the base remapping runs.
            MessageTemplate = FunctionHelpers.ReplaceActivity(MessageTemplate, oldAndNewGuidDictionary);

            base.SwapActivityIds(oldAndNewGuidDictionary);
        }
    }
}
