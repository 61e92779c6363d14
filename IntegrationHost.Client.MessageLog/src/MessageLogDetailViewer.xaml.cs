/*
 * A WPF control that shows one log item's source message, response message, error text and
 * variables, switching between an AvalonEdit editor, an error text box and a variables grid. On
 * load it reveals a toggle button for each part the item has, then opens the part named by the
 * parent viewer's DetailTabShown if that part exists, and otherwise the source. Each switch loads
 * the text through SetEditorText, picks syntax highlighting in SetMessageType and raises the
 * parent's OnLogItemSelected with a LogData for that part. Editor caret, mouse-move and
 * mouse-leave events are passed on to the parent. Caret events are held back while text is being
 * loaded in code or while a drag is over the control.
 */
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Editing;
using IntegrationHost.Client.MessageLog.Properties;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace IntegrationHost.Client.MessageLog
{
	public partial class MessageLogDetailViewer : UserControl
	{


        /// <summary>
        /// When set to true, editorsGrid is collapsed and SetMessageType stops loading
        /// highlighting. Setting it back to false does not make the grid visible again.
        /// </summary>
        bool useExternalEditor = false;
        public bool UseExternalEditor
        {
            get { return useExternalEditor; }
            set 
            { 
                useExternalEditor = value;
                if (useExternalEditor)
                    this.editorsGrid.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Read by every view method without a null check, so it must be assigned before the
        /// control loads.
        /// </summary>
        public IntegrationHost.Types.LogItem logItem { get; set; }
        /// <summary>
        /// Loaded can fire more than once in WPF, for example when the control is added to the
        /// visual tree again. This flag makes sure the initial view is set up only once.
        /// </summary>
        bool loaded = false;
        /// <summary>
        /// True only while SetEditorText is replacing the editor text. Caret_PositionChanged checks
        /// it so that caret moves caused by loading text are not reported to the parent as user
        /// moves.
        /// </summary>
        bool updatingEditorText = false;

        /// <summary>
        /// The right-click handler moves the caret to the clicked point. The caret handler reports
        /// moves to the parent. The font size comes from the user settings.
        /// </summary>
        public MessageLogDetailViewer()
        {
            InitializeComponent();
            editor.TextArea.TextView.ElementGenerators.Add(new CustomVisualLineElementGenerator());
            editor.WordWrap = true;
            this.editor.FontSize = Settings.Default.MessageFontSize;
            this.editor.TextArea.MouseRightButtonDown += TextArea_MouseRightButtonDown;
            this.editor.TextArea.Caret.PositionChanged += Caret_PositionChanged;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (loaded)
                return;
            loaded = true;
            SendThisMessageToDravaZoMenuItem.Header = ParentLogViewer.OpenThisMessageText;
            SendAllMessagesToDravaZoMenuItem.Header = ParentLogViewer.OpenAllMessagesText;

            // The four blocks below run in the order response, source, error, variables. Each
            // block that finds data reveals its button and overwrites the visibility set by the
            // blocks before it. For example, an item with a response and a source ends up with the
            // source in the editor. None of these blocks notifies the parent; the choice after
            // them settles the final view.
            if (!String.IsNullOrWhiteSpace(logItem.ResponseMessage))
            {
                ShowResponseMessageButton.Visibility = Visibility.Visible;
                ShowResponseMessageButton.IsChecked = true;
                errorTextbox.Visibility = Visibility.Collapsed;
                variablesGrid.Visibility = Visibility.Collapsed;
                editor.Visibility = Visibility.Visible;
                SetEditorText(logItem.ResponseMessage);
                SetMessageType();
            }

            if (!String.IsNullOrWhiteSpace(logItem.SourceMessage))
            {
                ShowSourceMessageButton.Visibility = Visibility.Visible;
                ShowSourceMessageButton.IsChecked = true;
                errorTextbox.Visibility = Visibility.Collapsed;
                variablesGrid.Visibility = Visibility.Collapsed;
                editor.Visibility = Visibility.Visible;
                SetEditorText(logItem.SourceMessage);
                SetMessageType();
            }

            if (!String.IsNullOrWhiteSpace(logItem.ErrorMessage))
            {
                ShowErrorMessageButton.Visibility = Visibility.Visible;
                ShowErrorMessageButton.IsChecked = true;
                variablesGrid.Visibility = Visibility.Collapsed;
                errorTextbox.Visibility = Visibility.Visible;
                editor.Visibility = Visibility.Collapsed;
                errorTextbox.Text = logItem.ErrorMessage;
            }

            if (logItem.Variables != null && logItem.Variables.Count > 0)
            {
                ShowVariablesMessageButton.Visibility = Visibility.Visible;
                ShowVariablesMessageButton.IsChecked = true;
                errorTextbox.Visibility = Visibility.Collapsed;
                variablesGrid.Visibility = Visibility.Visible;
                editor.Visibility = Visibility.Collapsed;
                variablesGrid.ItemsSource = logItem.Variables;
            }

            // The view the parent last showed wins if this item has that part. Each branch raises
            // OnLogItemSelected exactly once. The Response, Error and fallback branches do not
            // write DetailTabShown. So if an item lacks the remembered part, the parent keeps that
            // preference for the next item.
            if (this.ParentLogViewer.DetailTabShown == IntegrationHost.Types.LogItemDataType.Response && !String.IsNullOrWhiteSpace(logItem.ResponseMessage))
            {
                ShowResponseMessageButton.Visibility = Visibility.Visible;
                ShowResponseMessageButton.IsChecked = true;
                errorTextbox.Visibility = Visibility.Collapsed;
                variablesGrid.Visibility = Visibility.Collapsed;
                editor.Visibility = Visibility.Visible;
                SetEditorText(logItem.ResponseMessage);
                SetMessageType();
                ParentLogViewer.OnLogItemSelected(new LogData() { Text = logItem.ResponseMessage, DataType = IntegrationHost.Types.LogItemDataType.Response, Variables = logItem.Variables, ActivityName = logItem.Name, StartDate = logItem.StartDateString });
            }
            else if (this.ParentLogViewer.DetailTabShown == IntegrationHost.Types.LogItemDataType.Source && !String.IsNullOrWhiteSpace(logItem.SourceMessage))
            {
                ShowTheSource();
            }
            else if (this.ParentLogViewer.DetailTabShown == IntegrationHost.Types.LogItemDataType.Error && !String.IsNullOrWhiteSpace(logItem.ErrorMessage))
            {
                ShowErrorMessageButton.Visibility = Visibility.Visible;
                ShowErrorMessageButton.IsChecked = true;
                variablesGrid.Visibility = Visibility.Collapsed;
                errorTextbox.Visibility = Visibility.Visible;
                editor.Visibility = Visibility.Collapsed;
                errorTextbox.Text = logItem.ErrorMessage;
                ParentLogViewer.OnLogItemSelected(new LogData() { Text = logItem.ErrorMessage, DataType = IntegrationHost.Types.LogItemDataType.Error, Variables = logItem.Variables, ActivityName = logItem.Name, StartDate = logItem.StartDateString });
            }
            else if (this.ParentLogViewer.DetailTabShown == IntegrationHost.Types.LogItemDataType.Variables && logItem.Variables != null && logItem.Variables.Count > 0)
            {
                // The handler does not read its event arguments, so passing null is accepted. It
                // also writes DetailTabShown back to the parent with the value it already holds.
                ShowVariablesMessageButton_Click(this, null);
            }
            else
            {
                // This fallback also runs when the item has no source message, in which case the
                // editor is given that empty or null text.
                ShowTheSource();
            }

        }

        /// <summary>
        /// The finally block clears the flag even if setting the text throws. Without it, every
        /// later caret move would be silently dropped.
        /// </summary>
        private void SetEditorText(string text)
        {
            try
            {
                updatingEditorText = true;
                editor.Text = text;
            }
            finally
            {
                updatingEditorText = false;
            }
        }

        /// <summary>
        /// Unlike ShowSourceMessageButton_Click, this also reveals and checks the source button. It
        /// leaves the parent's DetailTabShown untouched.
        /// </summary>
        private void ShowTheSource()
        {
            ShowSourceMessageButton.Visibility = Visibility.Visible;
            ShowSourceMessageButton.IsChecked = true;
            errorTextbox.Visibility = Visibility.Collapsed;
            variablesGrid.Visibility = Visibility.Collapsed;
            editor.Visibility = Visibility.Visible;
            SetEditorText(logItem.SourceMessage);
            SetMessageType();
            ParentLogViewer.OnLogItemSelected(new LogData() { Text = logItem.SourceMessage, DataType = IntegrationHost.Types.LogItemDataType.Source, Variables = logItem.Variables, ActivityName = logItem.Name, StartDate = logItem.StartDateString });
        }

        /// <summary>
        /// The type last detected from the editor text. It is stored even when an external editor
        /// is used and highlighting is skipped.
        /// </summary>
        MessageTypes messageType;
        /// <summary>
        /// Detection reads editor.Text, so this must be called after SetEditorText. Each case opens
        /// an embedded .xshd resource whose name is MessageLogViewer's namespace plus
        /// ".Highlighters." plus a file name, and hands the stream to AddCustomHighlighting. The
        /// using block disposes the stream afterwards. Text and Binary share the variable
        /// highlighting file. Any other type leaves the previous highlighting in place.
        /// </summary>
        private void SetMessageType()
        {
            messageType = FunctionHelpers.DeterminMessageType(editor.Text);

            if (this.useExternalEditor)
                return;

            switch (messageType)
            {
                case MessageTypes.HL7V2:
                    using (Stream s = typeof(MessageLogViewer).Assembly.GetManifestResourceStream(typeof(MessageLogViewer).Namespace + ".Highlighters.CustomHighlighting.xshd"))
                    {
                        this.editor.SyntaxHighlighting = this.editor.AddCustomHighlighting(s);
                    }
                    break;
                case MessageTypes.XML:
                    using (Stream s = typeof(MessageLogViewer).Assembly.GetManifestResourceStream(typeof(MessageLogViewer).Namespace + ".Highlighters.CustomXMLHighlighting.xshd"))
                    {
                        this.editor.SyntaxHighlighting = this.editor.AddCustomHighlighting(s);
                    }
                    break;
                case MessageTypes.CSV:
                    using (Stream s = typeof(MessageLogViewer).Assembly.GetManifestResourceStream(typeof(MessageLogViewer).Namespace + ".Highlighters.CustomCSVHighlighting.xshd"))
                    {
                        this.editor.SyntaxHighlighting = this.editor.AddCustomHighlighting(s);
                    }
                    break;
                case MessageTypes.SQL:
                    using (Stream s = typeof(MessageLogViewer).Assembly.GetManifestResourceStream(typeof(MessageLogViewer).Namespace + ".Highlighters.CustomSQLHighlighting.xshd"))
                    {
                        this.editor.SyntaxHighlighting = this.editor.AddCustomHighlighting(s);
                    }
                    break;
                case MessageTypes.JSON:
                    using (Stream s = typeof(MessageLogViewer).Assembly.GetManifestResourceStream(typeof(MessageLogViewer).Namespace + ".Highlighters.JSONHighlighting.xshd"))
                    {
                        this.editor.SyntaxHighlighting = this.editor.AddCustomHighlighting(s);
                    }
                    break;
                case MessageTypes.Text:
                    using (Stream s = typeof(MessageLogViewer).Assembly.GetManifestResourceStream(typeof(MessageLogViewer).Namespace + ".Highlighters.CustomVariableHighlighting.xshd"))
                    {
                        this.editor.SyntaxHighlighting = this.editor.AddCustomHighlighting(s);
                    }
                    break;
                case MessageTypes.Binary:
                    using (Stream s = typeof(MessageLogViewer).Assembly.GetManifestResourceStream(typeof(MessageLogViewer).Namespace + ".Highlighters.CustomVariableHighlighting.xshd"))
                    {
                        this.editor.SyntaxHighlighting = this.editor.AddCustomHighlighting(s);
                    }
                    break;
                default:
                    break;
            }
        }



        /// <summary>
        /// Returns whatever source or response text was last loaded. The error and variables views
        /// never change the editor text.
        /// </summary>
        public string CurrentText
        {
            get { return this.editor.Text; }
        }

        /// <summary>
        /// Storing the tab on the parent is what lets the next detail viewer open on the same tab
        /// during its Loaded handler.
        /// </summary>
        private void ShowSourceMessageButton_Click(object sender, RoutedEventArgs e)
        {
            errorTextbox.Visibility = Visibility.Collapsed;
            variablesGrid.Visibility = Visibility.Collapsed;
            editor.Visibility = Visibility.Visible;
            SetEditorText(logItem.SourceMessage);
            SetMessageType();
            ParentLogViewer.DetailTabShown = IntegrationHost.Types.LogItemDataType.Source;
            ParentLogViewer.OnLogItemSelected(new LogData() { Text = logItem.SourceMessage, DataType = IntegrationHost.Types.LogItemDataType.Source, Variables = logItem.Variables, ActivityName = logItem.Name, StartDate = logItem.StartDateString });
        }

        private void ShowResponseMessageButton_Click(object sender, RoutedEventArgs e)
        {
            errorTextbox.Visibility = Visibility.Collapsed;
            variablesGrid.Visibility = Visibility.Collapsed;
            editor.Visibility = Visibility.Visible;
            SetEditorText(logItem.ResponseMessage);
            SetMessageType();
            ParentLogViewer.DetailTabShown = IntegrationHost.Types.LogItemDataType.Response;
            ParentLogViewer.OnLogItemSelected(new LogData() { Text = logItem.ResponseMessage, DataType = IntegrationHost.Types.LogItemDataType.Response, Variables = logItem.Variables, ActivityName = logItem.Name, StartDate = logItem.StartDateString });
        }

        /// <summary>
        /// The error text goes into the plain text box, so the editor content and its highlighting
        /// stay as they were.
        /// </summary>
        private void ShowErrorMessageButton_Click(object sender, RoutedEventArgs e)
        {
            errorTextbox.Visibility = Visibility.Visible;
            variablesGrid.Visibility = Visibility.Collapsed;
            editor.Visibility = Visibility.Collapsed;
            errorTextbox.Text = logItem.ErrorMessage;
            ParentLogViewer.DetailTabShown = IntegrationHost.Types.LogItemDataType.Error;
            ParentLogViewer.OnLogItemSelected(new LogData() { Text = logItem.ErrorMessage, DataType = IntegrationHost.Types.LogItemDataType.Error, Variables = logItem.Variables, ActivityName = logItem.Name, StartDate = logItem.StartDateString });
        }

        /// <summary>
        /// The grid binds to the variable list directly, while the parent receives the flattened
        /// text from GetVariablesText. Loaded only shows this button or calls this handler when
        /// Variables has items.
        /// </summary>
        private void ShowVariablesMessageButton_Click(object sender, RoutedEventArgs e)
        {
            variablesGrid.Visibility = Visibility.Visible;
            errorTextbox.Visibility = Visibility.Collapsed;
            editor.Visibility = Visibility.Collapsed;
            string vars = GetVariablesText();
            variablesGrid.ItemsSource = logItem.Variables;
            ParentLogViewer.DetailTabShown = IntegrationHost.Types.LogItemDataType.Variables;
            ParentLogViewer.OnLogItemSelected(new LogData() { Text = vars, DataType = IntegrationHost.Types.LogItemDataType.Variables, Variables = logItem.Variables, ActivityName = logItem.Name, StartDate = logItem.StartDateString });
        }

        /// <summary>
        /// Each variable becomes its name, " - ", its value, and then an extra blank line. For
        /// example, Name "Id" with Value "7" gives "Id", " - ", "7", a line break and an empty
        /// line.
        /// </summary>
        private string GetVariablesText()
        {
            StringBuilder sb = new StringBuilder();
            foreach(var v in logItem.Variables)
            {
                sb.Append(v.Name);
                sb.Append(" - ");
                sb.AppendLine(v.Value);
                sb.AppendLine();
            }
            return sb.ToString();
        }

        public MessageLogViewer ParentLogViewer { get; set; }

        /// <summary>
        /// Set true on DragEnter. Set false on DragLeave and on any mouse move over the editor.
        /// While it is true, caret changes are not reported to the parent.
        /// </summary>
        public bool IsDragging { get; set; }

        /// <summary>
        /// The log item comes from the menu item's DataContext. If that is not a LogItem, null is
        /// passed on. Because this handler is async void, any failure from the send must be caught
        /// here, and it is shown in a message box.
        /// </summary>
        private async void SendThisMessageToDravaZoMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                IntegrationHost.Types.LogItem item = ((MenuItem)sender).DataContext as IntegrationHost.Types.LogItem;
                await this.ParentLogViewer.SendThisMessageToDravaZo(item);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Couldn't Send To DravaZo", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        /// <summary>
        /// Sends are delegated to the parent viewer. Errors are caught here and shown to the user
        /// in the same way as for a single message.
        /// </summary>
        private async void SendAllMessagesToDravaZoMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await this.ParentLogViewer.SendAllMessagesToDravaZo();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Couldn't Send To DravaZo", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        /// <summary>
        /// Moves the caret to the right-clicked point before the context menu opens. The position
        /// is null when the point maps to no text, and then the caret stays put. The move also
        /// triggers Caret_PositionChanged, so the parent is notified.
        /// </summary>
        private void TextArea_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            TextViewPosition? pos = this.editor.GetPositionFromPoint(e.GetPosition(this.editor));
            if (pos != null)
            {
                this.editor.TextArea.Caret.Position = pos.Value;
            }
        }

        /// <summary>
        /// Clears IsDragging on any plain mouse move. No drop handler here resets the flag, so this
        /// is what lets caret forwarding resume after a drag ends inside the control.
        /// </summary>
        private void Editor_MouseMove(object sender, MouseEventArgs e)
        {
            this.IsDragging = false;
            if (this.ParentLogViewer != null)
                this.ParentLogViewer.FireEditorMouseMove(this.editor, e);
        }

        private void Editor_MouseLeave(object sender, MouseEventArgs e)
        {
            if (this.ParentLogViewer != null)
                this.ParentLogViewer.FireEditorMouseLeave(this.editor, e);
        }

        /// <summary>
        /// Only caret moves made by the user reach the parent. Moves caused by loading text or made
        /// during a drag are ignored.
        /// </summary>
        private void Caret_PositionChanged(object sender, EventArgs e)
        {
            if (this.IsDragging || this.updatingEditorText)
                return;
            this.ParentLogViewer.FireEditorCaret_PositionChanged(this.editor, e);
        }

        private void CopyMessageMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MenuItem menuItem = sender as MenuItem;
                if (menuItem != null)
                {
                    // The editor is found through the context menu's PlacementTarget rather than
                    // this.editor. A failed cast or a null target throws, and the exception is
                    // caught and shown below.
                    TextEditor avalonEditor = ((ContextMenu)menuItem.Parent).PlacementTarget as TextEditor;
                    Clipboard.SetText(avalonEditor.Text);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Couldn't copy message", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UserControl_DragEnter(object sender, DragEventArgs e)
        {
            // Held true until DragLeave or the next editor mouse move, so that caret moves during
            // the drag are not forwarded.
            this.IsDragging = true;
        }

        private void UserControl_DragLeave(object sender, DragEventArgs e)
        {
            this.IsDragging = false;
        }
    }
}
