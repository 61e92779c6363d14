/*
 * Hosts a user-supplied ICustomActivity as a workflow sender. FunctionPrepare creates the type
 * named by the setting through reflection and calls its Prepare. The succeeded, cancel, rollback
 * and close hooks call the base first and then forward to it. Send logs the outgoing message and
 * resolved parameters, prepares a response message when the setting has an OutMessage, and lets
 * the custom activity process. It then logs the response together with the current values of the
 * variables the type declares.
 */
using DravaZo.Functions.EditorSendingBehaviours;
using DravaZo.Functions.Senders;
using DravaZo.Functions.Settings.Activities;
using DravaZo.Integrations;
using DravaZo.MessageLog;
using System;
using System.Collections.Generic;

namespace DravaZo.Functions.Activities
{
    public class CustomActivityContainer : Activity, ISender
    {
        public CustomActivityContainer() : base()
        {
            // Increments the shared counter SharedSettings.AlignmentGap2 once for every instance
            // constructed.
            SharedSettings.AlignmentGap2++;
        }

        public new Settings.Activities.CustomActivityContainerSetting Setting
        {
            get { return (Settings.Activities.CustomActivityContainerSetting)base.baseSetting; }

        }

        /// <summary>
        /// Null until FunctionPrepare succeeds; the succeeded, cancel and rollback hooks need it
        /// set, Close skips it when null and Send throws.
        /// </summary>
        private ICustomActivity CustomActivity { get; set; }

        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
            base.FunctionPrepare(workflowInstance);

            Type type = this.Setting.GetCustomActivityType();

            // The as-cast yields null when the type does not implement ICustomActivity, and the
            // check turns that into an exception naming the type.
            CustomActivity = Activator.CreateInstance(type) as ICustomActivity;
            if (CustomActivity == null)
            {
                throw new Exception("Creating instance of IIntegrationFunctionProvider returned null. " + type.FullName);
            }

            // The custom activity is prepared with the current activity instance, the same one
            // later passed to Process.
            CustomActivity.Prepare(workflowInstance, workflowInstance.CurrentActivityInstance);

        }

        protected override void FunctionAllFunctionsSucceded(WorkflowInstance workflowInstance)
        {
            base.FunctionAllFunctionsSucceded(workflowInstance);

            CustomActivity.AllFunctionsSucceded(workflowInstance, workflowInstance.CurrentActivityInstance);
        }

        protected override void FunctionCanceled()
        {
            base.FunctionCanceled();

            CustomActivity.Cancel();
        }

        protected override void FunctionClosed()
        {
            base.FunctionClosed();

            // Close can run after a failed preparation, so a missing custom activity is tolerated
            // here.
            if (CustomActivity != null)
            {
                CustomActivity.Close();
            }
        }

        protected override void FunctionRollBack(WorkflowInstance workflowInstance)
        {
            base.FunctionRollBack(workflowInstance);

            CustomActivity.RollBack(workflowInstance, workflowInstance.CurrentActivityInstance);
        }

