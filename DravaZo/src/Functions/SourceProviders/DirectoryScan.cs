/*
 * Feeds a workflow with messages read from files in one directory, one message per GetNext call.
 * FunctionPrepare lists the matching files, and unless EndAfterProcessing is set, a
 * FileSystemWatcher adds and removes entries as files appear and vanish. FunctionGetNext loads the
 * first listed file into a DocumentManager, emits the message at currentLocation, and disposes the
 * manager once no message is left at that index. FunctionAllFunctionsSucceded deletes the emitted
 * message after success.
 */
using DravaZo.Functions.Settings.SourceProviders;
using System;
using System.Collections.Generic;
using System.IO;
namespace DravaZo.Functions.SourceProviders
{
    public class DirectoryScan : SourceProvider
    {
        /// <summary>
        /// Index of the message to emit within the loaded document; this class only ever sets it to
        /// 0.
        /// </summary>
        int currentLocation;
        FileSystemWatcher watcher = new FileSystemWatcher();
        public DirectoryScan()
        {
        }
        public IDirectoryScanSourceProviderSetting Setting
        {
            get
            {
                return (IDirectoryScanSourceProviderSetting)baseSetting;
            }
        }
        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
            currentLocation = 0;
            Files = new List<FileInfo>();
            // Global variable placeholders in the path and filter are replaced before the
            // directory is read; only files directly in it are listed, not subdirectories.
            DirectoryInfo directory = new DirectoryInfo(GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVariableValues(Setting.DirectoryPath));
            foreach (var file in directory.GetFiles(GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVariableValues(Setting.DirectoryFilter), SearchOption.TopDirectoryOnly))
            {
                Files.Add(file);
            }
            // With EndAfterProcessing unset the source never finishes and instead keeps watching
            // for new files.
            if (!Setting.EndAfterProcessing)
            {
                Watch();
            }
        }
        protected override void FunctionClosed()
        {
            base.FunctionClosed();
            watcher.Created -= new FileSystemEventHandler(OnCreated);
            watcher.Deleted -= new FileSystemEventHandler(OnDeleted);
            watcher.Dispose();
            watcher = null;
            if (DocumentManager != null)
            {
                DocumentManager.Dispose();
                DocumentManager = null;
            }
        }

        public List<FileInfo> Files { get; set; }
        private void Watch()
        {
            watcher.Path = GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVariableValues(Setting.DirectoryPath);
            watcher.NotifyFilter = NotifyFilters.LastAccess | NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.DirectoryName;
            watcher.Filter = GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVariableValues(Setting.DirectoryFilter);
            watcher.Created += new FileSystemEventHandler(OnCreated);
            watcher.Deleted += new FileSystemEventHandler(OnDeleted);
            watcher.EnableRaisingEvents = true;
        }
        private void OnCreated(object source, FileSystemEventArgs e)
        {
            // Watcher events arrive on other threads, hence the lock on the list that
            // FunctionGetNext also takes.
            lock (Files)
            {
                Files.Add(new FileInfo(e.FullPath));
            }
        }
        private void OnDeleted(object source, FileSystemEventArgs e)
        {
            lock (Files)
            {
                // A new FileInfo never equals the listed one, so the entry is found by its path.
                Files.RemoveAll(f => f.FullName == e.FullPath);
            }
        }
        public DocumentManager DocumentManager { get; set; }

        protected override void FunctionGetNext(WorkflowInstance workflowInstance)
        {
            this.Pending = false;
            // A document is loaded only when none is open, so one file is worked through before
            // the next is touched.
            if (this.DocumentManager == null)
            {
                if (Files.Count > 0)
                {
                    // A listed file that was removed before loading is dropped and the call
                    // returns with Pending set, leaving the next file for a later call.
                    if (!File.Exists(Files[0].FullName))
                    {
                        lock (Files)
                        {
                            Files.RemoveAt(0);
                        }
                        Pending = true;
                        return;
                    }
                    DocumentManager = new DocumentManager();
                    DocumentManager.MessageType = Setting.MessageType;
                    // The file is loaded as the configured message type without automatic
                    // validation and leaves the list at once.
                    DocumentManager.AutomaticValidation = false;
                    DocumentManager.Load(Files[0].FullName, false);
                    lock (Files)
                    {
                        Files.RemoveAt(0);
                    }
                }
                else
                {
                    // No files left: with EndAfterProcessing the source finishes; otherwise it
                    // stays pending until the watcher adds a file.
                    if (Setting.EndAfterProcessing)
                    {
                        this.Finished = true;
                        Pending = true;
                        return;
                    }
                    else
                    {
                        Pending = true;
                        return;
                    }
                }
            }
            // Each call emits at most one message, the one at currentLocation, as a new activity
            // tagged with this setting's Id.
            if (DocumentManager.Messages.Count > currentLocation)
            {
                workflowInstance.AddActivity(FunctionHelpers.GetFunctionMessage(DocumentManager.Messages[currentLocation].ToString(), Setting.MessageType, Setting.MessageTypeOptions), Setting.Id);
            }
            // Once no message remains at that index (also a file with no messages, where 0 <= 0),
            // the document is disposed so the next call loads the next file.
            if (DocumentManager.Messages.Count <= currentLocation)
            {
                currentLocation = 0;
                if (Files.Count == 0 && Setting.EndAfterProcessing)
                {
                    Finished = true;
                }
                DocumentManager.Dispose();
                DocumentManager = null;
            }
        }
        protected override void FunctionGetFirst(WorkflowInstance workflowInstance)
        {
            currentLocation = 0;
            GetNext(workflowInstance);
        }
        protected override void FunctionAllFunctionsSucceded(WorkflowInstance workflowInstance)
        {
            base.FunctionAllFunctionsSucceded(workflowInstance);
            try
            {
                // After a successful run the emitted message is deleted from its document; with no
                // document loaded there is nothing to delete.
                if (this.DocumentManager != null)
                {
                    this.DocumentManager.Delete(this.DocumentManager.Messages[currentLocation]);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        protected override void FunctionRollBack(WorkflowInstance workflowInstance)
        {
            // Rollback does nothing beyond the base, so the message is not deleted here.
            base.FunctionRollBack(workflowInstance);
        }
    }
}
