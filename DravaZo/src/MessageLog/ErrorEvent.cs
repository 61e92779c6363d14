/*
 * An error message event that records the root workflow, instance and function together with error
 * text. Status and DataType keep their defaults, and Variables stays unset.
 */
using DravaZo.Functions;
using Newtonsoft.Json;
using System;

namespace DravaZo.MessageLog
{
    public class ErrorEvent : MessageEvent
    {
        public ErrorEvent(string message, Guid rootFunctionId, int rootFunctionInstanceId, Guid functionId, string error) : base()
        {
            Message = message;
            RootFunctionId = rootFunctionId;
            FunctionId = functionId;
            Error = error;
            Instance = rootFunctionInstanceId;
        }

        public string Error { get; set; }
    }
}
