/*
 * Log entry for one processed message: source, response and error text, status, and start and
 * completion times. It also holds variables, per-activity entries keyed by Guid, and an instance
 * number.
 */
using System;
using System.Collections.Generic;

namespace DravaZo.MessageLog
{
    public interface ILogItem
    {
        Guid Id { get; set; }

        string SourceMessage { get; set; }
        string ResponseMessage { get; set; }
        string ErrorMessage {get;set;}

        LogItemStatus Status { get; set; }

        DateTime StartDate { get; set; }

        DateTime CompletedDate { get; set; }
        
        List<Variable> Variables { get; set; }
        
        Dictionary<Guid, ActivityLogItem> Activities { get; set; }

        int Instance { get; set; }
    }

    /// <summary>
    /// Has no access modifier, so it is internal to its assembly. It ties an instance number to a
    /// root id and a function id.
    /// </summary>
    interface IMessageEvent
    {
        int Instance { get; set; }

        Guid RootFunctionId { get; set; }

        Guid FunctionId { get; set; }
    }
}
