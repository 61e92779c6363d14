/*
 * Appends each message to a file whose path is resolved from the setting at run time, and can move
 * finished files into another directory under a timestamped name. FunctionSend writes the message
 * (decoded bytes for Binary, otherwise text plus a line break), writes a header first into a new
 * CSV or Text file, and counts writes in counter; when counter reaches MaxRecordsPerFile the file
 * is moved. lastFilePath and lastDirectory remember the previous send's target, so a path change
 * between sends, and FunctionClosed at the end, can move the file that was being filled.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace DravaZo.Functions.Senders
{
    /// <summary>
    /// Summary description for FileWriterSender.
    /// </summary>
    public class FileWriterSender : Sender, ISender, IFunctionProvider
    {
        /// <summary>
        /// Messages written to the current file since the last move; reset to 0 only when MoveFile
        /// actually moves a file.
        /// </summary>
        int counter = 0;
        /// <summary>
        /// Replaced in FunctionPrepare, so this value applies only until preparation runs.
        /// </summary>
        Encoding encoding = Encoding.Default;
        /// <summary>
        /// Target of the previous send; empty until the first send completes.
        /// </summary>
        string lastFilePath = "";
        string lastDirectory = "";
        /// <summary>
        /// Constructor
        /// </summary>
        public FileWriterSender()
        {

        }

        public Settings.Senders.IFileWriterSenderSetting Setting
        {
            get { return (Settings.Senders.IFileWriterSenderSetting)baseSetting; }
        }

        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
            encoding = Helpers.GetEncoding(useByteOrderMarker: true);
        }

        private void EnsureFullDirectoryPathExists(WorkflowInstance workflowInstance)
        {
            // Creates the directory part of the resolved file path; CreateDirectory does nothing
            // for a directory that already exists, so repeating this on every write is harmless.
            System.IO.FileInfo fileInfo = new System.IO.FileInfo(Setting.FilePathToWriteRuntimeValue(workflowInstance));
            Directory.CreateDirectory(fileInfo.DirectoryName);
            if (Setting.MoveIntoDirectoryOnComplete)
            {
                Directory.CreateDirectory(Setting.DirectoryToMoveIntoRuntimeValue(workflowInstance));
            }
        }

        protected override void FunctionClosed()
        {
            // Moves the last file written, so a partly filled file is still moved when the
            // workflow stops.
            if (Setting.MoveIntoDirectoryOnComplete)
            {
                this.MoveFile();
            }
        }

        protected override void FunctionSend(WorkflowInstance workflowInstance)
        {
            MessageLog.MessageLogger.Instance.AddMessage(new MessageLog.MessageEvent(workflowInstance.Message?.Text, workflowInstance, Setting.Id, MessageLog.LogItemStatus.Processing, MessageLog.LogItemDataType.Sent));

            string filepath = Setting.FilePathToWriteRuntimeValue(workflowInstance);
            string directoryToMoveInto = Setting.DirectoryToMoveIntoRuntimeValue(workflowInstance);

            // checking if an used changed the file at the last possible moment
            if (Setting.MoveIntoDirectoryOnComplete && !string.IsNullOrEmpty(lastFilePath) && lastFilePath != filepath)
            {
                this.MoveFile(lastFilePath, lastDirectory);
            }
            // Empty or null messages write nothing and do not raise counter, but the record limit
            // check below still runs.
            if (!string.IsNullOrEmpty(workflowInstance.Message?.Text))
            {
                counter++;
                this.EnsureFullDirectoryPathExists(workflowInstance);

                if (Setting.MessageType == MessageTypes.Binary)
                {
                    // Binary messages arrive as Base64 text and are decoded here; WriteAllBytes
                    // replaces the file, so each binary message overwrites the previous one at the
                    // same path.
                    File.WriteAllBytes(filepath, Convert.FromBase64String(workflowInstance.Message?.Text));
                }
                else
                {
                    if (Setting.MessageType == MessageTypes.CSV)
                    {
                        if (Setting.MessageTypeOptions is Workflow.MessageTypeOptions.ICsvMessageTypeOptions csvoptions)
                        {
                            // The header is written before the message so it becomes the file's
                            // first line.
                            this.AddHeaderIfRequired(workflowInstance, filepath, csvoptions.HeaderRuntimeValue(workflowInstance));
                        }
                    }
                    if (Setting.MessageType == MessageTypes.Text)
                    {
                        if (Setting.MessageTypeOptions is Workflow.MessageTypeOptions.ITextMessageTypeOptions textoptions)
                        {
                            this.AddHeaderIfRequired(workflowInstance, filepath, textoptions.HeaderRuntimeValue(workflowInstance));
                        }
                    }
                    // Every message type except HL7V2 gets a line break after each message.
                    string appended = "";


                    if (Setting.MessageType == MessageTypes.HL7V2)
                    {
                        // The workflow works with segments ending in \r only
                        // Therefore we must never append \r\n because we convert \r\n to \r.
                        // If we were to add \r as well, then this would result in 1 segment becoming two.
                        // If we don't add \r\n, then we get 1 segment, but it won't be \r\n but just the \r

                        // However, if we have more than 1 message per file, and we are not typing a message, then we should seperate the entries into new lines.
                        if (Setting.MaxRecordsPerFile > 1)
                        {
                            appended = Environment.NewLine;
                        }
                    }
                    else
                    {
                        appended = Environment.NewLine;
                    }
                    // AppendAllText creates the file when it is missing, so the first message
                    // starts a new file.
                    File.AppendAllText(filepath, workflowInstance.Message?.Text + appended, encoding);

                }
            }
            // Example with MaxRecordsPerFile 3: the third written message makes counter 3, the
            // file is moved and counter returns to 0, provided moving is enabled.
            if (Setting.MaxRecordsPerFile <= counter)
            {
                this.MoveFile(workflowInstance);
            }
            MessageLog.MessageLogger.Instance.AddMessage(new MessageLog.MessageEvent("", workflowInstance, Setting.Id, MessageLog.LogItemStatus.Completed, MessageLog.LogItemDataType.Sent));
            lastFilePath = filepath;
            // Read after any move, so the next send compares against this send's path and
            // directory.
            lastDirectory = Setting.DirectoryToMoveIntoRuntimeValue(workflowInstance);

        }

        private void AddHeaderIfRequired(WorkflowInstance workflowInstance, string filepath, string headers)
        {
            // The header goes only into a file that does not exist yet, so each file gets it once,
            // and a file started after a move gets it again.
            if (!string.IsNullOrEmpty(headers) && !File.Exists(filepath))
            {
                System.IO.File.AppendAllText(filepath, headers + System.Environment.NewLine, encoding);

            }
        }

        /// <summary>
        /// Used on close, with the paths saved by the last send.
        /// </summary>
        private void MoveFile()
        {
            this.MoveFile(lastFilePath, lastDirectory);
        }

        /// <summary>
        /// Uses the paths resolved for the current message.
        /// </summary>
        private void MoveFile(WorkflowInstance workflowInstance)
        {
            this.MoveFile(Setting.FilePathToWriteRuntimeValue(workflowInstance), Setting.DirectoryToMoveIntoRuntimeValue(workflowInstance));
        }


        private void MoveFile(string file, string directory)
        {
            // A missing file or disabled moving leaves everything unchanged, including counter.
            if (System.IO.File.Exists(file) && Setting.MoveIntoDirectoryOnComplete)
            {
                counter = 0;
                FileInfo fileinfo = new FileInfo(file);
                // The name stem gets a timestamp before the extension. For example, out.txt
                // becomes out + yyyyMMddHHmmss + .txt, where HH is the 24-hour clock.
                string newFileName = fileinfo.Name.Substring(0, fileinfo.Name.Length - fileinfo.Extension.Length) + String.Format("{0:yyyyMMddHHmmss}", DateTime.Now) + fileinfo.Extension;
                int suffixNumber = 0;
                // If the target name is taken, -1, -2 and so on are added before the extension, so
                // out<stamp>.txt becomes out<stamp>-1.txt; the timestamp is read again on each
                // try.
                while (System.IO.File.Exists(Path.Combine(directory, newFileName)))
                {
                    suffixNumber++;
                    newFileName = fileinfo.Name.Substring(0, fileinfo.Name.Length - fileinfo.Extension.Length) + String.Format("{0:yyyyMMddHHmmss}", DateTime.Now) + "-" + suffixNumber.ToString() + fileinfo.Extension;
                }
                System.IO.File.Move(file, Path.Combine(directory, newFileName));
            }


        }
    }
}
