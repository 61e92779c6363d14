/*
 * Shows one log entry's response, source, error or variable text, one part at a time, with toggle
 * buttons to switch between them. On load it reveals a button for each part that has content and
 * picks which part to show first. Each button click swaps the Message text and writes the choice
 * to ParentLogViewer.DetailTabShown, which the next load reads. logItem and ParentLogViewer must
 * be set before the control loads.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.Folding;
using IntegrationHost.Types;
using Microsoft.Win32;
using NLog;

namespace IntegrationHost.Client.MessageLog
{
    /// <summary>
    /// Interaction logic for ExternalViewer.xaml
    /// </summary>
    public partial class ExternalViewer : UserControl
    {

        public ExternalViewer()
        {
            InitializeComponent();
        }

        public LogItem logItem { get; set; }

        /// <summary>
        /// Picks the first part in two passes. The first pass checks response, source, error and
        /// variables in that order, and each one present overwrites Message, so the last present
        /// part wins: an entry with source and error text opens on the error.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!String.IsNullOrWhiteSpace(logItem.ResponseMessage))
            {
                ShowResponseMessageButton.Visibility = Visibility.Visible;
                ShowResponseMessageButton.IsChecked = true;
                Message = logItem.ResponseMessage;
                SetMessageType();
            }
            if (!String.IsNullOrWhiteSpace(logItem.SourceMessage))
            {
                ShowSourceMessageButton.Visibility = Visibility.Visible;
                ShowSourceMessageButton.IsChecked = true;
                Message = logItem.SourceMessage;
                SetMessageType();
            }
            if (!String.IsNullOrWhiteSpace(logItem.ErrorMessage))
            {
                ShowErrorMessageButton.Visibility = Visibility.Visible;
                ShowErrorMessageButton.IsChecked = true;
                Message = logItem.ErrorMessage;
            }
            if (logItem.Variables.Count > 0)
            {
                ShowVariablesMessageButton.Visibility = Visibility.Visible;
                ShowVariablesMessageButton.IsChecked = true;
                Message = GetVariablesText();
            }
            // The second pass overrides that choice with the parent's remembered tab when that
            // part has text here; this pass covers only response, source and error.
            if (ParentLogViewer.DetailTabShown == LogItemDataType.ResponseMessage && !String.IsNullOrWhiteSpace(logItem.ResponseMessage))
            {
                ShowResponseMessageButton.Visibility = Visibility.Visible;
                ShowResponseMessageButton.IsChecked = true;
                Message = logItem.ResponseMessage;
                SetMessageType();
            }
            if (ParentLogViewer.DetailTabShown == LogItemDataType.SourceMessage && !String.IsNullOrWhiteSpace(logItem.SourceMessage))
            {
                ShowSourceMessageButton.Visibility = Visibility.Visible;
                ShowSourceMessageButton.IsChecked = true;
                Message = logItem.SourceMessage;
                SetMessageType();
            }
            if (ParentLogViewer.DetailTabShown == LogItemDataType.Error && !String.IsNullOrWhiteSpace(logItem.ErrorMessage))
            {
                ShowErrorMessageButton.Visibility = Visibility.Visible;
                ShowErrorMessageButton.IsChecked = true;
                Message = logItem.ErrorMessage;
            }
        }
        public MessageLogViewer ParentLogViewer { get; set; }

        /// <summary>
        /// The setter only stores the value and raises no change event.
        /// </summary>
        private string message;
        public string Message
        {
            get
            {
                return message;
            }
            set
            {
                message = value;
            }
        }
        private MessageTypes messageType { get; set; }

        /// <summary>
        /// Stores the type FunctionHelpers.DeterminMessageType returns for the current Message;
        /// only the load code calls it, and only for response and source text.
        /// </summary>
        private void SetMessageType()
        {
            this.messageType = FunctionHelpers.DeterminMessageType(this.Message);
        }

        /// <summary>
        /// Each button handler shows its part and records the choice on the parent, so the second
        /// pass of the next load can reopen the same tab.
        /// </summary>
        private void ShowSourceMessageButton_Click(object sender, RoutedEventArgs e)
        {
            Message = logItem.SourceMessage;
            ParentLogViewer.DetailTabShown = LogItemDataType.SourceMessage;
        }

        private void ShowResponseMessageButton_Click(object sender, RoutedEventArgs e)
        {
            Message = logItem.ResponseMessage;
            ParentLogViewer.DetailTabShown = LogItemDataType.ResponseMessage;
        }

        private void ShowErrorMessageButton_Click(object sender, RoutedEventArgs e)
        {
            Message = logItem.ErrorMessage;
            ParentLogViewer.DetailTabShown = LogItemDataType.Error;
        }

        private void ShowVariablesMessageButton_Click(object sender, RoutedEventArgs e)
        {
            string msg = GetVariablesText();
            Message = msg;
            ParentLogViewer.DetailTabShown = LogItemDataType.Variables;
        }

        /// <summary>
        /// Writes each variable as "Name - Value" followed by an empty line. With a=1 and b=2 the
        /// result is four lines: "a - 1", a blank line, "b - 2", and another blank line. An empty
        /// list gives an empty string.
        /// </summary>
        private string GetVariablesText()
        {
            StringBuilder sb = new StringBuilder();
            
            foreach (Variable currentVariable in logItem.Variables)
            {
                sb.Append(currentVariable.Name); sb.Append(" - "); sb.AppendLine(currentVariable.Value);
                sb.AppendLine();
            }
            
            return sb.ToString();
        }
    }
}
