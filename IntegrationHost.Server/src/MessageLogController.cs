/*
 * Exposes the workflow message log over HTTP: paged and filtered queries, clearing a workflow's
 * log, resubmitting a message for reprocessing, and checking or creating the SQL Server log
 * database. Query and change actions go through MessageLogger or WorkflowHost after a license
 * check and rethrow failures after logging. The two test actions instead return the error message
 * as their string result. Connection strings carried in the URL use the placeholders
 * [FORWARDSLASH] and [BACKSLASH], which are turned back into slashes before use.
 */
using DravaZo;
using DravaZo.MessageLog;
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace IntegrationHost.Server
{
    public class MessageLogController : ApiController
    {
        /// <summary>
        /// Every parameter after workflowId has a route default, and the catch-all searchText
        /// segment takes the rest of the path, so the search text may contain slashes. Both dates
        /// default to 1900-01-01.
        /// </summary>
        [Route("MessageLog/{workflowId}/{skip=0}/{take=20}/{startDate=1900-01-01}/{endDate=1900-01-01}/{searchActivities=False}/{searchResponse=False}/{errorsOnly=False}/{nonErrorsOnly=False}/{descending=False}/{counter=0}/{*searchText=}")]
        public DravaZo.MessageLog.LogResults Get(Guid workflowId, int skip, int take, DateTime startDate, DateTime endDate, bool searchActivities, bool searchResponse, bool errorsOnly, bool nonErrorsOnly, bool descending, int counter, string searchText)
        {
            try
            {
                // A take of 0 is replaced by 20, the same as the route default. Other values,
                // including negatives, pass through unchanged.
                if (take == 0)
                    take = 20;

                WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();
                var result = MessageLogger.Instance.GetLogs(workflowId, skip, take, startDate, endDate, searchActivities, searchResponse, errorsOnly, nonErrorsOnly, descending, searchText);
                // Counter is copied unchanged from the request into the result.
                result.Counter = counter;
                return result;
            }
            catch (Exception exception)
            {
                // The timeout case is recognized by message text alone and gets an extra hint in
                // the log. In both branches the exception is then rethrown.
                if (exception.Message.Contains("Execution Timeout Expired"))
                    Log.Instance.Error(exception, "Refreshing the logs timed out.  If this occurs regularly, consider restarting the SQL Server");
                else
                    Log.Instance.Error(exception);

                throw;
            }
        }

        [HttpDelete]
        [Route("MessageLog/{workflowId}")]
        public void Delete(Guid workflowId)
        {
            try
            {
                WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

                MessageLogger.Instance.ClearWorkflowLog(workflowId);
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }

        [HttpPut]
        [Route("MessageLog/{workflowId}")]
        public async Task Put(Guid workflowId)
        {
            WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

            string content = null;
            try
            {
                content = await Request.Content.ReadAsStringAsync();
                // The raw body is passed on as the message to reprocess. The console output below
                // runs only after ReprocessMessage returns, and TruncateString limits it to 1000
                // characters.
                WorkflowHost.Instance.ReprocessMessage(workflowId, content);
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("Reprocessed Message: ");
                Console.ResetColor();
                Console.Write(Helpers.TruncateString(content, 1000));
                Console.WriteLine();
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }

        [HttpPut]
        [Route("MessageLog/TestLogDatabaseState/{*connectionString}")]
        public string TestLogDatabaseState(string connectionString)
        {
            try
            {
                if (string.IsNullOrEmpty(connectionString))
                    return "Connection String not set.";

                // Placeholders are replaced before validation, so "Server=a[BACKSLASH]b" becomes
                // "Server=a\b".
                connectionString = connectionString.Replace("[FORWARDSLASH]", "/").Replace("[BACKSLASH]", "\\");
                //Make sure it is a valid connection string
                DbConnectionStringBuilder cb = new DbConnectionStringBuilder();
                try
                {
                    // Assigning ConnectionString parses the key/value syntax and throws on
                    // malformed input. That failure is mapped to a fixed message here without
                    // being logged.
                    cb.ConnectionString = connectionString;
                }
                catch (Exception)
                {
                    return "Invalid connection string, please correct.";
                }

                //Can we or windows authentication connect to the sql server
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    // Opening and then disposing a connection shows the server accepts these
                    // credentials before the schema check runs. A failure lands in the outer
                    // catch, and its message is returned as the result.
                    conn.Open();
                }

                return MessageLogger.Instance.TestLogDatabaseState(connectionString);
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                return exception.Message;
            }
        }

        [HttpGet]
        [Route("MessageLog/TestCurrentLogDatabaseState")]
        public string TestCurrentLogDatabaseState()
        {
            try
            {
                // Tests the connection string the logger is configured with now, not one taken
                // from the request, and needs no placeholder decoding.
                if (string.IsNullOrEmpty(MessageLogger.Instance.ConnectionString))
                    return "Connection String not set.";


                //Can we use windows authentication account to connect to the sql server
                using (SqlConnection conn = new SqlConnection(MessageLogger.Instance.ConnectionString))
                {
                    conn.Open();
                }

                return MessageLogger.Instance.TestLogDatabaseState(MessageLogger.Instance.ConnectionString);
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                return exception.Message;
            }
        }


        [HttpPut]
        [Route("MessageLog/CreateDatabase/{*connectionString}")]
        public void CreateDatabase(string connectionString)
        {
            try
            {
                if (string.IsNullOrEmpty(connectionString))
                    throw new ArgumentNullException("Connection String not set.");

                connectionString = connectionString.Replace("[FORWARDSLASH]", "/").Replace("[BACKSLASH]", "\\");

                //Make sure it is a valid connection string
                DbConnectionStringBuilder cb = new DbConnectionStringBuilder();
                // Parsing throws on malformed input, so CreateDatabase is never reached with an
                // unparsable string. Unlike the test action, this error is logged and rethrown.
                cb.ConnectionString = connectionString;
                MessageLogger.Instance.CreateDatabase(connectionString);
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }


    }

}
