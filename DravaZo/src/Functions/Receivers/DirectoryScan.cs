/*
 * Turns the files in a configured directory into workflow messages, at most one message per
 * FunctionGetNext call. FunctionPrepare fills the shared Files queue from a directory listing.
 * Unless the run ends after processing, a FileSystemWatcher appends newly created files to the
 * same queue, and both writers and the reader lock on the list. FunctionGetNext opens the head
 * file through a DocumentManager and hands each message it yields to the workflow. Once the
 * enumerator is exhausted, it deletes or moves the file and disposes the manager, so the next call
 * opens the next file. FunctionAllFunctionsSucceded records the success destination, and
 * FunctionRollBack applies the configured error action to the file being read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DravaZo.Functions.Settings;
using DravaZo.GlobalVariables;
using DravaZo.MessageLog;
using DravaZo.Integrations;

namespace DravaZo.Functions.Receivers
{
	public class DirectoryScan : Receiver
	{
		private string directoryToMoveIntoOnError;
		private FileSystemWatcher watcher = new FileSystemWatcher();
		private string currentFileName = "";
		private string fileName;
		private string destinationDirectory;
		/// <summary>
		/// Deadline for the next periodic rescan. The watcher can miss files, so an idle
		/// FunctionGetNext relists the directory once this time has passed and then moves the
		/// deadline one minute ahead.
		/// </summary>
		private DateTime nextCheckForMoreFilesNotPickedUpByWatcher = DateTime.Now.AddMinutes(1);
		/// <summary>
		/// Enumerator over the open file's messages. It is set and cleared together with
		/// DocumentManager, and FunctionGetNext pulls one message from it per call.
		/// </summary>
		private IEnumerator<IDocumentManagerMessage> messageEnumerator;
		private bool orderByName;

		public DirectoryScan()
		{
		}

		public Settings.Receivers.IDirectoryScanReceiverSetting Setting
		{
			get
			{
				return (Settings.Receivers.IDirectoryScanReceiverSetting)base.baseSetting;
			}
		}

		protected override void FunctionPrepare(WorkflowInstance workflowInstance)
		{
			// A missing setting, or any value other than "name" (compared case-insensitively),
			// falls back to ordering by creation time, oldest first.
			orderByName = SharedSettings.DirectoryScannerOrder?.Equals("name", StringComparison.OrdinalIgnoreCase) ?? false;

			this.Files = new List<FileInfo>();
			AddCurrentFilesToList();

			// With EndAfterProcessing the run covers only the files listed just now, and nothing
			// created later is queued.
			if (!Setting.EndAfterProcessing)
				Watch();

		}

		private void AddCurrentFilesToList()
		{
			// The lock keeps this append from interleaving with OnCreated on the watcher's thread
			// and with removals in FunctionGetNext. Entries are appended, not merged, so a rescan
			// can queue a path that is already queued.
			lock (this.Files)
			{
				IOrderedEnumerable<FileInfo> files;
				if (orderByName)
					files = new DirectoryInfo(GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVariableValues(Setting.DirectoryPath)).GetFiles(GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVariableValues(Setting.DirectoryFilter), SearchOption.TopDirectoryOnly).OrderBy(f => f.Name);
				else
					files = new DirectoryInfo(GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVariableValues(Setting.DirectoryPath)).GetFiles(GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVariableValues(Setting.DirectoryFilter), SearchOption.TopDirectoryOnly).OrderBy(f => f.CreationTime);
				foreach (var file in files)
				{
					this.Files.Add(file);
				}
			}
		}

		private bool IsFileLocked(FileInfo file)
		{
			FileStream stream = null;

			try
			{
				// Exclusive read-write access with FileShare.None fails while any other handle is
				// open, and that failure is what counts as locked.
				stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
			}
			catch (IOException)
			{
				//the file is unavailable because it is:
				//still being written to
				//or being processed by another thread
				//or does not exist (has already been processed)
				return true;
			}
			finally
			{
				if (stream != null)
					stream.Close();
			}

			//file is not locked
			return false;
		}

		protected override void FunctionClosed()
		{
			base.FunctionClosed();
			// The handlers are unhooked before disposal, so no later watcher event reaches
			// OnCreated or Watcher_Error.
			if (watcher != null)
			{
				watcher.Created -= this.OnCreated;
				watcher.Error -= this.Watcher_Error;
				watcher.Dispose();
				watcher = null;
			}
			if (this.DocumentManager != null)
			{
				this.DocumentManager.Dispose();
				this.DocumentManager = null;
			}

			if (messageEnumerator != null)
			{
				messageEnumerator.Dispose(); messageEnumerator = null;
			}
		}

		public List<FileInfo> Files { get; set; }

		private void Watch()
		{
			watcher.Path = GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVariableValues(Setting.DirectoryPath);
			watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
			watcher.Filter = GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVariableValues(Setting.DirectoryFilter);
			watcher.Created += this.OnCreated;
			watcher.Error += this.Watcher_Error;

			watcher.EnableRaisingEvents = true;
		}

		private void Watcher_Error(object sender, ErrorEventArgs e)
		{
			var ex = e.GetException();
			Log.Instance.Warn($"The File Watcher errored due to '{ex.Message}'. The watcher will be halted for a little bit, but will resume after the current messages are processed.", ex.Message);

			// Raising is switched off here and switched back on by FunctionGetNext once the list
			// is empty. When processed files leave the directory, that call also rescans it,
			// recovering files missed while the watcher was down.
			watcher.EnableRaisingEvents = false;
		}

		private void OnCreated(object source, FileSystemEventArgs e)
		{
			lock (this.Files)
			{
				// Only the path is captured here, and the file may still be being written.
				// WaitForFileToCopy allows for that when the entry reaches the head of the queue.
				this.Files.Add(new FileInfo(e.FullPath));
			}
		}

		public override event MessageReceivedEventHandler MessageReceived;
		public DocumentManager DocumentManager { get; set; }

		protected override void FunctionGetNext(WorkflowInstance workflowInstance)
		{
			// Pending goes back to true on every path that hands the workflow no message,
			// including each early return.
			Pending = false;
			if (this.DocumentManager == null)//Have not yet iterated over the first file
			{
				if (this.Files.Count > 0)
				{
					FileInfo file;
					lock (this.Files)
					{
						file = this.Files[0];
					}
					if (file == null)
					{
						Pending = true;
						return;
					}
					// An entry whose file is gone is dropped, one per call. This covers files
					// removed before their turn and paths queued twice that were already moved or
					// deleted.
					if (!File.Exists(file.FullName))
					{
						lock (this.Files)
						{
							Files.RemoveAt(0);
						}
						Pending = true;
						return;
					}
					currentFileName = file.Name;
					// Cleared so that the move on completion does not reuse a destination left
					// over from the previous file.
					destinationDirectory = null;

					// This step reads Files[0], so it must run before the RemoveAt below.
					WaitForFileToCopy();

					this.DocumentManager = new DocumentManager();
					this.DocumentManager.MessageType = this.Setting.MessageType;
					this.DocumentManager.MessageTypeOptions = this.Setting.MessageTypeOptions;
					this.DocumentManager.AutomaticValidation = false;
					this.DocumentManager.LineSeperator = Setting.LineSeperator;
					var DocumentManagerMessages = this.DocumentManager.YieldDocuments(file.FullName);
					messageEnumerator = DocumentManagerMessages.GetEnumerator();

					// The entry leaves the queue only after its file has been handed to the
					// DocumentManager. The code below then emits the file's first message in this
					// same call.
					lock (this.Files)
					{
						this.Files.RemoveAt(0);
					}
				}
				else
				{
					// First idle call after a watcher error: resume watching and, as with the timed
					// rescan below, rescan for files that arrived meanwhile only when processed files
					// leave the directory.
					if (watcher.EnableRaisingEvents == false && !Setting.EndAfterProcessing)
					{
						watcher.EnableRaisingEvents = true;
						// Restarts the one-minute rescan clock from the moment watching resumes.
						nextCheckForMoreFilesNotPickedUpByWatcher = DateTime.Now.AddMinutes(1);
						if (Setting.DeleteFileOnComplete || Setting.MoveIntoDirectoryOnComplete)
							AddCurrentFilesToList();
						Pending = true;
						return;
					}

					if (Setting.EndAfterProcessing)
					{
						Finished = true;
						Pending = true;
						return;
					}

					// Rescans happen only when completed files leave the directory; otherwise
					// every relist would queue already processed files again.
					if (Setting.DeleteFileOnComplete || Setting.MoveIntoDirectoryOnComplete)
					{
						if (nextCheckForMoreFilesNotPickedUpByWatcher < DateTime.Now)
						{
							AddCurrentFilesToList();
							nextCheckForMoreFilesNotPickedUpByWatcher = DateTime.Now.AddMinutes(1);
						}
					}
					Pending = true;
					return;
				}
			}

			if (this.DocumentManager != null)
			{
				var messages = DocumentManager.Messages;
			}

			bool lastFileProcessed = false;
			if (messageEnumerator.MoveNext())
			{
				workflowInstance.SetVariable("DirectoryScannerFileName", currentFileName);
				// The error directory is resolved for each message after the file name variable is
				// set, and it is kept for FunctionRollBack.
				directoryToMoveIntoOnError = workflowInstance.ProcessVariables(Setting.DirectoryToMoveIntoOnError);

				workflowInstance.AddActivity(FunctionHelpers.GetFunctionMessage(messageEnumerator.Current.ToString(), Setting.MessageType, Setting.MessageTypeOptions), Setting.Id);
				MessageLogger.Instance.AddMessage(new DravaZo.MessageLog.MessageEvent(workflowInstance.Message?.Text, workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Received));
				MessageReceived.Invoke(this, ref workflowInstance);
				if (Status == FunctionProviderStatuses.Canceled)
				{
					workflowInstance.MarkReceiverAsCompleted(Setting);
				}
			}
			else
			{
				// MoveNext returning false means every message in the file has been emitted. This
				// call emits nothing and only finishes the file.
				lastFileProcessed = true;
			}

			if (lastFileProcessed)
			{
				if (Setting.DeleteFileOnComplete == true)
				{
					File.Delete(this.DocumentManager.FilePath);
				}
				if (Setting.MoveIntoDirectoryOnComplete == true)
				{
					// destinationDirectory is set in FunctionAllFunctionsSucceded by this file's
					// messages; a file with none that succeeded resolves it now. The file keeps its
					// own name.
					destinationDirectory ??= workflowInstance.ProcessVariables(Setting.DirectoryToMoveInto);
					try
					{
						System.IO.Directory.CreateDirectory(destinationDirectory);
					}
					catch (Exception e)
					{
						throw new Exception($"Failed to move file after processing in the directory '{destinationDirectory}' due to {e.Message}");
					}
					// The file keeps its own name. For example, a.txt moved to destination done
					// becomes done\a.txt, replacing any existing file of that name.
					var newLocation = Path.Combine(destinationDirectory, Path.GetFileName(this.DocumentManager.FilePath));
					if (File.Exists(newLocation))
					{
						try
						{
							File.Delete(newLocation);
						}
						catch (Exception e)
						{
							throw new Exception($"Could not move file \"{this.DocumentManager.FilePath}\" after processing because the destination already has a file of the same name \"{newLocation}\" that could not be removed.",e);
						}
					}
					File.Move(this.DocumentManager.FilePath, newLocation);
				}
				// Files.Count is checked after the file has left the queue, so with
				// EndAfterProcessing the last file ends the run here rather than on the next idle
				// call.
				if (Files.Count == 0 && Setting.EndAfterProcessing)
				{
					Finished = true;
				}
				Pending = true;
				// Nulling DocumentManager here makes the next FunctionGetNext open the next queued
				// file.
				DisposeDocumentManagerAndUnlockFile();
			}
		}

		/// <summary>
		/// Checks whether the head file is locked up to six times, with sleeps of 100, 100, 100,
		/// 500, 500 and 500 ms, and returns as soon as a check finds it free. At most 1.8 seconds
		/// pass, and the caller opens the file even if it is still locked.
		/// </summary>
		private void WaitForFileToCopy()
		{
			FileInfo file = new FileInfo(Files[0].FullName);
			if (IsFileLocked(file))
				Thread.Sleep(100);
			else
				return;
			if (IsFileLocked(file))
				Thread.Sleep(100);
			else
				return;
			if (IsFileLocked(file))
				Thread.Sleep(100);
			else
				return;
			if (IsFileLocked(file))
				Thread.Sleep(500);
			else
				return;
			if (IsFileLocked(file))
				Thread.Sleep(500);
			else
				return;
			if (IsFileLocked(file))
				Thread.Sleep(500);
		}

		protected override void FunctionAllFunctionsSucceded(WorkflowInstance workflowInstance)
		{
			base.FunctionAllFunctionsSucceded(workflowInstance);

			try
			{
				if (this.DocumentManager != null)
				{
					fileName = Path.GetFileName(this.DocumentManager.FilePath);
					// Resolved with this instance's variables and stored for the move that runs
					// once the file's last message has been read. Opening the next file clears it.
					this.destinationDirectory = workflowInstance.ProcessVariables(Setting.DirectoryToMoveInto);
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

		protected override void FunctionRollBack(WorkflowInstance workflowInstance)
		{
			base.FunctionRollBack(workflowInstance);
			if (this.DocumentManager == null)
				return; //Never had a file to process
			var filePath = this.DocumentManager.FilePath;
			if (workflowInstance.HasErrored)
			{
				try
				{
					// Only an errored workflow triggers an action. Any failure, including the
					// inner wrapped ones, is rethrown with the receiver's previous ErrorMessage
					// folded into the new one.
					switch (Setting.ErrorAction)
					{
						case ErrorActions.StopWorkflow:
							// The file and its DocumentManager stay in place, and only the manager
							// is asked to stop the workflow.
							Manager.StopWorkflowRequestedByWorkflow = true;
							break;
						case ErrorActions.MoveToDirectory:
							var originalFileName = Path.GetFileName(this.DocumentManager.FilePath);
							try
							{
								System.IO.Directory.CreateDirectory(directoryToMoveIntoOnError);
							}
							catch (Exception e)
							{
								throw new Exception($"Failed to move errored file after processing in the directory '{directoryToMoveIntoOnError}' due to {e.Message}");
							}
							var newLocation = Path.Combine(directoryToMoveIntoOnError, originalFileName);
							if (File.Exists(newLocation))
							{
								try
								{
									File.Delete(newLocation);
								}
								catch (Exception e)
								{
									throw new Exception($"Could not move errored file \"{this.DocumentManager.FilePath}\" after processing because the destination already has a file of the same name \"{newLocation}\" that could not be removed.",e);
								}
							}
							// The manager keeps the file open until it is disposed, so it is
							// released before the move. The next FunctionGetNext then starts on
							// the next queued file, and any messages left unread in this one are
							// skipped.
							DisposeDocumentManagerAndUnlockFile();
							File.Move(filePath, newLocation);
							break;
						case ErrorActions.Delete:
							try
							{
								// Disposed first for the same reason as in the move case: the open
								// manager would block the delete.
								DisposeDocumentManagerAndUnlockFile();
								File.Delete(filePath);
							}
							catch (Exception e)
							{
								throw new Exception($"Failed to delete errored file after processing in the directory '{filePath}' due to {e.Message}");
							}
							break;
					}

				}
				catch (Exception e)
				{
					this.ErrorMessage = "Failed to handle directory scanner error '" + ErrorMessage + "' due to '" + e.Message + "'";
					throw new Exception(this.ErrorMessage);
				}
			}
		}

		private void DisposeDocumentManagerAndUnlockFile()
		{
			this.DocumentManager.Dispose();
			this.DocumentManager = null; //Until the file is complete there is a lock on it that causes us to fail to do the following.
			messageEnumerator.Dispose(); messageEnumerator = null;
		}
	}
}
