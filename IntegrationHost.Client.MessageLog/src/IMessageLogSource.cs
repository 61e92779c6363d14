/*
 * Declares the operations for reading a workflow's message log one page at a time with search,
 * date and error filters, for resending a logged message and for clearing that log.
 */
using System;
using System.Threading.Tasks;
using IntegrationHost.Types;

namespace IntegrationHost.Client.MessageLog
{
    public interface IMessageLogSource
    {
        Task<LogResults> GetLogs(Guid workflowId, int skip, int take, string searchText, DateTime? fromDate, DateTime? toDate, bool excludeErrors, bool excludeNonErrors, bool descending, int counter);

        Task ReprocessMessage(Guid workflowId, LogItem logItem);

        Task ClearLogs(Guid workflowId);
    }
}
