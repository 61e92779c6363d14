/*
 * Runs the current message text as an SQL command against a database chosen by the setting's
 * provider and connection string, and turns the first result row into a CSV response. FunctionSend
 * hands each message to SendAndReturnResponse, which resolves the connection string (variables
 * first, then an optional named entry from the application config), builds a provider-specific
 * connection, command and parameters through the static factory methods, and logs each stage to
 * the message log. GetCsvRecord formats one reader row. Exceptions other than
 * ArgumentNullException and SocketException leave SendAndReturnResponse and reach Sender.Send,
 * which reports them with an "Error sending." prefix.
 */
using DravaZo.Functions.Settings.Senders;
using DravaZo.MessageLog;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Data.Common;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace DravaZo.Functions.Senders
{
    /// <summary>
    /// Summary description for DatabaseSender.
    /// </summary>
    public class DatabaseSender : Sender
    {
        /// <summary>
        /// Use the constructor to link your function's Settings.
        /// </summary>
        public DatabaseSender()
        {


        }

        /// <summary>
        /// Refers to the settings shared between the editors and the workflow.
        /// It is an instance of ISender which has mandatory properties which are needed in the Editor.
        /// </summary>
        public virtual Settings.Senders.IDatabaseSenderSetting Setting
        {
            // The cast yields null when baseSetting is null, which SendAndReturnResponse checks
            // for; a setting of another type makes the cast throw InvalidCastException.
            get { return (Settings.Senders.IDatabaseSenderSetting)baseSetting; }
        }

        #region implement abstract members of DravaZo.Functions.Sender
        /// <summary>
        /// Implementation of DravaZo.Functions.Sender
        /// </summary>
        /// <param name="workflowInstance"></param>
        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {

        }   /// <summary>
            /// Implementation of DravaZo.Functions.Sender
            /// </summary>
        protected override void FunctionClosed()
        {
            // Each send opens and disposes its own connection, so nothing is held between sends
            // and closing only defers to the base class.
            base.FunctionClosed();
        }
        /// <summary>
        /// Implementation of DravaZo.Functions.Sender
        /// </summary>
        /// <param name="workflowInstance"></param>
        protected override void FunctionSend(WorkflowInstance workflowInstance)
        {
            this.SendAndReturnResponse(workflowInstance);
        }

        #endregion

        /// <summary>
        /// Maps the provider enum to the matching ADO.NET connection class; an enum value outside
        /// the four listed cases throws NotImplementedException. The connection is returned
        /// unopened and the caller owns its disposal.
        /// </summary>
        public static DbConnection GetDbConnection(DataProviders dataProvider, string connectionString)
        {
            switch (dataProvider)
            {
                case DataProviders.SqlClient:
                    return new System.Data.SqlClient.SqlConnection(connectionString);
                case DataProviders.OracleClient:
                    return new System.Data.OracleClient.OracleConnection(connectionString);
                case DataProviders.OleDb:
                    return new System.Data.OleDb.OleDbConnection(connectionString);
                case DataProviders.Odbc:
                    return new System.Data.Odbc.OdbcConnection(connectionString);
                default:
                    throw new NotImplementedException("Invalid Data Provider " + dataProvider.ToString());
            }
        }

        /// <summary>
        /// SendAndReturnResponse passes the same Setting.DataProvider to all three factories, so
        /// the connection, command and parameters always come from one provider.
        /// </summary>
        public static DbCommand GetDbCommand(DataProviders dataProvider)
        {
            switch (dataProvider)
            {
                case DataProviders.SqlClient:
                    return new System.Data.SqlClient.SqlCommand();
                case DataProviders.OracleClient:
                    return new System.Data.OracleClient.OracleCommand();
                case DataProviders.OleDb:
                    return new System.Data.OleDb.OleDbCommand();
                case DataProviders.Odbc:
                    return new System.Data.Odbc.OdbcCommand();
                default:
                    throw new NotImplementedException("Invalid Data Provider for command" + dataProvider.ToString());
            }
        }
        /// <summary>
        /// Returns an empty parameter of the provider's type; the caller fills in name and value
        /// and adds it to the command.
        /// </summary>
        public static DbParameter GetDbParameter(DataProviders dataProvider)
        {
            switch (dataProvider)
            {
                case DataProviders.SqlClient:
                    return new System.Data.SqlClient.SqlParameter();
                case DataProviders.OracleClient:
                    return new System.Data.OracleClient.OracleParameter();
                case DataProviders.OleDb:
                    return new System.Data.OleDb.OleDbParameter();
                case DataProviders.Odbc:
                    return new System.Data.Odbc.OdbcParameter();
                default:
                    throw new NotImplementedException("Invalid Data Provider for command" + dataProvider.ToString());
            }
        }

        /// <summary>
        /// The reader's current row as one CSV line, every value in quotes. The receiver makes its
        /// messages the same way.
        /// </summary>
        public static string GetCsvRecord(DbDataReader dataReader)
        {
            // Fields are appended in column order with a comma after every field except the last.
            // For a row holding 5, He said "hi", and a binary column with the bytes 1, 2, 3, the
            // result is "5","He said ""hi""","AQID".
            StringBuilder strRecordset = new StringBuilder();
            for (int i = 0; i < dataReader.FieldCount; i++)
            {
                Type t = dataReader.GetFieldType(i);
                // Binary columns are Base64-encoded so the bytes survive as text; no quote
                // doubling is needed because Base64 output contains no quotes.
                if (typeof(byte[]).IsAssignableFrom(t))
                {
                    strRecordset.Append("\"" + Convert.ToBase64String((byte[])dataReader.GetValue(i)) + "\"" + ((i == dataReader.FieldCount - 1) ? "" : ","));
                }
                else
                {
                    // Other values go through ToString, so a database null (DBNull) becomes an
                    // empty quoted field, and embedded quotes are doubled as CSV requires.
                    strRecordset.Append("\"" + dataReader.GetValue(i).ToString().Replace("\"", "\"\"") + "\"" + ((i == dataReader.FieldCount - 1) ? "" : ","));
                }
            }
            return strRecordset.ToString();
        }

        /// <summary>
        /// This method is the same as Send(), except it returns the response from the receiving server.
        /// </summary>
        /// <param name="workflowInstance"></param>
        protected void SendAndReturnResponse(WorkflowInstance workflowInstance)
        {
            // This check sits outside the try, so a missing setting is not handled here and goes
            // straight to the caller's catch.
            if (Setting == null)
            {
                throw new System.NullReferenceException("Send connection setting must be provided,");
            }
            try
            {
                // Logs the outgoing SQL text before anything is resolved, so the log has an entry
                // even if the connection string lookup fails.
                MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance.Message?.Text, workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Sent));

                // Variables are substituted before the config lookup, so a variable may supply the
                // "config=" prefix or the entry name; the string read from config is not processed
                // for variables again.
                string connectionString = workflowInstance.ProcessVariables(Setting.ConnectionString);
                connectionString = GetConnectionStringFromConfig(connectionString);
                using (DbConnection connection = DatabaseSender.GetDbConnection(Setting.DataProvider, connectionString))
                {

                    using (DbCommand command = DatabaseSender.GetDbCommand(Setting.DataProvider))
                    {
                        // The message text itself is the SQL statement; a null message leaves
                        // CommandText null.
                        command.CommandText = workflowInstance.Message?.Text;
                        command.CommandType = System.Data.CommandType.Text;
                        command.Connection = connection;

                        // Builds a log text of the bound parameters; "Parameters:\r\n" is 13
                        // characters long, which the length test below relies on.
                        StringBuilder parameterString = new StringBuilder("Parameters:\r\n");
                        if (Setting.Parameters != null)
                        {
                            foreach (DatabaseSettingParameter parameter in Setting.Parameters)
                            {
                                DbParameter dbParameter = DatabaseSender.GetDbParameter(Setting.DataProvider);
                                dbParameter.ParameterName = parameter.Name;

                                // Each value is resolved from the workflow by GetTheValue and then
                                // formatted by Variable.ProcessFormat with the parameter's own
                                // settings; it is bound as a string, leaving any type conversion
                                // to the provider.
                                string newvalue = Settings.TransformerAction.GetTheValue(workflowInstance, parameter.Value, parameter.FromSetting, parameter.FromDirection, parameter.FromNamespaces);
                                newvalue = Variable.ProcessFormat(newvalue, parameter);

                                dbParameter.Value = newvalue;

                                command.Parameters.Add(dbParameter);

                                // The logged value passes through Helpers.TruncateString with a
                                // limit of 200, while the bound value keeps its full length.
                                parameterString.Append("\r\n" + dbParameter.ParameterName + ": \"" + Helpers.TruncateString(newvalue, 200) + "\"");

                            }


                        }
                        // A length above 13 means at least one parameter line was appended; with
                        // no parameters the text is exactly 13 characters and no second log entry
                        // is written.
                        if (parameterString.Length > 13)
                        {
                            // When the message is null only the parameter list is logged.
                            MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance.Message != null ? workflowInstance.Message.Text + "\r\n\r\n" + parameterString : parameterString.ToString(), workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Sent));
                        }

                        // Opened only after the command and all parameters are built, so the
                        // connection is not held while parameter values are resolved.
                        connection.Open();
                        // With no response expected the statement runs by ExecuteNonQuery and no
                        // response message is set on the activity.
                        if (Setting.ResponseNotAvailable)
                        {
                            command.ExecuteNonQuery();
                            connection.Close();
                        }
                        else
                        {
                            StringBuilder strRecordset = new StringBuilder();
                            using (System.Data.Common.DbDataReader dataReader = command.ExecuteReader())
                            {
                                // Only the first row of the first result set is read; further rows
                                // are ignored, and an empty result gives an empty string response.
                                if (dataReader.Read())
                                {
                                    strRecordset.Append(GetCsvRecord(dataReader));
                                }
                                dataReader.Close();
                            }


                            connection.Close();
                            // The CSV row is logged as the response and then wrapped as a CSV
                            // message on the current activity instance, where later activities can
                            // use it.
                            MessageLogger.Instance.AddMessage(new MessageEvent(strRecordset.ToString(), workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Response));
                            ((ActivityInstance)workflowInstance.CurrentActivityInstance).ResponseMessage = FunctionHelpers.GetFunctionMessage(strRecordset.ToString(), MessageTypes.CSV);
                        }
                    }

                }
                // Completion is logged only when no exception left the try block.
                MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance, Setting.Id, LogItemStatus.Completed));
            }
            catch (ArgumentNullException ex)
            {
                this.Errored(workflowInstance, ex);
            }
            catch (SocketException socketException)
            {
                this.Errored(workflowInstance, socketException);
            }
        }

        /// <summary>
        /// Accepts either a literal connection string, returned unchanged, or "config=Name", which
        /// is replaced by the named entry in the application's connectionStrings section. The
        /// argument must not be null because StartsWith is called on it.
        /// </summary>
        public static string GetConnectionStringFromConfig(string connectionString)
        {
            if (connectionString.StartsWith("config=", StringComparison.InvariantCultureIgnoreCase))
            {
                // Seven is the length of "config=", so "CONFIG=Main" looks up the entry "Main";
                // the prefix test ignores case but the name is used exactly as written.
                string connname = connectionString.Substring(7);
                if (System.Configuration.ConfigurationManager.ConnectionStrings == null)
                {
                    throw new Exception($"The connection string is specifying it should be obtained from the app.config, however, the app's config settings do not contain any ConnectionStrings. <configuration><connectionStrings><add...>.  Make sure you are adding the connection strings to the correct application that is running the workflow.  If using Integration Host it should be the server component.");

                }
                // A missing entry gets its own message naming it, so a wrong name can be told
                // apart from an absent section.
                if (System.Configuration.ConfigurationManager.ConnectionStrings[connname] == null)
                {
                    throw new Exception($"The connection string is specifying it should be obtained from the app.config with the connectionString named '{connname}', however, it cannot be found. <configuration><connectionStrings><add name=\"{connname}\">.  Make sure you are adding the connection strings to the correct application that is running the workflow.  If using Integration Host it should be the server component's config.");

                }

                connectionString = System.Configuration.ConfigurationManager.ConnectionStrings[connname].ConnectionString;
            }
            return connectionString;
        }
    }
}
