/*
 * Settings for scanning a directory: path and filter, whether to end after processing or look for
 * new files, and whether to delete or move a file on completion. It also sets the action and move
 * target used on error and the line separator.
 */
using DravaZo.Functions.Senders;

namespace DravaZo.Functions.Settings
{
    public interface IDirectoryScanSetting : IFunctionWithMessageSetting
    {
        string DirectoryPath { get; set; }
        string DirectoryFilter { get; set; }
        bool EndAfterProcessing { get; set; }
        bool SearchForNewFiles { get; set; }
        bool DeleteFileOnComplete { get; set; }
        bool MoveIntoDirectoryOnComplete { get; set; }
        string DirectoryToMoveInto { get; set; }

        ErrorActions ErrorAction { get; set; }
        string DirectoryToMoveIntoOnError { get; set; }

        LineSeperators LineSeperator { get; set; }
    }

    /// <summary>
    /// Choices for ErrorAction; MoveToDirectory sits beside the DirectoryToMoveIntoOnError path.
    /// </summary>
    public enum ErrorActions
    {
        StopWorkflow, Retry, MoveToDirectory, Delete
    }
}
