/*
 * State of one run of a workflow. It keeps the ordered list of activity runs, with the receiver
 * first and the latest last, plus the current message and response, error and filter flags, and a
 * case-insensitive variable store. GetVariable resolves built-in names, activity message bindings,
 * global variables and the workflow's own variables, and ProcessVariables uses it to fill ${name}
 * tokens in text. Notifications and log entries are tagged with the workflow's root function id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.GlobalVariables;
using DravaZo.Integrations;
using DravaZo.MessageLog;
using DravaZo.Notifications;
namespace DravaZo;
public class WorkflowInstance : IDisposable, IWorkflowInstance
{
    /// <summary>
    /// Captured in local time when the instance is built, and reported by RECEIVEDDATE.
    /// </summary>
    private readonly DateTime receivedDate = DateTime.Now;
    public WorkflowInstance(Guid rootFunctionId, int instanceID)
    {
        Id = rootFunctionId;
        InstanceId = instanceID;
        this.Activities = new List<IActivityInstance>();
        this.Variables = new Dictionary<string, string>();
    }
    public int InstanceId { get; set; }

    /// <summary>
    /// Keys are always upper case, because SetVariable stores upper-cased names and GetVariable
    /// looks them up upper-cased.
    /// </summary>
    private Dictionary<string, string> Variables { get; set; }

    public void SetVariable(string variableName, string value)
    {
        var variableNameUpperCase = variableName.ToUpper();

        // WORKFLOWERROR is not stored. bool.Parse accepts only true or false in any letter case
        // and throws otherwise. A value of true also logs an error against the current activity,
        // which must exist, and false clears HasErrored.
        if (variableNameUpperCase == "WORKFLOWERROR")
        {
            var hasErrored = bool.Parse(value);
            if (hasErrored)
            {
                MessageLogger.Instance.AddMessage(new MessageEvent("WorkflowError variable set to true by workflow logic.", this, CurrentActivityInstance.Id, LogItemStatus.Errored, LogItemDataType.Error));
            }
            HasErrored = hasErrored;
            return;
        }
        else
        {
            // The value is also offered to the global variables. Because GetVariable checks
            // globals before this dictionary, a global name is read back from there.
            GlobalVariables.GlobalVariables.Instance.SetValueIfGlobalVariable(variableNameUpperCase, value);
            Variables[variableNameUpperCase] = value;
        }
    }

    /// <summary>
    /// Create a notification using the current workflow information.
    /// </summary>
    /// <param name="text"></param>
    public void CreateNotification(string text)
    {
        CreateNotification(text, "WorkflowGenerated");
    }

    /// <summary>
    /// Create a notification using the current workflow information.
    /// </summary>
    /// <param name="text"></param>
    /// <param name="uniquenessCode">OPTIONAL - Ensures this workflow generated notification will not appear multiple times.</param>
    public void CreateNotification(string text, string uniquenessCode)
    {
        NotificationsManager.Instance.CreateNotification(text, Id, uniquenessCode);
    }

    /// <summary>
    /// Create a notification using the current workflow information.
    /// </summary>
    /// <param name="text"></param>
    /// <param name="uniquenessCode">OPTIONAL - Ensures this workflow generated notification will not appear multiple times.</param>
    public void CreateNotification(string text, bool critical, string uniquenessCode)
    {
        NotificationsManager.Instance.CreateNotification(text, Id, critical, uniquenessCode);
    }

    internal List<MessageLog.Variable> GetLoggerVariables()
    {
        // Enumerating Variables throws if the dictionary is changed at the same time. A partly
        // built result is then cleared and the copy retried, up to three tries before giving up.
        var attempts = 0;
        var result = new List<MessageLog.Variable>();
        while (attempts < 3)
        {
            try
            {
                if (Variables != null)
                {
                    foreach (var item in Variables)
                    {
                        result.Add(new MessageLog.Variable
                        {
                            Name = item.Key,
                            Value = item.Value
                        });
                    }
                }
                return result;
            }
            catch
            {
                result.Clear();
                attempts++;
            }
        }
        throw new Exception("Failed to get variables after three attempts.");
    }

    public string GetVariable(string variableName)
    {
        var variable = Functions.Variable.GetVariable(variableName);

        // Make all variable names upper case.
        variable.Name = variable.Name.ToUpper();
        // An activity binding starts with a 36-character setting id. For example, "<id>
        // outbound:..." takes the text between the id and the colon, "outbound", as the direction,
        // matched ignoring case.
        if (variable.IsActivityBinding)
        {
            Guid guid = Guid.Empty;
            if (Guid.TryParse(variableName.Substring(0, guid.ToString().Length), out guid))
            {
                var directionString = variableName.Substring(guid.ToString().Length).Trim();
                if (directionString.Contains(":"))
                {
                    directionString = directionString.Substring(0, directionString.IndexOf(":", StringComparison.Ordinal));
                }
                MessageSourceDirection direction = MessageSourceDirection.variable;

                Enum.TryParse(directionString, true, out direction);

                var message = GetMessage(guid, direction);
                if (message != null)
                {
                    return Functions.Variable.EncodeValue(message.Text, variable);
                }
            }
        }
        else
        {
            if (variable.Name == "CURRENTDATETIME")
            {
                return variable.ProcessValue(DateTime.Now, "yyyyMMddHHmmss");
            }
            else if (variable.Name == "RECEIVEDDATE")
            {
                return variable.ProcessValue(receivedDate, "yyyyMMddHHmmss");
            }
            else if (variable.Name == "WORKFLOWERROR")
            {
                return variable.ProcessValue(HasErrored.ToString());
            }
            else if (variable.Name == "WORKFLOWINSTANCEID")
            {
                return variable.ProcessValue(InstanceId);
            }
            else if (variable.Name == "MLLPSTART")
            {
                // The framing and carriage-return characters are returned raw, so no format or
                // encoding from the variable applies to them.
                return new string(new char[] { Convert.ToChar(11) });
            }
            else if (variable.Name == "MLLPEND")
            {
                return new string(new char[] { Convert.ToChar(28), Convert.ToChar(13) });
            }
            else if (variable.Name == "CR")
            {
                return new string(new char[] { (char)13 });
            }
            else if (GlobalVariables.GlobalVariables.Instance.IsGlobalVariable(variable.Name))
            {
                // Global variables take priority over a workflow variable of the same name.
                return variable.ProcessValue(GlobalVariables.GlobalVariables.Instance.GetValue(variable.Name));
            }
            else if (Variables.ContainsKey(variable.Name))
            {
                return variable.ProcessValue(Variables[variable.Name]);
            }
        }
        // Null means unresolved: an unknown name, or a binding whose activity has not run or whose
        // setting is neither a receiver nor a sender.
        return null;
    }

    public Guid Id { get; internal set; }
    public IMessage Message { get; private set; }
    public IMessage ResponseMessage { get; private set; }

    /// <summary>
    /// Has this workflow been filtered by any filter within its filter or
    /// the filter stepsm
    /// </summary>
    public bool Filtered { get; set; }

    public bool HasErrored { get; private set; }
    /// <summary>
    /// Sets the flag without logging; only the SetVariable route for WORKFLOWERROR writes a log
    /// entry.
    /// </summary>
    public void Errored(string errorMessage)
    {
        HasErrored = true;
        ErrorMessage = errorMessage;
    }

    public string ErrorMessage { get; private set; }

    /// <summary>
    /// Get the message associated with the setting. 
    /// This is only valid once the source has executed. 
    /// If it's a Receiver Setting then it will return the received message
    /// If it's a sender setting it will return the response from the attempted send.
    /// </summary>
    /// <param name="settingId"></param>
    /// <returns></returns>
    internal IMessage GetMessage(Guid settingId, MessageSourceDirection direction)
    {
        // The direction picks the message. For a receiver, outbound gives its response and
        // anything else gives the received message. For a sender, variable gives the response and
        // anything else gives the message it sent.
        var instance = GetActivityInstance(settingId);
        if (instance != null)
        {
            var setting = FunctionHelpers.GetSettingById(settingId);
            if (setting is IReceiverSetting)
            {
                if (direction != MessageSourceDirection.outbound)
                {
                    return instance.Message;
                }
                else
                {
                    return instance.ResponseMessage;
                }
            }
            else if (setting is ISenderSetting)
            {
                if (direction == MessageSourceDirection.variable)
                {
                    return instance.ResponseMessage;
                }
                else
                {
                    return instance.Message;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Find all the variables in the text and replace.
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public string ProcessVariables(string value)
    {
        var variables = FunctionHelpers.GetListOfVariablesInText(value);
        // Tokens whose variable resolves to null stay in the text unchanged: "${CR}" becomes a
        // carriage return, while a name nothing resolves remains as written.
        foreach (string variableName in variables)
        {
            var variableValue = GetVariable(variableName);
            if (variableValue != null)
            {
                value = value.Replace("${" + variableName + "}", variableValue);
            }
        }
        return value;
    }

    public IActivityInstance GetActivityInstance(Guid settingId)
    {
        return Activities.FirstOrDefault(p => p.Id == settingId);
    }

    /// <summary>
    /// Each added activity becomes the current one, and its message becomes the workflow's Message.
    /// </summary>
    public void AddActivity(IMessage message, Guid functionId)
    {
        var instance = new ActivityInstance(message, functionId);
        Activities.Add(instance);
        Message = message;
    }

    /// <summary>
    /// Needs the current activity to be an ActivityInstance, as AddActivity creates, because only
    /// that class lets ResponseMessage be set here.
    /// </summary>
    public void SetReponseMessage(IMessage responseMessage)
    {
        ((ActivityInstance)CurrentActivityInstance).ResponseMessage = responseMessage;
        ResponseMessage = responseMessage;
    }

    public void AddActivity(Guid sourceFunction, Guid functionId)
    {
        IActivityInstance sourceActivity = null;
        // There is no early exit, so if the source activity ran more than once, the latest run's
        // message is reused.
        foreach (var activity in Activities)
        {
            if (activity.Id == sourceFunction)
            {
                sourceActivity = activity;
            }
        }
        if (sourceActivity == null)
        {
            throw new Exception(string.Format("Cannot create a new activity that gets it's source message from the activity {0} as this activity hasn't executed", sourceFunction));
        }
        else
        {
            // The new activity gets the same message object as its source.
            var instance = new ActivityInstance(sourceActivity.Message, functionId);
            Activities.Add(instance);
            Message = instance.Message;
        }
    }

    public List<IActivityInstance> Activities { get; set; }
    public bool CheckActivitiesAfterReceiverFiltered()
    {
        // Activities[0] is the receiver. The workflow counts as filtered only when at least one
        // later activity exists and every one of them is filtered; for example, three activities
        // with the last two filtered sets Filtered and returns true.
        if (Activities.Count < 2)
        {
            return false;
        }

        for (var i = 1; i < Activities.Count; i++)
        {
            if (!Activities[i].Filtered)
            {
                return false;
            }
        }

        // This workflow instance will be filtered now.
        Filtered = true;
        return Filtered;
    }

    public bool ForceCurrentActivityToTheReceiver { get; set; }
    /// <summary>
    /// Returns the latest activity unless ForceCurrentActivityToTheReceiver points back to the
    /// first one; with no activities it throws.
    /// </summary>
    public IActivityInstance CurrentActivityInstance
    {
        get
        {
            if (ForceCurrentActivityToTheReceiver)
            {
                return Activities[0];
            }
            return Activities[Activities.Count - 1];
        }
    }

    #region "IDisposable Support"

    /// <summary>
    /// Disposes the workflow's own message and response, and those of every activity.
    /// </summary>
    public void Dispose()
    {
        if (Message != null)
        {
            Message.Dispose();
        }
        if (ResponseMessage != null)
        {
            ResponseMessage.Dispose();
        }

        foreach (var activity in Activities)
        {
            if (activity.Message != null)
            {
                activity.Message.Dispose();
            }
            if (activity.ResponseMessage != null)
            {
                activity.ResponseMessage.Dispose();
            }
        }
    }
    #endregion

    internal void MarkReceiverAsCompleted(IReceiverSetting receiverSetting)
    {
        var status = LogItemStatus.Completed;
        // Logged as filtered either when the filter steps marked the workflow or when a
        // PostExecutionFilter variable reads "true" in any letter case; otherwise logged as
        // completed.
        if (this.Filtered || string.Equals(GetVariable("PostExecutionFilter"), "true", StringComparison.InvariantCultureIgnoreCase))
        {
            status = LogItemStatus.Filtered;
        }

        MessageLogger.Instance.AddMessage(new MessageEvent(this, receiverSetting.Id, status));
    }

    /// <summary>
    /// The same element the filter check treats as the receiver: the first activity added.
    /// </summary>
    public IActivityInstance ReceivingActivityInstance => Activities[0];

    public bool IsOnActivityQueue { get; internal set; }
}
