/*
 * Adapts a WorkflowHost client to the message log source interface and forwards log queries,
 * message reprocessing and log clearing for one workflow to that client. The client comes from
 * either constructor, and the URL constructor builds the client first. Each method throws if the
 * client is null and otherwise awaits the matching client call.
 */
using System;
using System.Threading.Tasks;
using IntegrationHost.Types;

namespace IntegrationHost.Client.MessageLog
{
    public class WorkflowHostMessageLogSource : IMessageLogSource
    {
        WorkflowHost.Client.WorkflowHostClient workflowHostClient;

        public WorkflowHostMessageLogSource(WorkflowHost.Client.WorkflowHostClient workflowHostClient)
        {
            this.workflowHostClient = workflowHostClient;
        }

        /// <summary>
        /// Builds a new client from the URL and passes it to the other constructor.
        /// </summary>
        public WorkflowHostMessageLogSource(string url) : this(new WorkflowHost.Client.WorkflowHostClient(url))
        {
        }

        public async Task<LogResults> GetLogs(Guid workflowId, int skip, int take, string searchText, DateTime? fromDate, DateTime? toDate, bool excludeErrors, bool excludeNonErrors, bool descending, int counter)
        {
            // The field can be null only if the first constructor was given null, because nothing
            // else assigns it.
            if (workflowHostClient == null)
            {
                throw new Exception("WorkflowHostClient not set.  Call the Start method and pass either an instance of a WorkflowHost Client or a URL for the WorkflowHostServer");
            }

            // Null or empty search text is sent to the client as null, so the query carries no
            // search term rather than an empty one.
            if (string.IsNullOrEmpty(searchText))
            {
                return await workflowHostClient.GetLogs(workflowId, skip, take, fromDate, toDate, true, true, excludeNonErrors, excludeErrors, descending, counter, null);
            }
            else
            {
                return await workflowHostClient.GetLogs(workflowId, skip, take, fromDate, toDate, true, true, excludeNonErrors, excludeErrors, descending, counter, searchText);
            }
        }

        public async Task ReprocessMessage(Guid workflowId, LogItem logItem)
        {
            if (workflowHostClient == null)
            {
                throw new Exception("WorkflowHostClient not set.  Call the Start method and pass either an instance of a WorkflowHost Client or a URL for the WorkflowHostServer");
            }

            // Only the log item's source message is sent to the client, so a null logItem fails
            // before the client is called.
            await workflowHostClient.ReprocessMessage(workflowId, logItem.SourceMessage);
        }

        public async Task ClearLogs(Guid workflowId)
        {
            if (workflowHostClient == null)
            {
                throw new Exception("WorkflowHostClient not set.  Call the Start method and pass either an instance of a WorkflowHost Client or a URL for the WorkflowHostServer");
            }

            await workflowHostClient.ClearLogs(workflowId);
        }

    }
}
