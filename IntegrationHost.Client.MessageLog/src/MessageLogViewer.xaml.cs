/*
 * A WPF control that lists message log entries for one workflow, fetched through the
 * IMessageLogSource that Start must supply before any load or action. Each load asks the source
 * for the first Take items, filtered by search text, date range, success/error radios and sort
 * order. Replies from superseded requests are dropped using a request counter, and the list is
 * padded with placeholder items up to the server's count so the scroll range reflects the total.
 * Scrolling near the end raises Take in steps and reloads, restoring the prior selection and
 * expansion. Expanding an item collapses the others and hosts a detail or activity viewer inside
 * it. Messages can also be written to a temp file for an external executable, or handed to the
 * open-messages event's subscribers.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

using IntegrationHost.Types;

namespace IntegrationHost.Client.MessageLog
{
    /// <summary>
    /// Interaction logic for MessageLogViewer.xaml
    /// </summary>
    public partial class MessageLogViewer : UserControl, IMessageLogViewer
    {
        /// <summary>
        /// Null until Start is called. LoadLogs, ReprocessMessage, ClearLogs and
        /// SendAllMessagesToDravaZo all dereference it.
        /// </summary>
        private IMessageLogSource? messageLogSource;
        /// <summary>
        /// Holds the latest results LoadLogs accepted. The scroll handler compares its item count
        /// with the server count to decide whether more items remain to fetch.
        /// </summary>
        private LogResults? logs;
        /// <summary>
        /// Incremented once per LoadLogs call, passed to the source, and echoed back in
        /// LogResults.Counter. A reply carrying a lower value belongs to an older request.
        /// </summary>
        private int logRequestCounter;

        /// <summary>
        /// Upper bound for both Take and the padded list length, so the list never holds more than
        /// 1000 entries.
        /// </summary>
        private const int maxTake = 1000;
        /// <summary>
        /// Number of items requested from offset 0 on each load. ResetPaging sets it to the
        /// on-screen row count, and the scroll handler grows it to 100, 300 and then maxTake.
        /// </summary>
        private int Take = 20; // Will be set when the view fills the page.
        /// <summary>
        /// Counts scroll-triggered loads since the last ResetPaging. The scroll handler uses it to
        /// pick the next growth step for Take.
        /// </summary>
        private int virtualPage = 1;


        /// <summary>
        /// Set by both mouse-down handlers to the data item under the clicked grid.
        /// </summary>
        private LogItem? currentLogItem;

        public string OpenThisMessageText { get; set; } = "Open this message in DravaZo";

        public string OpenAllMessagesText { get; set; } = "Open all messages in DravaZo";

        /// <summary>
        /// Non-empty only after a failed load. ShowOrHideNoItemsLabel then shows the label with
        /// this text as the list's tooltip.
        /// </summary>
        string errorMessage = "";

        public MessageLogViewer()
        {
            InitializeComponent();
            MessageLogViewerListBox.Background = Background; // Used to make the transparent highlighted text blocks have some backing color.
        }

        /// <summary>
        /// Only stores the source. Nothing is fetched until LoadLogs is called.
        /// </summary>
        public void Start(IMessageLogSource messageLogSource)
        {
            this.messageLogSource = messageLogSource; // This will allow external callers to control the viewer.
        }

        private void DeleteItemMessageMenuItem_Click(object sender, RoutedEventArgs e)
        {

        }

        private void SelectDescriptionFieldMessageDescriptionMenuItem_Click(object sender, RoutedEventArgs e)
        {
        }

        private void SelectDescriptionFieldPatientMenuItem_Click(object sender, RoutedEventArgs e)
        {
        }

        public bool UseExternalEditor { get; set; }

        public event EventHandler<LogData> LogItemSelected;

        /// <summary>
        /// Raises LogItemSelected with this control as sender. The null check skips the call when
        /// nothing is subscribed.
        /// </summary>
        public void OnLogItemSelected(LogData logData)
        {
            if (LogItemSelected != null)
                LogItemSelected(this, logData);
        }

        private void TextBlock_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private void MessageLogViewerListBox_Selected(object sender, SelectionChangedEventArgs e)
        {
        }

        private void SelectDescriptionFieldPatientMenuItem_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void OpenItemMessageNewTabMenuItem_Click(object sender, RoutedEventArgs e)
        {
        }

        public Guid WorkflowId { get; set; }

        /// <summary>
        /// Passed to the source as the sort flag. orderCombo index 0 sets it true; any other index
        /// sets it false.
        /// </summary>
        private Boolean Descending = true;
        /// <summary>
        /// Used as an index into a log item's activity list when choosing which activity's message
        /// to send out.
        /// </summary>
        public int ItemExpanded { get; set; }

        /// <summary>
        /// When this is Response, the send methods take ResponseMessage; for any other value they
        /// take SourceMessage.
        /// </summary>
        public LogItemDataType DetailTabShown { get; set; }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs once the control is loaded so the label and tooltip match the list, which is
            // still empty at that point.
            ShowOrHideNoItemsLabel();
        }

        /// <summary>
        /// Headers come from the text properties at load time, so a caller can change the wording
        /// before the menu is shown.
        /// </summary>
        private void SendThisMessageToDravaZoMenuItem_Loaded(object sender, RoutedEventArgs e)
        {
            ((MenuItem)sender).Header = this.OpenThisMessageText;
        }

        private void SendAllMessagesToDravaZoMenuItem_Loaded(object sender, RoutedEventArgs e)
        {
            ((MenuItem)sender).Header = OpenAllMessagesText;
        }

        /// <summary>
        /// Returns at once if the id is unchanged, so repeated calls don't reset scrolling. Refresh
        /// or a search reloads the same workflow.
        /// </summary>
        public async Task LoadLogs(Guid workflowID)
        {
            if (this.WorkflowId == workflowID) return;
            this.WorkflowId = workflowID; // This will reset the page to the first column ever time invoked
            ResetPaging();
            await LoadLogs();
        }

        /// <summary>
        /// Scrolls to the top and recomputes Take from the list's current height before the next
        /// load. Loads always start at offset 0, so the view and Take must be reset together.
        /// </summary>
        private void ResetPaging()
        {
            var listBoxViewer = FindDescendant<ScrollViewer>(MessageLogViewerListBox);
            listBoxViewer?.ScrollToTop();
            Take = GetMaxLogItemsThatWillFitOnScreen();
            virtualPage = 1;
        }

        /// <summary>
        /// Always asks for items 0..Take, so a larger Take reloads everything from the start rather
        /// than appending to it. Failures are recorded in errorMessage and logged instead of
        /// rethrown.
        /// </summary>
        public async Task LoadLogs()
        {
            errorMessage = "";
            try
            {
                lock (this)
                {
                    // Marks this call as the newest request before awaiting the source.
                    logRequestCounter++;
                }
                this.logs = await messageLogSource.GetLogs(WorkflowId, 0, Take, searchTextBox.Text, SearchFromDate, SearchToDate, successfulLogItemsRadio.IsChecked.Value, errorLogItemsRadio.IsChecked.Value, Descending, logRequestCounter);

                // After the await routine finishes, another request may have been issued so we want to throw away this request.
                lock (this)
                {
                    // Another load may have started while this one awaited. Its higher counter
                    // means this reply is stale and must not overwrite the list.
                    if (logs.Counter < logRequestCounter)
                        return;
                }
                // Variables are shared across activities first, then the list is padded to the
                // server count so the scrollbar covers all items, not just the loaded ones.
                MessageLogViewerListBox.ItemsSource = PadLogs(CopyVariablesToAllActivities(logs), logs.ServerCount);
                ShowOrHideNoItemsLabel();
            }
            catch (Exception ex)
            {
                // The message drives the error state in ShowOrHideNoItemsLabel instead of a
                // dialog.
                errorMessage = ex.Message;
                Log.Instance.Error(ex);
                ShowOrHideNoItemsLabel();
            }
        }

        /// <summary>
        /// Caps the total at maxTake and appends placeholder items until the list has that many.
        /// Example: 20 loaded with ServerCount 250 gives 230 placeholders; with ServerCount 5000
        /// the total is capped at 1000, giving 980 placeholders. If the count already equals the
        /// total, the input is returned as is.
        /// </summary>
        public static IEnumerable<LogItem> PadLogs(IEnumerable<LogItem> logs, int total)
        {
            total = Math.Min(total, maxTake);
            if (logs.Count() == total) return logs;
            var newLogs = new List<LogItem>(logs);
            newLogs.AddRange(Enumerable.Repeat(new LogItem { LoadingPlaceholder = true }, total - newLogs.Count).ToList());
            return newLogs;
        }

        /// <summary>
        /// When the source doesn't record variables per activity, the first activity's Variables
        /// list, in dictionary enumeration order, is assigned to every other activity of the same
        /// log item. The items are changed in place and the same LogItems sequence is returned.
        /// </summary>
        public static IEnumerable<LogItem> CopyVariablesToAllActivities(LogResults logs)
        {
            if (logs.RecordVariablesPerActivity) return logs.LogItems;

            foreach (LogItem logItem in logs.LogItems)
            {
                int i = 0;
                List<IntegrationHost.Types.Variable>? variables = null;
                foreach (KeyValuePair<Guid, ActivityLogItem> activityItem in logItem.Activities)
                {
                    if (i == 0)
                        variables = activityItem.Value.Variables;
                    else
                        activityItem.Value.Variables = variables;
                    ++i;
                }
            }
            return logs.LogItems;
        }

        /// <summary>
        /// The button stays disabled while the refresh runs and is re-enabled in finally, even when
        /// the refresh fails. Errors are shown in a warning message box.
        /// </summary>
        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ResetPaging();
                RefreshButton.IsEnabled = false;
                await Refresh();
            }
            catch (Exception ex)
            {
                _ = MessageBox.Show(ex.ToString(), "Could not refresh", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                RefreshButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// ContainerFromIndex returns null when nothing is selected (index -1) or the row's
        /// container isn't generated, and this then reports false. ApplyTemplate makes sure the
        /// template's parts exist before the Expander is searched for.
        /// </summary>
        bool IsSelectedItemExpanded()
        {
            var container = this.MessageLogViewerListBox.ItemContainerGenerator.ContainerFromIndex(MessageLogViewerListBox.SelectedIndex) as ListBoxItem;
            if (container == null) return false;
            container.ApplyTemplate();
            var expander = FindDescendant<Expander>(this.FindVisualChild<Border>(container));
            return expander != null && expander.IsExpanded;
        }

        /// <summary>
        /// ScrollIntoView plus UpdateLayout force the row's container to be generated. Without
        /// them, ContainerFromIndex could return null for an off-screen row and nothing would
        /// expand.
        /// </summary>
        void ExpandListBoxItem(int itemExpanded)
        {
            MessageLogViewerListBox.ScrollIntoView(MessageLogViewerListBox.Items[itemExpanded]);
            MessageLogViewerListBox.UpdateLayout();
            var container = this.MessageLogViewerListBox.ItemContainerGenerator.ContainerFromIndex(itemExpanded) as ListBoxItem;
            if (container == null) return;
            container.ApplyTemplate();
            var expander = FindDescendant<Expander>(this.FindVisualChild<Border>(container));
            if (expander != null)
            {
                MessageLogViewerListBox.SelectedIndex = itemExpanded;
                expander.IsExpanded = true;
            }
        }

        /// <summary>
        /// Reloading replaces every item object, so the selected row is remembered by its Instance
        /// value and found again afterwards. Only a row that was expanded is restored here; a row
        /// that was merely selected is not reselected.
        /// </summary>
        private async Task Refresh()
        {
            var selectedItem = (LogItem)MessageLogViewerListBox.SelectedItem;
            bool isExpanded = false;
            int expandedItem = -1;
            if (selectedItem != null)
            {
                expandedItem = selectedItem.Instance;
                isExpanded = IsSelectedItemExpanded();
            }
            await LoadLogs();
            if (isExpanded)
            {
                for (int i = 0; i < MessageLogViewerListBox.Items.Count; i++)
                {
                    var logItem = (LogItem)MessageLogViewerListBox.Items[i];
                    if (logItem.Instance == expandedItem)
                    {
                        ExpandListBoxItem(i);
                        break;
                    }
                }
            }
            // The tooltip is set here after the reload finishes.
            ClearButton.ToolTip = "Clear the current log items.";
            ShowOrHideNoItemsLabel();
        }

        /// <summary>
        /// Handles three states. An error shows the label with the error as tooltip; a non-empty
        /// list hides the label; an empty list without an error shows the label with help text.
        /// Placeholders count as items, so a padded list hides the label.
        /// </summary>
        void ShowOrHideNoItemsLabel()
        {
            if (!string.IsNullOrEmpty(errorMessage))
            {
                NoItemsLabel.Visibility = Visibility.Visible;
                MessageLogViewerListBox.ToolTip = errorMessage;
            }
            else if (MessageLogViewerListBox.Items.Count > 0)
            {
                NoItemsLabel.Visibility = Visibility.Collapsed;
                MessageLogViewerListBox.ToolTip = null;
            }
            else
            {
                NoItemsLabel.Visibility = Visibility.Visible;
                MessageLogViewerListBox.ToolTip = "When messages are sent or received they generate a log entry.\r\n" +
                    "You can view log entries to help diagnose what\r\n" +
                    "happened or troubleshoot problems.\r\n" +
                    "Messages are grouped by workflow, but you can expand to see\r\n" +
                    "individual activities, and the messages that relate to them.";
            }
        }

        /// <summary>
        /// Runs only with a selection. It first collapses every other generated row, so at most one
        /// generated row stays expanded.
        /// </summary>
        private void DocumentItemExpander_Expanded(object sender, RoutedEventArgs e)
        {
            if (this.MessageLogViewerListBox.SelectedIndex == -1) return;

            // Close other expanded message log items
            for (int i = 0; i < MessageLogViewerListBox.Items.Count; i++)
            {
                if (this.MessageLogViewerListBox.SelectedIndex != i)
                {
                    var cont = this.MessageLogViewerListBox.ItemContainerGenerator.ContainerFromIndex(i) as ListBoxItem;
                    if (cont != null)
                    {
                        cont.ApplyTemplate();
                        var expander = FindDescendant<Expander>(this.FindVisualChild<Border>(cont));
                        if ((expander != null) && expander.IsExpanded)
                            expander.IsExpanded = false;
                    }
                }
            }

            // Add the details or activities into the container.
            var container = this.MessageLogViewerListBox.ItemContainerGenerator.ContainerFromIndex(MessageLogViewerListBox.SelectedIndex) as ListBoxItem;
            if (container == null) return;
            container.ApplyTemplate();
            var contentHost = FindDescendant<ContentControl>(this.FindVisualChild<Border>(container));
            if (contentHost != null)
            {
                var selectedMessageLog = (LogItem)((Expander)sender).DataContext;
                // One or no activity gets the detail viewer; two or more get the activity viewer.
                // SectionHeight is sized to match. Example: 5 activities without the external
                // editor gives 5*33 + 304 = 469; with the external editor it gives 5*33 + 21 =
                // 186.
                if (selectedMessageLog.Activities.Count < 2)
                {
                    SectionHeight = UseExternalEditor ? 20 : 300;
                    var documentDetail = new MessageLogDetailViewer { ParentLogViewer = this, logItem = selectedMessageLog, UseExternalEditor = this.UseExternalEditor };
                    contentHost.Content = documentDetail;
                }
                else
                {
                    SectionHeight = selectedMessageLog.Activities.Count * 33;
                    SectionHeight += UseExternalEditor ? 21 : 304;

                    var documentActivity = new MessageLogActivityViewer() { ParentLogViewer = this, LogItem = selectedMessageLog, UseExternalEditor = this.UseExternalEditor };
                    contentHost.Content = documentActivity;
                }
            }
        }

        /// <summary>
        /// Defaults to 500.0 until an item is expanded. The Expanded handler sets it on each
        /// expansion.
        /// </summary>
        public static readonly DependencyProperty SectionHeightProperty =
            DependencyProperty.Register("SectionHeight", typeof(double), typeof(MessageLogViewer), new PropertyMetadata(500.0));

        public double SectionHeight
        {
            get { return (double)GetValue(SectionHeightProperty); }
            set { SetValue(SectionHeightProperty, value); }
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first descendant of the requested
        /// type. It returns null when the subtree has none.
        /// </summary>
        childItem FindVisualChild<childItem>(DependencyObject obj)
    where childItem : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if ((child != null) && child is childItem)
                    return (childItem)child;
                else
                {
                    childItem childOfChild = FindVisualChild<childItem>(child);
                    if (childOfChild != null)
                        return childOfChild;
                }
            }
            return null;
        }

        /// <summary>
        /// Called when first clicked by user before expander expanded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DocManagerGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            currentLogItem = ((FrameworkElement)sender).DataContext as LogItem;
            this.MessageLogViewerListBox.SelectedItem = currentLogItem;
            // Single click should expand item as well. (guard against noitems)
            var container = MessageLogViewerListBox.ItemContainerGenerator.ContainerFromIndex(MessageLogViewerListBox.SelectedIndex) as ListBoxItem;
            if (container != null)
            {
                container.ApplyTemplate();
                var expander = FindDescendant<Expander>(this.FindVisualChild<Border>(container));
                if ((expander != null) && (e.LeftButton == MouseButtonState.Pressed)) // Only expand when left button was pressed (context menu opening re-selects the item)
                    expander.IsExpanded = true;
            }
        }

        /// <summary>
        /// Returns obj itself if it already matches. Otherwise it checks all direct children before
        /// recursing into any of them, so a direct child wins over a deeper match found under an
        /// earlier sibling. It returns null for a null object or a leaf.
        /// </summary>
        public static T? FindDescendant<T>(DependencyObject obj) where T : DependencyObject
        {
            if (obj is T) return obj as T;
            if (obj == null) return null; // If it's not...
            var childrenCount = VisualTreeHelper.GetChildrenCount(obj);
            if (childrenCount < 1)
                return null;
            for (var i = 0; i < childrenCount; i++) // Check its child
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child is T) return child as T;
            }
            for (var i = 0; i < childrenCount; i++) // Go through the child's children
            {
                var grandChild = (DependencyObject)FindDescendant<T>(VisualTreeHelper.GetChild(obj, i));
                if (grandChild != null && grandChild is T)
                    return grandChild as T;
            }
            return null;
        }

        /// <summary>
        /// Walks the logical tree through FrameworkElement.Parent, not the visual tree. It stops
        /// with null once a parent is missing or isn't a FrameworkElement.
        /// </summary>
        public static T? FindParent<T>(FrameworkElement child) where T : FrameworkElement
        {
            var parentObject = child.Parent as T;
            if (parentObject != null) return parentObject;
            var parentElement = child.Parent as FrameworkElement;
            return parentElement == null ? null : FindParent<T>(parentElement);
        }

        /// <summary>
        /// The tunnelling preview event selects the row before child controls handle the click,
        /// including right clicks that open the context menu.
        /// </summary>
        private void DocManagerGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            currentLogItem = ((FrameworkElement)sender).DataContext as LogItem;
            this.MessageLogViewerListBox.SelectedItem = currentLogItem;
        }

        private void ShowSourceMessageButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ShowResponseMessageButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ShowErrorMessageButton_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Only a SearchTextBox sender triggers a reload. UpdateSearchText passes searchTextBox as
        /// sender so date, radio and order changes pass this check.
        /// </summary>
        private async void SearchTextBox_Search(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is SearchTextBox)
                {
                    ResetPaging();
                    await LoadLogs();
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler(ex);
            }
        }

        /// <summary>
        /// Marshals the message box onto the application's UI thread. Any failure while showing it
        /// is swallowed.
        /// </summary>
        void ExceptionHandler(Exception ex)
        {
            Application.Current.Dispatcher.Invoke(() => // Ensure the exception doesn't block the caller.
            {
                try
                {
                    MessageBox.Show(ex.ToString());
                }
                catch (Exception) // Ignore on purpose.
                { }
            });
        }

        /// <summary>
        /// If the menu's data context isn't a LogItem, nothing is reprocessed, but the one-second
        /// wait and the refresh still happen.
        /// </summary>
        private async void ReprocessMessageMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                LogItem logItem = ((Control)sender).DataContext as LogItem;
                if (logItem != null)
                    await messageLogSource.ReprocessMessage(WorkflowId, logItem);
                await Task.Delay(1000);
                await Refresh();
            }
            catch (Exception ex)
            {
                this.ExceptionHandler(ex);
            }
        }

        /// <summary>
        /// Only a Yes answer clears. The finally block re-enables the button that ClearLogs
        /// disables, even after a failure or a No answer.
        /// </summary>
        private async void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (MessageBox.Show("Are you sure you wish to delete the message logs?", "Clear Logs?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    await ClearLogs();
            }
            catch (Exception ex)
            {
                ExceptionHandler(ex);
            }
            finally
            {
                ClearButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Clears all logs for the given  workflow.
        /// </summary>
        public async Task ClearLogs()
        {
            // Stays disabled across the clear and refresh. The click handler's finally block turns
            // it back on.
            ClearButton.IsEnabled = false;
            await messageLogSource.ClearLogs(WorkflowId);
            await Refresh();
        }

        /// <summary>
        /// The maxmium number of records that will fit on screen. This can be used to populate the "Take" number AKA requesting all the log items.
        /// </summary>
        /// <returns>0 if there are no or small number of records to estimate the screen.</returns>
        private int GetMaxLogItemsThatWillFitOnScreen()
        {
            var actualHeight = MessageLogViewerListBox.ActualHeight;
            return (int)actualHeight / 30;
        }

        /// <summary>
        /// Used for getting more log items when a user scrolls near the end of the control.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void MessageLogViewerListBox_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            try
            {
                var scrollViewer = (ScrollViewer)e.OriginalSource; // can also use “ListView” object. Selected item can expand and cause artifacts
                if (scrollViewer.VerticalOffset > (Take - GetMaxLogItemsThatWillFitOnScreen()) && logs != null && logs.LogItems.Count() < Math.Min(logs.ServerCount, maxTake))
                {
                    var oldSelectedItem = (LogItem)MessageLogViewerListBox.SelectedItem;
                    bool isExpanded = false;
                    int expandedItem = -1;
                    if (oldSelectedItem != null)
                    {
                        expandedItem = oldSelectedItem.Instance;
                        isExpanded = IsSelectedItemExpanded();
                    }

                    // The three checks run in order, and each may raise Take again. Example with
                    // 20 rows per screen on the first extra load (virtualPage 2) at offset 150:
                    // last is 170, so Take becomes 100, then 300 because 170 > 100, and stays 300
                    // because 170 is not above 300.
                    virtualPage++;
                    int last = (int)scrollViewer.VerticalOffset + GetMaxLogItemsThatWillFitOnScreen();
                    if (virtualPage == 2 || last > Take) Take = Math.Max(100, GetMaxLogItemsThatWillFitOnScreen() * 2);
                    if (virtualPage == 3 || last > Take) Take = Math.Max(300, GetMaxLogItemsThatWillFitOnScreen() * 6);
                    if (virtualPage > 3 || last > Take) Take = maxTake;
                    await LoadLogs();
                    // Unlike Refresh, a selected row that wasn't expanded is reselected here too,
                    // matched by Instance.
                    if (oldSelectedItem != null)
                    {
                        for (int i = 0; i < MessageLogViewerListBox.Items.Count; i++)
                        {
                            var logItem = (LogItem)MessageLogViewerListBox.Items[i];
                            if (logItem.Instance == expandedItem)
                            {
                                if (isExpanded)
                                    ExpandListBoxItem(i);
                                else
                                    MessageLogViewerListBox.SelectedItem = logItem;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler(ex);
            }
        }

        private void ContextMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {

        }

        /// <summary>
        /// When anything is subscribed, SendFileToDravaZo raises this with the message text instead
        /// of writing a file and starting a process.
        /// </summary>
        public event EventHandler<string> OpenMessagesInDravaZo;

        private async void SendThisMessageToDravaZoMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                LogItem logItem = ((Control)sender).DataContext as LogItem;
                await SendThisMessageToDravaZo(logItem);
            }
            catch (Exception ex)
            {
                ExceptionHandler(ex);
            }
        }

        /// <summary>
        /// Picks the activity at ItemExpanded when the item has that many activities, else its
        /// first activity. If the item has no activities, it uses the list's selected item's
        /// activity at ItemExpanded instead. The tab shown decides between the response and the
        /// source message.
        /// </summary>
        public async Task SendThisMessageToDravaZo(LogItem logItem)
        {
            if (logItem != null)
            {
                ActivityLogItem? item = null;
                string? name = "";
                if (logItem.Activities.Values.ToList().Count() > ItemExpanded)
                {
                    item = logItem.Activities.Values.ToList()[ItemExpanded];
                    name = logItem.Activities.Values.ToList()[ItemExpanded].Name;
                }
                else
                {
                    item = (logItem.Activities.Count == 0) ? ((LogItem)this.MessageLogViewerListBox.SelectedItem).Activities.Values.ToList()[ItemExpanded] : logItem.Activities.Values.ToList()[0];
                    name = item.Name;
                }

                string? message = null;
                if (DetailTabShown == LogItemDataType.Response)
                    message = item.ResponseMessage;
                else
                    message = item.SourceMessage;

                string? fileName = GetUniqueMessageFileName(name, message);
                await SendFileToDravaZo(fileName, message);
            }
        }

        private async void SendAllMessagesToDravaZoMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await SendAllMessagesToDravaZo();
            }
            catch (Exception ex)
            {
                ExceptionHandler(ex);
            }
        }

        /// <summary>
        /// Fetches up to maxTake items with only the search text applied: no dates, both radio
        /// flags false, descending order, counter 0. It throws when nothing comes back.
        /// </summary>
        public async Task SendAllMessagesToDravaZo()
        {
            var logs = await messageLogSource.GetLogs(WorkflowId, 0, maxTake, searchTextBox.Text, null, null, false, false, true, 0);
            if (logs.LogItems.Count() == 0) throw new Exception("No messages are available to send to DravaZo");
            string? name = null;
            string? lastMessage = null;
            string messagesText = "";
            // Results arrive newest first, so reversing writes them oldest first. Each message is
            // followed by "\r" plus Environment.NewLine.
            foreach (var logItem in logs.LogItems.Reverse()) // reverse to put everything in ascending order i.e. oldest first.
            {
                ActivityLogItem? item = null;
                if (logItem.Activities.Values.ToList().Count() > ItemExpanded)
                {
                    item = logItem.Activities.Values.ToList()[ItemExpanded];
                    if (name == null)
                        name = logItem.Activities.Values.ToList()[ItemExpanded].Name;
                }
                else
                {
                    item = (logItem.Activities.Count == 0) ? ((LogItem)this.MessageLogViewerListBox.SelectedItem).Activities.Values.ToList()[ItemExpanded] : logItem.Activities.Values.ToList()[0];
                    if (name == null)
                        name = item.Name;
                }

                if (DetailTabShown == LogItemDataType.Response)
                    lastMessage = item.ResponseMessage;
                else
                    lastMessage = item.SourceMessage;

                messagesText += lastMessage;
                messagesText += "\r" + Environment.NewLine;
            }

            // The name comes from the first item written, and the extension from the last
            // message's detected type.
            string filePath = GetUniqueMessageFileName(name, lastMessage); // we could use the last file type/name, but generally messages should be the same format. This means we can include the message in the file name.

            await SendFileToDravaZo(filePath, messagesText);
        }

        /// <summary>
        /// Types without a case, HL7 included, keep the ".hl7" default. Invalid file-name
        /// characters are removed and double spaces collapsed in one pass: "A / B" becomes "A  B"
        /// and then "A B". A " MMMdd HHmmss" timestamp goes before the extension. If that path
        /// already exists, a GUID name in the temp folder is used instead.
        /// </summary>
        public static string GetUniqueMessageFileName(string name, string message)
        {
            var messageType = FunctionHelpers.DeterminMessageType(message);
            var fileExt = ".hl7";
            switch (messageType)
            {
                case MessageTypes.HL7V3:
                case MessageTypes.XML:
                    fileExt = ".xml";
                    break;

                case MessageTypes.FHIR:
                    fileExt = ".fhir";
                    break;

                case MessageTypes.CSV:
                    fileExt = ".csv";
                    break;

                case MessageTypes.SQL:
                    fileExt = ".sql";
                    break;

                case MessageTypes.JSON:
                    fileExt = ".json";
                    break;

                case MessageTypes.Text:
                    fileExt = ".txt";
                    break;

                case MessageTypes.Binary:
                    fileExt = ".bin";
                    break;
            }

            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c.ToString(), "");
            }
            name = name.Replace("  ", " ");
            string filePath = System.IO.Path.GetTempPath() + name + String.Format(" {0:MMMdd HHmmss}", DateTime.Now) + fileExt;
            if (File.Exists(filePath))
                filePath = System.IO.Path.GetTempPath() + Guid.NewGuid().ToString() + fileExt;

            return filePath;
        }

        /// <summary>
        /// Without subscribers the text is appended in UTF-8 to the given path before the
        /// executable's existence is checked. The process is then started with
        /// "DELETEAFTERLOADING:" followed by the path as its argument.
        /// </summary>
        public async Task SendFileToDravaZo(string filePath, string messagesText)
        {
            if (OpenMessagesInDravaZo == null)
            {
                await Task.Run(() => File.AppendAllText(filePath, messagesText, Encoding.UTF8));
                if (!File.Exists(Properties.Settings.Default.DravaZoPath))
                    throw new Exception("Could not find DravaZo.exe\r\nPlease update the application setting 'DravaZoPath' in the config file to point to HL7 Soups install location.\r\nCurrently pointed at '" + Properties.Settings.Default.DravaZoPath + "'");
                System.Diagnostics.Process.Start(Properties.Settings.Default.DravaZoPath, "DELETEAFTERLOADING:" + filePath);
            }
            else
            {
                OpenMessagesInDravaZo(this, messagesText);
            }
        }

        /// <summary>
        /// Any change of selection to a generated row expands that row, which in turn fires the
        /// Expanded handler's collapse-and-fill logic.
        /// </summary>
        private void MessageLogViewerListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var container = this.MessageLogViewerListBox.ItemContainerGenerator.ContainerFromIndex(MessageLogViewerListBox.SelectedIndex) as ListBoxItem;
            if (container == null) return;
            container.ApplyTemplate();
            var expander = FindDescendant<Expander>(this.FindVisualChild<Border>(container));
            if (expander != null && !expander.IsExpanded)
                expander.IsExpanded = true;
        }

        public event MouseEventHandler EditorMouseMove;
        /// <summary>
        /// These methods let the child viewers' text editors raise events through this control,
        /// with the editor itself as sender.
        /// </summary>
        internal void FireEditorMouseMove(ICSharpCode.AvalonEdit.TextEditor sender, MouseEventArgs e)
        {
            if (EditorMouseMove != null)
                EditorMouseMove(sender, e);
        }

        public event MouseEventHandler EditorMouseLeave;
        internal void FireEditorMouseLeave(ICSharpCode.AvalonEdit.TextEditor sender, MouseEventArgs e)
        {
            if (EditorMouseLeave != null)
                EditorMouseLeave(sender, e);
        }

        public event EventHandler EditorCaretPositionChanged;
        internal void FireEditorCaret_PositionChanged(ICSharpCode.AvalonEdit.TextEditor sender, EventArgs e)
        {
            if (EditorCaretPositionChanged != null)
                EditorCaretPositionChanged(sender, e);
        }

        /// <summary>
        /// Null means no bound on that side of the search range.
        /// </summary>
        private DateTime? SearchFromDate;
        private DateTime? SearchToDate;
        /// <summary>
        /// Set false while the matching text box holds text that neither parser accepts.
        /// UpdateSearchText reloads only when both flags are true.
        /// </summary>
        private bool isSearchFromDateValid = true;
        private bool isSearchToDateValid = true;

        /// <summary>
        /// Empty text clears the bound. Text is parsed with DateTime.TryParse first, then with the
        /// ISO 8601 helper, whose result counts only when it is later than DateTime.MinValue.
        /// Unparsable text turns the box pink and keeps the previous SearchFromDate. Every branch
        /// calls UpdateSearchText.
        /// </summary>
        private void fromTimeTextbox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(fromTimeTextbox.Text))
            {
                fromTimeTextbox.Background = new SolidColorBrush(Colors.White);
                SearchFromDate = null;
                isSearchFromDateValid = true;
                UpdateSearchText();
                return;
            }
            DateTime date = DateTime.MinValue;
            if (DateTime.TryParse(fromTimeTextbox.Text, out date))
            {
                fromTimeTextbox.Background = new SolidColorBrush(Colors.White);
                SearchFromDate = date;
                isSearchFromDateValid = true;
                UpdateSearchText();
                return;
            }
            date = FunctionHelpers.ParseISO8601String(fromTimeTextbox.Text);
            if (date > DateTime.MinValue)
            {
                fromTimeTextbox.Background = new SolidColorBrush(Colors.White);
                SearchFromDate = date;
                isSearchFromDateValid = true;
                UpdateSearchText();
                return;
            }
            else
            {
                fromTimeTextbox.Background = new SolidColorBrush(Colors.LightPink);
                isSearchFromDateValid = false;
                UpdateSearchText();
            }
        }

        /// <summary>
        /// Same rules as the from box, applied to SearchToDate and its validity flag.
        /// </summary>
        private void toTimeTextbox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(toTimeTextbox.Text))
            {
                toTimeTextbox.Background = new SolidColorBrush(Colors.White);
                SearchToDate = null;
                isSearchToDateValid = true;
                UpdateSearchText();
                return;
            }
            DateTime date = DateTime.MinValue;
            if (DateTime.TryParse(toTimeTextbox.Text, out date))
            {
                toTimeTextbox.Background = new SolidColorBrush(Colors.White);
                SearchToDate = date;
                isSearchToDateValid = true;
                UpdateSearchText();
                return;
            }
            date = FunctionHelpers.ParseISO8601String(toTimeTextbox.Text);
            if (date > DateTime.MinValue)
            {
                toTimeTextbox.Background = new SolidColorBrush(Colors.White);
                SearchToDate = date;
                isSearchToDateValid = true;
                UpdateSearchText();
                return;
            }
            else
            {
                toTimeTextbox.Background = new SolidColorBrush(Colors.LightPink);
                isSearchToDateValid = false;
                UpdateSearchText();
            }
        }

        /// <summary>
        /// Reloads through the search handler with searchTextBox as sender, so the call passes that
        /// handler's type check. The async void handler is not awaited.
        /// </summary>
        private void UpdateSearchText()
        {
            if (isSearchFromDateValid && isSearchToDateValid)
                SearchTextBox_Search(searchTextBox, null);
        }

        /// <summary>
        /// Keeps the existing time of day when a date is picked. Example: a bound at 14:30:00 on
        /// one day, then another day picked, gives that new day at 14:30:00 with milliseconds
        /// dropped. Writing the text box fires its TextChanged handler, which reparses the text and
        /// reloads.
        /// </summary>
        private void fromTimeDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (fromTimeDatePicker.SelectedDate != null)
            {
                if (SearchFromDate == null)
                {
                    SearchFromDate = (DateTime)fromTimeDatePicker.SelectedDate;
                }
                else
                {
                    SearchFromDate = new DateTime(((DateTime)fromTimeDatePicker.SelectedDate).Year, ((DateTime)fromTimeDatePicker.SelectedDate).Month, ((DateTime)fromTimeDatePicker.SelectedDate).Day, ((DateTime)SearchFromDate).Hour, ((DateTime)SearchFromDate).Minute, ((DateTime)SearchFromDate).Second);
                }
            }
            // A null SearchFromDate formats as an empty string, which the TextChanged handler
            // treats as no bound.
            fromTimeTextbox.Text = SearchFromDate.ToString();
        }

        /// <summary>
        /// Same merging of the picked day with the existing time of day, applied to SearchToDate.
        /// </summary>
        private void toTimeDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (toTimeDatePicker.SelectedDate != null)
            {
                if (SearchToDate == null)
                {
                    SearchToDate = (DateTime)toTimeDatePicker.SelectedDate;
                }
                else
                {
                    SearchToDate = new DateTime(((DateTime)toTimeDatePicker.SelectedDate).Year, ((DateTime)toTimeDatePicker.SelectedDate).Month, ((DateTime)toTimeDatePicker.SelectedDate).Day, ((DateTime)SearchToDate).Hour, ((DateTime)SearchToDate).Minute, ((DateTime)SearchToDate).Second);
                }
            }
            toTimeTextbox.Text = SearchToDate.ToString();
        }

        /// <summary>
        /// Syncs the picker with a date typed into the text box before the calendar is shown.
        /// </summary>
        private void fromTimeDatePicker_CalendarOpened(object sender, RoutedEventArgs e)
        {
            if (SearchFromDate != null)
                fromTimeDatePicker.SelectedDate = SearchFromDate;
        }

        private void toTimeDatePicker_CalendarOpened(object sender, RoutedEventArgs e)
        {
            if (SearchToDate != null)
                toTimeDatePicker.SelectedDate = SearchToDate;
        }

        /// <summary>
        /// The IsLoaded check skips reloads while the control initializes and the radios receive
        /// their first checked state.
        /// </summary>
        private void LogItemsRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (IsLoaded)
                UpdateSearchText();
        }

        private void searchTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (!advancedSearchExpander.IsExpanded)
                advancedSearchExpander.IsExpanded = true;
        }

        /// <summary>
        /// Rewrites valid text in DateTime.ToString form. Invalid text is left for the user to
        /// correct.
        /// </summary>
        private void toTimeTextbox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (isSearchToDateValid)
                toTimeTextbox.Text = SearchToDate.ToString();
        }

        private void fromTimeTextbox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (isSearchFromDateValid)
                fromTimeTextbox.Text = SearchFromDate.ToString();
        }

        /// <summary>
        /// Ignored before load so initial selection during setup doesn't trigger a load. Index 0
        /// means descending order.
        /// </summary>
        private void orderCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded)
            {
                Descending = orderCombo.SelectedIndex == 0;
                UpdateSearchText();
            }
        }
    }
}
