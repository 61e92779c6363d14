/*
 * Feeds the messages of the document manager's current tab into a workflow one at a time.
 * FunctionPrepare takes the document manager and picks a start index, which can be the selected
 * item after asking the user. GetNext walks the list from the end down to index 0, or from 0
 * upward when ReverseOrder is set, and sets Finished once past the last message. GetFirst instead
 * builds one message and sends that same message again on every later call. The filtered list is
 * used whenever it has items, otherwise all messages.
 */
using DravaZo.Workflow.MessageTypeOptions;
using System.Collections.ObjectModel;
using DravaZo.Functions.Settings.SourceProviders;
using DravaZo.Integrations;
namespace DravaZo.Functions.SourceProviders
{
    public class CurrentTab : SourceProvider
    {
        /// <summary>
        /// Built by the first GetFirst and reused on every later GetFirst; nothing here clears it.
        /// </summary>
        IMessage staticMessage;
        /// <summary>
        /// Index of the next message to send. int.MinValue, or -1 in GetNext and
        /// FunctionGetPrevious, means start from the default end for the direction.
        /// </summary>
        int currentLocation = int.MinValue;
        public CurrentTab()
        {
        }
        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
            this.DocumentManager = Manager.DocumentManager;
            currentLocation = GetStartLocation();
        }
        public ICurrentTabSourceProviderSetting Setting
        {
            get
            {
                return (ICurrentTabSourceProviderSetting)baseSetting;
            }
        }
        private int GetStartLocation()
        {
            MyMessageBoxResult result = MyMessageBoxResult.None;
            int useLocation = int.MinValue;
            if (Setting.StartLocation == StartLocation.CurrentItem)
            {
                // The closure writes useLocation and result, which are read below.
                EnvironmentFunctions.Instance.Invoke(() =>
                {
                    useLocation = DocumentManager.CurrentDocumentIndex;
                    // Forward order counts down from the end, so index 0 is the last message
                    // GetNext sends and starting there sends only one. The user is therefore
                    // offered the default start instead.
                    if (useLocation == 0 && !Setting.ReverseOrder && Setting.StartLocation == StartLocation.CurrentItem)
                    {
                        result  = EnvironmentFunctions.Instance.MessageBoxShow("The currently selected item is the last message.  Auto sending this message isn't going to get you very far.  Would you like to start at the first message instead?", "Should I start at the begining?", MyMessageBoxButton.YesNo, MyMessageBoxImage.Question);
                    }
                });
            }
            // Yes resets the index to int.MinValue so GetNext starts at the end of the list; No
            // keeps the selected index. When StartLocation isn't CurrentItem, the result is
            // int.MinValue.
            if (result == MyMessageBoxResult.Yes)
            {
                useLocation = int.MinValue;
            }
            return useLocation;
        }
        public DocumentManager DocumentManager { get; set; }
        public ObservableCollection<IDocumentManagerMessage> CurrentMessages
        {
            get
            {
                if (this.DocumentManager.FilteredMessages != null && this.DocumentManager.FilteredMessages.Count > 0)
                {
                    return this.DocumentManager.FilteredMessages;
                }
                else
                {
                    return this.DocumentManager.Messages;
                }
            }
        }
        protected override void FunctionGetNext(WorkflowInstance workflowInstance)
        {
            // A tab without messages has nothing to send.
            if (CurrentMessages.Count == 0)
            {
                Finished = true;
                return;
            }
            if (Setting.ReverseOrder)
            {
                FunctionGetPrevious(workflowInstance);
                return;
            }
            if (currentLocation == int.MinValue || currentLocation == -1)
            {
                // Example: with 5 messages and no saved index, sending starts at 4 and goes 4, 3,
                // 2, 1, 0. After 0 the index is -1, so Finished is set.
                currentLocation = CurrentMessages.Count - 1;
            }
            workflowInstance.AddActivity(new HL7V2MessageType(CurrentMessages[currentLocation].ToString(), MessageTypeOptions), Setting.Id);
            currentLocation -= 1;
            if (CurrentMessages.Count <= currentLocation || currentLocation < 0)
            {
                Finished = true;
                // Resetting to int.MinValue means a later pass starts again from the default end.
                currentLocation = int.MinValue;
            }
        }
        protected void FunctionGetPrevious(WorkflowInstance workflowInstance)
        {
            if (currentLocation == int.MinValue || currentLocation == -1)
            {
                // Example: in reverse order with 5 messages, sending goes 0, 1, 2, 3, 4. After 4
                // the index is 5, which equals Count, so Finished is set.
                currentLocation = 0;
            }
            workflowInstance.AddActivity(new HL7V2MessageType(CurrentMessages[currentLocation].ToString(), MessageTypeOptions), Setting.Id);
            currentLocation += 1;
            if (CurrentMessages.Count <= currentLocation)
            {
                Finished = true;
                currentLocation = int.MinValue;
            }
        }
        protected override void FunctionGetFirst(WorkflowInstance workflowInstance)
        {
            // Once built, the same message is sent again without reading the tab.
            if (staticMessage != null)
            {
                workflowInstance.AddActivity(staticMessage, Setting.Id);
                return;
            }
            if (CurrentMessages.Count == 0)
            {
                Finished = true;
                return;
            }
            if (currentLocation == int.MinValue)
            {
                // With no chosen start the last message is used; an index picked in
                // FunctionPrepare is used as it stands.
                currentLocation = CurrentMessages.Count - 1;
            }
            // Here the message type is worked out from the text, while GetNext always builds an
            // HL7V2MessageType.
            staticMessage = FunctionHelpers.GetFunctionMessageDeterminedFromText(CurrentMessages[currentLocation].ToString(), MessageTypeOptions);

            workflowInstance.AddActivity(staticMessage, Setting.Id);
        }
        public IMessageTypeOptions MessageTypeOptions { get; set; }
    }
}
