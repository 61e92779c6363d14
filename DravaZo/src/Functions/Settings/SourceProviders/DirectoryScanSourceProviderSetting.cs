/*
 * Settings for a source that reads messages from files in a directory. It holds the directory,
 * file filter, message type and line separator, and what to do with a file once it completes or
 * fails. A new instance scans "c:\" for "*.hl7" files as HL7 v2 messages and keeps looking for new
 * files. Details labels the source with its directory path.
 */
using DravaZo.Workflow.MessageTypeOptions;
using Newtonsoft.Json;
using System;
using System.ComponentModel;

namespace DravaZo.Functions.Settings.SourceProviders
{
    [Serializable]
    public class DirectoryScanSourceProviderSetting : SourceProviderSetting, IDirectoryScanSourceProviderSetting
    {
        public DirectoryScanSourceProviderSetting()
        {
            DirectoryPath = "c:\\";
            DirectoryFilter = "*.hl7";
            SearchForNewFiles = true;
            MessageType = MessageTypes.HL7V2;
       }
        public override string Details
        {
            get { return "Directory Scan " + DirectoryPath; }
        }

        public override string SettingDialogType
        {
            get { return "DravaZo.Dialogs.EditDirectoryScanSourceProviderSetting"; }
        }

        public override string FunctionProviderType
        {
            get { return "DravaZo.Functions.SourceProviders.DirectoryScan"; }
        }

        public string DirectoryPath { get; set; }
        public string DirectoryFilter { get; set; }
        public bool EndAfterProcessing { get; set; }

        /// <summary>
        /// The attribute is metadata only and does not set the value; the constructor sets it to
        /// true.
        /// </summary>
        [DefaultValue(true)]
        public bool SearchForNewFiles { get; set; }

        public override string ConnectionTypeName
        {
            get { return "Directory Scan"; }
        }

        public MessageTypes MessageType { get; set; }
        public IMessageTypeOptions MessageTypeOptions { get; set; }

        /// <summary>
        /// These three completion options are skipped by JSON, so they are neither saved nor
        /// restored through it.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool DeleteFileOnComplete { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public bool MoveIntoDirectoryOnComplete { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public string DirectoryToMoveInto { get; set; }
        public ErrorActions ErrorAction { get; set; }
        public string DirectoryToMoveIntoOnError { get; set; }
        public LineSeperators LineSeperator { get; set; }
    }
}
