/*
 * Lists the activities of one log entry, giving each row an expander. Expanding a row collapses
 * every other row that has a container, plays a size animation and puts a new
 * MessageLogDetailViewer into that row's content frame. The open row's index is stored in
 * ParentLogViewer.ItemExpanded, so when rows load again the row at that index is reselected and
 * expanded. Pressing a row selects and expands it, and a context menu item sends the detail
 * viewer's current text to DravaZo through the parent viewer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Search;
using ICSharpCode.AvalonEdit.Highlighting;
using System.Windows.Interop;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using NLog;
using System.Windows.Media.Animation;
using System.Windows.Markup;
using ICSharpCode.AvalonEdit.Rendering;
using System.Windows.Threading;
using Microsoft.Win32;
using IntegrationHost.Types;
using IntegrationHost.Client.Communication;

namespace IntegrationHost.Client.MessageLog
{
    /// <summary>
    /// Interaction logic for MessageLogActivityViewer.xaml
    /// </summary>
    public partial class MessageLogActivityViewer : UserControl
    {
        /// <summary>
        /// The index of the row whose expander loaded last, -1 before any has.
        /// </summary>
        private int loadedItemIndex = -1;

        /// <summary>
        /// Must be set before Loaded; the values of its Activities become the list's rows.
        /// </summary>
        public LogItem LogItem { get; set; }

        /// <summary>
        /// Item of the row pressed last; both mouse handlers set it.
        /// </summary>
        LogItem currentLogItem = null;

        public MessageLogActivityViewer()
        {
            // The list gets the control's Background once, by assignment rather than binding, so
            // later Background changes don't reach the list.
            InitializeComponent();
            MessageLogActivityViewerListBox.Background = this.Background;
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

        private void TextBlock_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Opens the selected row's expander. ContainerFromIndex returns null when no container has
        /// been generated for that index, and the handler then stops. ApplyTemplate builds the
        /// row's template so the Border and Expander can be found. With an external editor, the
        /// expander is collapsed out of the layout instead of showing inline.
        /// </summary>
        private void MessageLogViewerListBox_Selected(object sender, SelectionChangedEventArgs e)
        {
            ListBoxItem currentListBoxItem = MessageLogActivityViewerListBox.ItemContainerGenerator
                 .ContainerFromIndex(MessageLogActivityViewerListBox.SelectedIndex) as ListBoxItem;

            if (currentListBoxItem == null)
                return;

            currentListBoxItem.ApplyTemplate();

            Expander currentExpander = MessageLogViewer.FindDescendant<Expander>(FindVisualChild<Border>(currentListBoxItem));

            if (currentExpander != null)
            {
                if (!currentExpander.IsExpanded)
                    currentExpander.IsExpanded = true;
                if (UseExternalEditor)
                    currentExpander.Visibility = Visibility.Collapsed;
            }
        }

        private void SelectDescriptionFieldPatientMenuItem_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void OpenItemMessageNewTabMenuItem_Click(object sender, RoutedEventArgs e)
        {
        }

        public Guid FunctionId { get; set; }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            MessageLogActivityViewerListBox.ItemsSource = LogItem.Activities.Values;
        }

        private void DocumentItemExpander_Expanded(object sender, RoutedEventArgs e)
        {
            // Without a selection nothing is done, because the selected index decides both which
            // rows to close and where the detail goes.
            if (MessageLogActivityViewerListBox.SelectedIndex == -1)
            {
                return;
            }

            // Closes every other row's expander; rows whose containers aren't generated return
            // null and are skipped.
            for (int i = 0; i < this.MessageLogActivityViewerListBox.Items.Count; i++)
            {
                if (MessageLogActivityViewerListBox.SelectedIndex != i)
                {
                    ListBoxItem lbi = this.MessageLogActivityViewerListBox.ItemContainerGenerator.ContainerFromIndex(i) as ListBoxItem;
                    if (lbi != null)
                    {
                        lbi.ApplyTemplate();
                        Expander notThisExpander = MessageLogViewer.FindDescendant<Expander>(FindVisualChild<Border>(lbi));
                        if (notThisExpander != null)
                            notThisExpander.IsExpanded = false;
                    }
                }
            }

            ListBoxItem currentListBoxItem = MessageLogActivityViewerListBox.ItemContainerGenerator
                .ContainerFromIndex(MessageLogActivityViewerListBox.SelectedIndex) as ListBoxItem;

            if (currentListBoxItem == null)
                return;

            currentListBoxItem.ApplyTemplate();

            ContentControl currentDocFrame
                = MessageLogViewer.FindDescendant<ContentControl>(FindVisualChild<Border>(currentListBoxItem));

            // If the row's template has no ContentControl, nothing is recorded or loaded.
            if (currentDocFrame != null)
            {
                this.ParentLogViewer.ItemExpanded = this.MessageLogActivityViewerListBox.SelectedIndex;

                // SmallExpand is used with an external editor and BigExpand otherwise. Both come
                // from the expander's resources; a missing key leaves expand null, and Begin then
                // throws.
                if (UseExternalEditor)
                {
                    Storyboard expand = ((Expander)sender).Resources["SmallExpand"] as Storyboard;
                    expand.Begin((Expander)sender);
                }
                else
                {
                    Storyboard expand = ((Expander)sender).Resources["BigExpand"] as Storyboard;
                    expand.Begin((Expander)sender);
                }
                LogItem logItem = (LogItem)((Expander)sender).DataContext;
                // A new detail viewer is built on each expansion and replaces whatever the frame
                // held before.
                MessageLogDetailViewer detailViewer = new MessageLogDetailViewer();
                detailViewer.ParentLogViewer = this.ParentLogViewer;
                detailViewer.logItem = logItem;
                detailViewer.UseExternalEditor = this.UseExternalEditor;
                currentDocFrame.Content = detailViewer;
            }
        }

        /// <summary>
        /// Searches depth-first: each child is tested before its own subtree, and its subtree
        /// before the next sibling. The first match in that order is returned, or null if there is
        /// none.
        /// </summary>
        private childItem FindVisualChild<childItem>(DependencyObject obj)
            where childItem : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is childItem)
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
        /// Selects the pressed row and opens its expander, which raises Expanded and so loads the
        /// detail viewer.
        /// </summary>
        private void DocManagerGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            currentLogItem = ((Grid)sender).DataContext as LogItem;
            MessageLogActivityViewerListBox.SelectedItem = currentLogItem;

            ListBoxItem currentListBoxItem = MessageLogActivityViewerListBox.ItemContainerGenerator
                .ContainerFromIndex(MessageLogActivityViewerListBox.SelectedIndex) as ListBoxItem;

            if (currentListBoxItem != null)
            {
                currentListBoxItem.ApplyTemplate();

                Expander currentExpander = MessageLogViewer.FindDescendant<Expander>(FindVisualChild<Border>(currentListBoxItem));

                if (currentExpander != null)
                {
                    currentExpander.IsExpanded = true;
                }
            }
        }

        /// <summary>
        /// The preview event tunnels down before the controls inside the row handle the press, so
        /// the row is already selected when they do.
        /// </summary>
        private void DocManagerGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            currentLogItem = ((Grid)sender).DataContext as LogItem;
            MessageLogActivityViewerListBox.SelectedItem = currentLogItem;
        }

        public MessageLogViewer ParentLogViewer { get; set; }

        public bool UseExternalEditor { get; internal set; }

        /// <summary>
        /// Restores the open row after the list reloads: the row whose item index equals
        /// ParentLogViewer.ItemExpanded is selected and expanded. For example, with ItemExpanded at
        /// 2, only the third row's expander opens, and that runs DocumentItemExpander_Expanded to
        /// load its detail.
        /// </summary>
        private void DocumentItemExpander_Loaded(object sender, RoutedEventArgs e)
        {
            this.loadedItemIndex = this.MessageLogActivityViewerListBox.Items.IndexOf(((FrameworkElement)sender).DataContext);
            Expander docExpander = sender as Expander;

            if (docExpander != null && this.loadedItemIndex == this.ParentLogViewer.ItemExpanded && this.MessageLogActivityViewerListBox.Items.Count > 0)
            {
                this.MessageLogActivityViewerListBox.SelectedIndex = this.loadedItemIndex;
                docExpander.IsExpanded = true;
            }
        }

        /// <summary>
        /// Because the method is async void, this try block is what catches failures from the send.
        /// Any exception, including a row without a detail viewer, ends in a message box.
        /// </summary>
        private async void SendThisMessageToDravaZoMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The menu item's data context is its row's activity; any other type gives null,
                // and nothing is sent.
                ActivityLogItem activityLogItem = ((Control)sender).DataContext as ActivityLogItem;

                if (activityLogItem != null)
                {
                    // Takes the detail viewer of the row that holds this activity.
                    MessageLogDetailViewer detailViewer = MessageLogViewer.FindDescendant<MessageLogDetailViewer>(MessageLogActivityViewerListBox.ItemContainerGenerator.ContainerFromItem(activityLogItem));

                    if (detailViewer == null)
                        throw new Exception("Couldn't find MessageLogDetailViewer");

                    // Both the file name and the uploaded content use the detail viewer's
                    // CurrentText.
                    var uniqueFileName = MessageLogViewer.GetUniqueMessageFileName(activityLogItem.Name, detailViewer.CurrentText);

                    await this.ParentLogViewer.SendFileToDravaZo(uniqueFileName, detailViewer.CurrentText);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Couldn't Send To DravaZo", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
    }
}
