/*
 * Describes one logged event in a workflow run, serialised as JSON. Every constructor chains to
 * the parameterless one, so Date always holds the creation time in local time. The two workflow
 * constructors copy the workflow's Id and InstanceId into RootFunctionId and Instance. They also
 * take a snapshot of its logger variables, so workflowInstance must not be null. The parameterless
 * constructor leaves Variables null and every other field at its default.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DravaZo.MessageLog
{
    [JsonObject]
    [Serializable]
    public class MessageEvent : IMessageEvent
    {
        public MessageEvent(string message, WorkflowInstance workflowInstance, Guid functionId, LogItemStatus status, LogItemDataType dataType): this()
        {
            Message = message;
            RootFunctionId = workflowInstance.Id;
            FunctionId = functionId;
            Instance = workflowInstance.InstanceId;
            Status = status;
            DataType = dataType;
            AddVariables(workflowInstance);
        }
        /// <summary>
        /// Same as the full constructor, but with an empty message and no data type.
        /// </summary>
        public MessageEvent(WorkflowInstance workflowInstance, Guid functionId, LogItemStatus status) : this()
        {
            Message = "";
            RootFunctionId = workflowInstance.Id;
            FunctionId = functionId;
            Instance = workflowInstance.InstanceId;
            Status = status;
            DataType = LogItemDataType.None;
            AddVariables(workflowInstance);
        }
        public MessageEvent()
        {
            Date = DateTime.Now;
        }

        /// <summary>
        /// Stores the list returned by GetLoggerVariables at construction time. Later changes to
        /// the workflow appear here only if that method returns a shared list.
        /// </summary>
        private void AddVariables(WorkflowInstance workflowInstance)
        {
            this.Variables = workflowInstance.GetLoggerVariables();
        }

        public int Instance { get; set; }
        public Guid RootFunctionId { get; set; }
        public Guid FunctionId { get; set; }
        public LogItemStatus Status { get; set; }
        public DateTime Date { get; set; }
        public LogItemDataType DataType { get; set; }
        public string Message { get; set; }

        public List<Variable> Variables { get; set; }
    }
}
