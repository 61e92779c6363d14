using DravaZo.Functions.Senders;
using DravaZo.Functions.Settings.Receivers;
using DravaZo.Functions.Settings.Senders;
using DravaZo.MessageLog;
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace DravaZo.Functions.Receivers
{
    /// <summary>
    /// Receiver that polls a database: every PollingInterval it runs SqlQuery and feeds each row it
    /// returns into the workflow as a CSV message, one workflow instance per row. Connections,
    /// commands and parameters come from the database sender's provider factories.
    /// </summary>
    public class DatabaseReceiver : Receiver
    {
        /// <summary>
        /// The rows of the last poll not yet handed to the workflow, each as a CSV line.
        /// </summary>
        private Queue<string> rows = new Queue<string>();

        /// <summary>
        /// The first poll runs at once.
        /// </summary>
        private DateTime nextPollTime = DateTime.Now;

        public DatabaseReceiver()
        {
        }

        public IDatabaseReceiverSetting Setting
        {
            get { return (IDatabaseReceiverSetting)baseSetting; }
        }

        public override event MessageReceivedEventHandler MessageReceived;

        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
        }

        protected override void FunctionGetNext(WorkflowInstance workflowInstance)
        {
            Pending = false;
            if (rows.Count == 0)
            {
                if (nextPollTime > DateTime.Now)
                {
                    System.Threading.Thread.Sleep(10);
                    Pending = true;
                    return;
                }
                // The interval is measured from the start of each poll.
                nextPollTime = DateTime.Now + Setting.PollingInterval;
                ReadRows(workflowInstance);
                if (rows.Count == 0)
                {
                    if (Setting.EndAfterProcessing)
                    {
                        Finished = true;
                    }
                    Pending = true;
                    return;
                }
            }

            workflowInstance.AddActivity(FunctionHelpers.GetFunctionMessage(rows.Dequeue(), Setting.MessageType, Setting.MessageTypeOptions), Setting.Id);
            MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance.Message?.Text, workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Received));
            MessageReceived(this, ref workflowInstance);

            // With EndAfterProcessing the rows of one poll are all there is.
            if (rows.Count == 0 && Setting.EndAfterProcessing)
            {
                Finished = true;
            }
        }

        /// <summary>
        /// The post execution query runs once a row has been processed without error, so a row
        /// whose workflow failed is not marked and is read again by a later poll.
        /// </summary>
        protected override void FunctionAllFunctionsSucceded(WorkflowInstance workflowInstance)
        {
            base.FunctionAllFunctionsSucceded(workflowInstance);

            if (Setting.ExecutePostProcessQuery)
            {
                using (DbConnection connection = GetConnection(workflowInstance))
                using (DbCommand command = CreateCommand(connection, Setting.PostExecutionSqlQuery, Setting.PostExecutionParameters, workflowInstance))
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
            }
        }

        private void ReadRows(WorkflowInstance workflowInstance)
        {
            using (DbConnection connection = GetConnection(workflowInstance))
            using (DbCommand command = CreateCommand(connection, Setting.SqlQuery, Setting.Parameters, workflowInstance))
            {
                connection.Open();
                using (DbDataReader dataReader = command.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        rows.Enqueue(DatabaseSender.GetCsvRecord(dataReader));
                    }
                }
            }
        }

        /// <summary>
        /// Variables in the connection string are substituted first, as the database sender does,
        /// so a "config=" name may come from a variable.
        /// </summary>
        private DbConnection GetConnection(WorkflowInstance workflowInstance)
        {
            string connectionString = DatabaseSender.GetConnectionStringFromConfig(workflowInstance.ProcessVariables(Setting.ConnectionString));
            return DatabaseSender.GetDbConnection(Setting.DataProvider, connectionString);
        }

        /// <summary>
        /// Each parameter value is resolved and formatted as in the database sender and passed as
        /// a string.
        /// </summary>
        private DbCommand CreateCommand(DbConnection connection, string sql, List<DatabaseSettingParameter> parameters, WorkflowInstance workflowInstance)
        {
            DbCommand command = DatabaseSender.GetDbCommand(Setting.DataProvider);
            command.CommandText = sql;
            command.CommandType = System.Data.CommandType.Text;
            command.Connection = connection;
            if (parameters != null)
            {
                foreach (DatabaseSettingParameter parameter in parameters)
                {
                    DbParameter dbParameter = DatabaseSender.GetDbParameter(Setting.DataProvider);
                    dbParameter.ParameterName = parameter.Name;
                    string value = Settings.TransformerAction.GetTheValue(workflowInstance, parameter.Value, parameter.FromSetting, parameter.FromDirection, parameter.FromNamespaces);
                    dbParameter.Value = Variable.ProcessFormat(value, parameter);
                    command.Parameters.Add(dbParameter);
                }
            }
            return command;
        }
    }
}