        public void Send(WorkflowInstance workflowInstance)
        {
            if (CustomActivity == null)
            {
                throw new ArgumentNullException("CustomActivity");
            }


            // The first Sent entry logs the incoming message text, or an empty string when there
            // is no message.
            MessageLogger.Instance.AddMessage(new MessageEvent((workflowInstance.Message == null ? "" : workflowInstance.Message.Text)
                                                                , workflowInstance
                                                                , this.Setting.Id
                                                                , LogItemStatus.Processing
                                                                , LogItemDataType.Sent));

     

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            string parametersText = "Parameters:\r\n";

            // Each parameter value is resolved against the workflow instance and goes both into
            // the dictionary passed to Process and into the log text.
            foreach (Settings.CustomActivityParameter cap in Setting.Parameters.Values)
            {
                string value = Settings.CustomActivityParameter.GetTheValue(workflowInstance, cap.Value);

                parametersText += "\r\n" + cap.ParameterName + ": \"" + value + "\"";
                parameters[cap.ParameterName] = value;
            }

            // The header is 13 characters, so a longer text means at least one parameter was
            // added; for example a parameter Id with value 5 appends \r\nId: "5", 9 characters,
            // giving 22, and is logged.
            if (parametersText.Length > 13) //"Parameters:\r\n" = 13 
            {
                MessageLogger.Instance.AddMessage(new MessageEvent((workflowInstance.Message == null ? parametersText : workflowInstance.Message.Text + "\r\n\r\n" + parametersText)
                                                                , workflowInstance
                                                                , this.Setting.Id
                                                                , LogItemStatus.Processing
                                                                , LogItemDataType.Sent));
            }


            // The response message is built from ResponseMessageTemplate before Process runs, so
            // it is already on the activity instance when the custom activity is called; Unknown
            // means the type is worked out from the template text.
            if (Setting.OutMessage != null)
            {
                if (Setting.ResponseMessageType == MessageTypes.Unknown)
                {
                    ((ActivityInstance)workflowInstance.CurrentActivityInstance).ResponseMessage = FunctionHelpers.GetFunctionMessageDeterminedFromText(Setting.ResponseMessageTemplate, Setting.MessageTypeOptions);
                }
                else
                {
                    ((ActivityInstance)workflowInstance.CurrentActivityInstance).ResponseMessage = FunctionHelpers.GetFunctionMessage(Setting.ResponseMessageTemplate, Setting.ResponseMessageType, Setting.MessageTypeOptions);
                }
            }

            // Receives the parameters resolved above, keyed by parameter name.
            CustomActivity.Process(workflowInstance
                                     , workflowInstance.CurrentActivityInstance
                                     , parameters);

            // An HL7V2MessageType response has ReloadFromInternalMessageParts called after
            // Process; other response types are left as they are.
            HL7V2MessageType responseHL7MessageType = workflowInstance.CurrentActivityInstance.ResponseMessage as HL7V2MessageType;
            if (responseHL7MessageType != null)
            {
                responseHL7MessageType.ReloadFromInternalMessageParts();
            }

            string variablesReturned = "Variables:\r\n";
            // Lists the variables declared on the custom type, each logged with the value the
            // workflow instance now holds for it.
            Dictionary<string, Settings.IVariableCreator> variables = Setting.GetVariables();
            if (variables != null)
            {
                foreach (KeyValuePair<string, Settings.IVariableCreator> kvp in variables)
                {
                    variablesReturned += "\r\n" + kvp.Key + ": \"" + workflowInstance.GetVariable(kvp.Key) + "\"";
                }
            }
            // "Variables:" plus \r\n is 12 characters, so a length of exactly 12 means no
            // variables were listed and the bare header is dropped.
            if (variablesReturned.Length == 12) //"Variables:\r\n" = 12
            {
                variablesReturned = "";
            }

            // With an OutMessage, the response text is logged followed by the variables, or the
            // variables alone if no response was set; otherwise only the variables text, which may
            // be empty, is logged.
            if (Setting.OutMessage != null)
            {
                MessageLogger.Instance.AddMessage(new MessageEvent(
                                                                     (workflowInstance.CurrentActivityInstance.ResponseMessage == null ? variablesReturned : workflowInstance.CurrentActivityInstance.ResponseMessage.Text + "\r\n\r\n" + variablesReturned)
                                                                    , workflowInstance
                                                                    , this.Setting.Id
                                                                    , LogItemStatus.Completed
                                                                    , LogItemDataType.Response));
            }
            else
            {
                MessageLogger.Instance.AddMessage(new MessageEvent(variablesReturned
                                                                   , workflowInstance
                                                                   , this.Setting.Id
                                                                   , LogItemStatus.Completed
                                                                   , LogItemDataType.Response));


            }

        }
    }
}
