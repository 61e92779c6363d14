/*
 * Keeps a per-workflow, per-instance record of message events in memory and, when database logging
 * is on, copies it into SQL Server tables. AddMessage merges each event into a LogItem and its
 * ActivityLogItem, keyed by root function id and instance number, then stages rows in three
 * DataTables under logTableLock. WriteLogToDB swaps those tables out and sends them as
 * table-valued parameters to LogItemInsertRows, either at once or from the batch timer. A second
 * timer calls LogItemPurge to delete old rows, and the time each batch write takes sets a
 * throttling pause that slows later staging. SetLogSettings must run before database logging
 * starts, because it supplies the connection string and starts both timers, while GetLogs reads
 * back from the LogItemGet procedure or from memory and CreateDatabase installs the schema the
 * procedures rely on.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Timers;
using System.Data;
using DravaZo.MessageLog;
using System.Data.SqlTypes;
using DravaZo.Notifications;

namespace DravaZo.MessageLog
{
    /// <summary>
    /// One shared logger reached through Instance. It holds the in-memory logs, the staging tables
    /// for the next database batch, the two timers, and the settings that SetLogSettings replaces
    /// together.
    /// </summary>
    public sealed class MessageLogger
    {
        /// <summary>
        /// Volatile, so a thread reading instance outside the lock sees the object only after it is
        /// fully constructed by the thread that assigned it.
        /// </summary>
        private static volatile MessageLogger instance;
        private static object syncRoot = new object();
        /// <summary>
        /// Sentinel for "no date given". GetLogs treats any start or end date not later than this
        /// as no bound, so DateTime.MinValue counts as well. It sends DBNull to the procedure or
        /// leaves that filter out in memory.
        /// </summary>
        public static readonly DateTime nodate = new DateTime(1900, 1, 1);
        /// <summary>
        /// Fires WriteLogToDB every BatchTimerMilliseconds. It is created only when database
        /// logging and batched writing are both on.
        /// </summary>
        private Timer dbWriteTimer;
        /// <summary>
        /// Fires PurgeDB every PurgeTimerSeconds while database logging is on.
        /// </summary>
        private Timer dbPurgeTimer;
        /// <summary>
        /// Milliseconds that AddLogItemRecordForBulkUpdate sleeps on every eleventh staged item.
        /// WriteLogToDB sets it to 0, 1, 10 or 100 from how long the last batch took to write.
        /// </summary>
        private int throttlingLevel;
        /// <summary>
        /// Counts staged items since the last throttling pause. It goes back to 0 after each sleep.
        /// </summary>
        private int throttlingCounter;
        /// <summary>
        /// Guards the three staging tables and the three row-index dictionaries. Message threads
        /// fill them, and WriteLogToDB swaps them out.
        /// </summary>
        private object logTableLock = new object();
        /// <summary>
        /// Schema version that CreateDatabase records. TestLogDatabaseState compares the version
        /// stored in the database with this one.
        /// </summary>
        private const int CurrentDBVersion = 1;


        /// <summary>
        /// When false, AddMessage returns at once, so nothing reaches memory or the staging tables.
        /// </summary>
        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// Number of instances kept in memory per workflow. TruncateMessageLog trims back to this
        /// number only once the count is more than 100 above it.
        /// </summary>
        public int MaxRecords { get; set; } = 1000;

        /// <summary>
        /// Limit, in characters, for stored source and response texts. Longer texts are cut to this
        /// many characters and a note is appended.
        /// </summary>
        public int MaxMessageSize { get; set; } = 100000;

        public int PurgeDays { get; set; } = 30;

        /// <summary>
        /// Workflow (root function) id, then instance number, then the merged log item. Save and
        /// Load write and read this whole map, and GetLog returns one inner dictionary.
        /// </summary>
        private ConcurrentDictionary<Guid, ConcurrentDictionary<int, ILogItem>> Logs = new ConcurrentDictionary<Guid, ConcurrentDictionary<int, ILogItem>>();

        /// <summary>
        /// Private, so Instance is the only way to get a logger.
        /// </summary>
        MessageLogger()
        {

        }

        /// <summary>
        /// Creates the logger on first use with double-checked locking and returns the same object
        /// after that.
        /// </summary>
        public static MessageLogger Instance
        {
            get
            {
                // This first check avoids taking the lock on every read once the logger exists.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        // Two threads can both pass the first check, so the check is repeated
                        // inside the lock and only the first thread to enter creates the logger.
                        if (instance == null)
                            instance = new MessageLogger();
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Log item rows staged for the next LogItemInsertRows call. WriteLogToDB replaces it with
        /// an empty table of the same shape each time it takes a batch.
        /// </summary>
        private DataTable logTable = LogTableGetDefinition();
        /// <summary>
        /// Activity rows staged for the next batch. They are replaced together with logTable.
        /// </summary>
        private DataTable logActivitiesTable = LogActivitiesTableGetDefinition();
        /// <summary>
        /// Variable rows staged for the next batch. They are replaced together with logTable.
        /// </summary>
        private DataTable logVariableTable = LogVariablesTableGetDefinition();

        /// <summary>
        /// This is used to determine the datatable index of each log item.
        /// </summary>
        private Dictionary<string, int> LogItemDataRowIndex = new Dictionary<string, int>();
        /// <summary>
        /// Maps the key of a staged activity (instance, workflow id and activity id) to its row in
        /// logActivitiesTable. A repeated event then updates that row instead of adding a second
        /// row with the same primary key.
        /// </summary>
        private Dictionary<string, int> ActivityDataRowIndex = new Dictionary<string, int>();
        /// <summary>
        /// Maps the key of a staged variable (instance, workflow id, source id and variable name)
        /// to its row in logVariableTable, for the same reason.
        /// </summary>
        private Dictionary<string, int> VariableDataRowIndex = new Dictionary<string, int>();

        /// <summary>
        /// Replaces every setting at once and restarts the timers to match. Both timers are stopped
        /// first so no tick runs with a mix of old and new values. They start again only when
        /// logToDB is true, and the write timer only when writeBatched is also true, so with
        /// batching off each message is written as it arrives. The four list arguments are copied
        /// into hash sets for quick lookups during staging. They must not be null, because the
        /// HashSet constructor throws on a null collection.
        /// </summary>
        public void SetLogSettings(bool isEnabled, bool logToDB, int maxRecords, bool recordSource, bool recordResponse, bool recordActivities, bool recordVariables,
            int purgeDays, string connectionString, bool writeBatched, int purgeTimerSeconds, int batchTimerMilliseconds,
            bool onlyProcessNamedActivities, bool excludeNamedActivities, List<Guid> activitiesToProcess, List<Guid> activitiesToExclude,
            bool onlyProcessNamedVariables, bool excludeNamedVariables, List<string> variablesToProcess, List<string> variablesToExclude,
            int maxMessageSize, bool recordVariablesPerActivity)
        {
            StopDbPurgeTimer();
            StopDBWriteTimer();

            // The connection string may contain global variable placeholders. The replaced form is
            // what PurgeDB, WriteLogToDB, GetLogs and the global variable methods connect with.
            connectionString = DravaZo.GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVariableValues(connectionString);

            this.IsEnabled = isEnabled;

            this.LogToDB = logToDB;
            if (logToDB)
            {
                this.MaxRecords = 20;  // This is set to stop the dictionary growing inside the threading workflow which doesn't allow it to be purged.
            }
            else
            {
                // Without the database, the in-memory dictionary is the only record, so the
                // caller's limit applies.
                this.MaxRecords = maxRecords;
            }
            this.RecordSource = recordSource;

            this.RecordResponse = recordResponse;

            this.RecordActivities = recordActivities;

            this.RecordVariables = recordVariables;

            this.PurgeDays = purgeDays;

            this.ConnectionString = connectionString;

            this.PurgeTimerSeconds = purgeTimerSeconds;

            this.BatchTimerMilliseconds = batchTimerMilliseconds;

            this.WriteBatched = writeBatched;

            this.OnlyProcessNamedActivities = onlyProcessNamedActivities;
            this.ExcludeNamedActivities = excludeNamedActivities;
            this.ActivitiesToProcess = new HashSet<Guid>(activitiesToProcess);
            this.ActivitiesToExclude = new HashSet<Guid>(activitiesToExclude);

            this.OnlyProcessNamedVariables = onlyProcessNamedVariables;
            this.ExcludeNamedVariables = excludeNamedVariables;
            this.VariablesToProcess = new HashSet<string>(variablesToProcess);
            this.VariablesToExclude = new HashSet<string>(variablesToExclude);

            this.MaxMessageSize = maxMessageSize;
            this.RecordVariablesPerActivity = recordVariablesPerActivity;

            // The timers start only after PurgeTimerSeconds and BatchTimerMilliseconds are
            // assigned above, because the start methods read those properties for their intervals.
            if (logToDB)
            {

                StartDbPurgeTimer();
                if (writeBatched)
                {
                    StartDBWriteTimer();
                }
            }
        }

        /// <summary>
        /// When true, AddMessage stages rows for the database, and GetLogs and ClearWorkflowLog
        /// work against the database as well as memory.
        /// </summary>
        public bool LogToDB { get; set; }

        public bool RecordSource { get; set; }

        public bool RecordResponse { get; set; }

        /// <summary>
        /// When false, AddLogItemRecordForBulkUpdate stages only the log item row and no activity
        /// or variable rows.
        /// </summary>
        public bool RecordActivities { get; set; }

        /// <summary>
        /// Checked only inside the activity loop. Variables are staged only when RecordActivities
        /// is also true, and only for activities that pass the activity filters.
        /// </summary>
        public bool RecordVariables { get; set; }

        public string ConnectionString { get; set; }

        /// <summary>
        /// When false, AddLogItemToDB calls WriteLogToDB after each staged item instead of leaving
        /// the rows for the batch timer.
        /// </summary>
        public bool WriteBatched { get; set; }

        /// <summary>
        /// Seconds between purges, multiplied by 1000 for the timer, so 3600 gives an interval of
        /// 3,600,000 ms. A value of zero or less makes the Timer constructor throw.
        /// </summary>
        public int PurgeTimerSeconds { get; set; }

        /// <summary>
        /// Milliseconds between batch writes. The interval counts from the end of the previous
        /// write, because the handler disables the timer while it works.
        /// </summary>
        public int BatchTimerMilliseconds { get; set; }

        /// <summary>
        /// When on, only activities whose ids are in ActivitiesToProcess are staged.
        /// </summary>
        public bool OnlyProcessNamedActivities { get; set; }
        /// <summary>
        /// When on, activities whose ids are in ActivitiesToExclude are skipped. This filter and
        /// the one above can both apply.
        /// </summary>
        public bool ExcludeNamedActivities { get; set; }
        public HashSet<Guid> ActivitiesToProcess { get; set; }
        public HashSet<Guid> ActivitiesToExclude { get; set; }

        /// <summary>
        /// When on, only variables whose names are in VariablesToProcess are staged.
        /// </summary>
        public bool OnlyProcessNamedVariables { get; set; }
        /// <summary>
        /// When on, variables whose names are in VariablesToExclude are skipped. This filter and
        /// the one above can both apply.
        /// </summary>
        public bool ExcludeNamedVariables { get; set; }
        public HashSet<string> VariablesToProcess { get; set; }
        public HashSet<string> VariablesToExclude { get; set; }

        /// <summary>
        /// Variables are repeatedly logged against each activity so their overall value can be seen. This only makes sense if variables are logged against their root.
        /// </summary>
        public bool RecordVariablesPerActivity { get; set; }


        /// <summary>
        /// AutoReset with Enabled gives repeating ticks. The first purge runs only after one full
        /// interval, not at start.
        /// </summary>
        private void StartDbPurgeTimer()
        {
            this.dbPurgeTimer = new Timer(this.PurgeTimerSeconds * 1000);
            dbPurgeTimer.Elapsed += DbPurgeTimer_Elapsed;
            dbPurgeTimer.AutoReset = true;
            dbPurgeTimer.Enabled = true;
        }

        /// <summary>
        /// Halts the current timer and detaches its handler. SetLogSettings then builds a new timer
        /// if database logging stays on.
        /// </summary>
        private void StopDbPurgeTimer()
        {
            if (dbPurgeTimer != null)
            {
                dbPurgeTimer.Stop();
                dbPurgeTimer.Enabled = false;
                dbPurgeTimer.Elapsed -= DbPurgeTimer_Elapsed;
            }
        }
        /// <summary>
        /// The timer is disabled while PurgeDB runs, so a slow purge is not overlapped by the next
        /// tick.
        /// </summary>
        private void DbPurgeTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            dbPurgeTimer.Enabled = false;

            try
            {
                // LogToDB is a public property that can change after the timer started, so it is
                // checked on every tick.
                if (LogToDB)
                {
                    this.PurgeDB();
                }
            }
            finally
            {
                // Re-enabled in finally so purging continues even if PurgeDB throws. Re-enabling
                // also restarts the interval from now.
                dbPurgeTimer.Enabled = true;
            }
        }

        private void StartDBWriteTimer()
        {
            this.dbWriteTimer = new Timer(this.BatchTimerMilliseconds);
            dbWriteTimer.Elapsed += DBWriteTimer_Elapsed;
            dbWriteTimer.AutoReset = true;
            dbWriteTimer.Enabled = true;
        }

        private void StopDBWriteTimer()
        {
            if (dbWriteTimer != null)
            {
                dbWriteTimer.Stop();
                dbWriteTimer.Elapsed -= DBWriteTimer_Elapsed;
                dbWriteTimer.Enabled = false;
                dbWriteTimer.Elapsed -= DBWriteTimer_Elapsed;
            }
        }
        /// <summary>
        /// Disabled while WriteLogToDB runs, so this timer never sends two batches at the same
        /// time. Re-enabled in finally even after a failure.
        /// </summary>
        private void DBWriteTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            dbWriteTimer.Enabled = false;

            try
            {
                this.WriteLogToDB();
            }
            finally
            {
                dbWriteTimer.Enabled = true;
            }


        }

        /// <summary>
        /// Runs LogItemPurge with PurgeDays. The procedure deletes log items that started more than
        /// that many days ago, in chunks of 500 for at most nine rounds, removing variables and
        /// activities before their log items. One call therefore removes at most 4,500 log items,
        /// and later ticks continue the work. A failure is logged as a warning and not rethrown, so
        /// the timer keeps running.
        /// </summary>
        private void PurgeDB()
        {
            try
            {
                var conn = new SqlConnection(this.ConnectionString);
                var cmd = new SqlCommand()
                {
                    CommandType = CommandType.StoredProcedure,
                    CommandText = "LogItemPurge"
                };
                cmd.Parameters.Add(new SqlParameter() { ParameterName = "@DaysOld", SqlDbType = SqlDbType.Int, Value = this.PurgeDays });
                cmd.Connection = conn;
                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();
            }
            catch (Exception ex)
            {
                Log.Instance.Warn(ex, "Failed to Purge the database logs");

            }

        }

        /// <summary>
        /// Sends everything staged since the last call to LogItemInsertRows as three table-valued
        /// parameters in one call. Inside one transaction, the procedure updates rows whose keys
        /// already exist and inserts the rest. Called by the batch timer, or after every staged
        /// item when WriteBatched is false. Does nothing when all three tables are empty.
        /// </summary>
        private void WriteLogToDB()
        {
            // The row counts are read outside the lock. A row staged just after this check is
            // picked up by the next call.
            if (logTable.Rows.Count > 0 || logActivitiesTable.Rows.Count > 0 || logVariableTable.Rows.Count > 0)
            {
                var conn = new SqlConnection(this.ConnectionString);

                var cmd = new SqlCommand();
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "LogItemInsertRows";

                // The batch is taken and fresh tables installed under one lock, together with
                // resetting the index dictionaries, because those dictionaries hold row positions
                // in the tables being handed off. Once the lock is released, staging continues
                // into the new tables while this batch is sent.
                lock (logTableLock)
                {
                    LogItemDataRowIndex = new Dictionary<string, int>();
                    // TypeName must match the user-defined table types that CreateDatabase
                    // creates. The DataTable columns map to those types by position, not by name.
                    cmd.Parameters.Add(new SqlParameter() { ParameterName = "@LogItemTable", SqlDbType = SqlDbType.Structured, TypeName = "LogItemTable", Value = logTable });
                    logTable = LogTableGetDefinition();

                    cmd.Parameters.Add(new SqlParameter() { ParameterName = "@LogActivityItemTable", SqlDbType = SqlDbType.Structured, TypeName = "LogActivityItemTable", Value = logActivitiesTable });
                    logActivitiesTable = LogActivitiesTableGetDefinition();
                    ActivityDataRowIndex = new Dictionary<string, int>();

                    cmd.Parameters.Add(new SqlParameter() { ParameterName = "@LogVariableItemTable", SqlDbType = SqlDbType.Structured, TypeName = "LogVariableItemTable", Value = logVariableTable });
                    logVariableTable = LogVariablesTableGetDefinition();
                    VariableDataRowIndex = new Dictionary<string, int>();

                }

                // Allows at most two attempts. Only the timeout branch increments errors, and the
                // loop stops when the write succeeds or errors passes 1.
                bool success = false;
                var errors = 0;
                while (!success && errors <= 1)
                {
                    try
                    {
                        // The connection is opened inside the loop because finally closes it after
                        // every attempt, so a retry opens it again.
                        cmd.Connection = conn;
                        conn.Open();
                        // How long the insert takes decides the throttling level applied to later
                        // staging.
                        var timer = Stopwatch.StartNew();
                        cmd.ExecuteNonQuery();
                        // Over 10,000 ms sets level 100, over 6,000 ms level 10, over 3,000 ms
                        // level 1, and anything faster turns throttling off. For example, a write
                        // taking 7,000 ms sets level 10, so every eleventh staged item then sleeps
                        // 10 ms. Each change of level is logged once, with the elapsed time and
                        // the three batch row counts.
                        if (timer.ElapsedMilliseconds > 10000)
                        {
                            if (this.throttlingLevel != 100)
                            {

                                Log.Instance.Debug(string.Format("Logging database throttling turned to level 3 {0}, {1}, {2}, {3}", timer.ElapsedMilliseconds,
                                ((DataTable)cmd.Parameters[0].Value).Rows.Count,
                                ((DataTable)cmd.Parameters[1].Value).Rows.Count,
                                ((DataTable)cmd.Parameters[2].Value).Rows.Count));
                                this.throttlingLevel = 100;
                            }
                        }
                        else
                            if (timer.ElapsedMilliseconds > 6000)
                        {
                            if (this.throttlingLevel != 10)
                            {

                                Log.Instance.Debug(string.Format("Logging database throttling turned to level 2 {0}, {1}, {2}, {3}", timer.ElapsedMilliseconds,
                                ((DataTable)cmd.Parameters[0].Value).Rows.Count,
                                ((DataTable)cmd.Parameters[1].Value).Rows.Count,
                                ((DataTable)cmd.Parameters[2].Value).Rows.Count));
                                this.throttlingLevel = 10;
                            }

                        }
                        else
                            if (timer.ElapsedMilliseconds > 3000)
                        {
                            if (this.throttlingLevel != 1)
                            {
                                Log.Instance.Debug(string.Format("Logging database throttling turned to level 1 {0}, {1}, {2}, {3}", timer.ElapsedMilliseconds,
                                ((DataTable)cmd.Parameters[0].Value).Rows.Count,
                                ((DataTable)cmd.Parameters[1].Value).Rows.Count,
                                ((DataTable)cmd.Parameters[2].Value).Rows.Count));
                                this.throttlingLevel = 1;
                            }
                        }
                        else
                        {
                            if (this.throttlingLevel != 0)
                            {
                                Log.Instance.Debug(string.Format("Logging database throttling turned off {0}, {1}, {2}, {3}", timer.ElapsedMilliseconds,
                                ((DataTable)cmd.Parameters[0].Value).Rows.Count,
                                ((DataTable)cmd.Parameters[1].Value).Rows.Count,
                                ((DataTable)cmd.Parameters[2].Value).Rows.Count));
                                this.throttlingLevel = 0;
                            }
                        }
                        // Marks the batch as sent, which ends the loop.
                        success = true;
                        conn.Close();


                    }
                    catch (System.Data.SqlClient.SqlException ex)
                    {
                        // Every SQL failure is logged first, then sorted below into the
                        // notification it raises.
                        Log.Instance.Error(ex);

                        // Appended to every notification raised below.
                        var footer = "<br><br>Although this prevents log records from being added, the workflow will continue processing.";

                        // Number -2 is the case the code treats as a timeout, as its retry message
                        // says. It is the only error that is retried.
                        if (ex.Number == -2)
                        {
                            // The first timeout retries with the same command and the same batch.
                            if (errors < 1)
                            {
                                errors++;
                                Log.Instance.Debug(string.Format("Logging to database failed due to SQL timeout. Retrying attempt {0} out of 1...", errors));
                                continue;
                            }
                            else
                            {
                                // The second timeout logs the batch row counts and raises a
                                // notification, unless the shared setting below hides it.
                                Log.Instance.Error(string.Format("Timeout recordeds per table {0}, {1}, {2}",
                                    ((DataTable)cmd.Parameters[0].Value).Rows.Count,
                                    ((DataTable)cmd.Parameters[1].Value).Rows.Count,
                                    ((DataTable)cmd.Parameters[2].Value).Rows.Count));

                                // The HideNotificationsForLogDatabaseTimeout shared setting
                                // suppresses only this timeout notice. The error above is still
                                // logged.
                                if (!SharedSettings.HideNotificationsForLogDatabaseTimeout)
                                {

                                    var message = "<h2>Logging to database timeout.</h2>" +
                                        "<br><br>This can happen under high load or when database logging is not tuned, and the batches become larger than can be added to the database before timing out." +
                                        "<br>Solutions:" +
                                        "<br>* Turn off 'Write logging records in batches'. This prevents this error, though processing will likely be slower" +
                                        "<br>* Turn of logging variables against activities." +
                                        "<br>* Check that system memory isn't too low." +
                                        "<br>* Adjust batch logging frequency." +
                                        "<br>* Turn off database logging during bulk imports, or ignore this message." +
                                        "<br>* Turn off this notification via the HideNotificationsForLogDatabaseTimeout shared setting." +
                                        footer;

                                    NotificationsManager.Instance.CreateNotification(message, Guid.Empty, true, "MessageLoggerDB");
                                }
                            }

                        }
                        else
                          if (ex.Message.StartsWith("Could not allocate space") || ex.Message.Contains("disk space"))
                        {
                            var message = @"<h2>The Message Logger database is out of space.</h2>" +
                                "<br><br>Please check:" +
                                "<br>* The disk is not full" +
                                "<br>* The database is configured to autogrow" +
                                "<br>* There is not limit on the database size" +
                                "<br>* If using SQL Server Community Edition, that the database isn't bigger than the 10 GB limit" + footer;
                            NotificationsManager.Instance.CreateNotification(message, Guid.Empty, true, "MessageLoggerDB");
                        }
                        else
                        if (ex.Message.Contains("'PK_LogVariableItem'"))
                        {
                            var message = @"<h2>Variable defined with trailing or leading whitespace.</h2>" +
                                @"<br>This error occurs when attempting to record a variables to the logs, but one instance of the variable has a space at the start or end. " +
                                "Please check each occurance of this variable (named below in the error message) and remove the space." +
                                "<br><br>" + ex.Message + footer;
                            NotificationsManager.Instance.CreateNotification(message, Guid.Empty, true, "MessageLoggerDB");
                        }
                        else
                            NotificationsManager.Instance.CreateNotification("Message Logger: " + ex.Message + footer, Guid.Empty, true, "MessageLoggerDB");

                        // Every SQL failure except a first timeout ends the loop. The batch has
                        // already left the staging tables and is not put back, so its rows never
                        // reach the database.
                        break;

                    }
                    catch (System.Exception ex)
                    {
                        // Errors other than SQL ones are logged with no notification and no retry.
                        Log.Instance.Error(ex);
                        break;
                    }
                    finally
                    {
                        // Runs after every attempt, including the continue for a retry, so each
                        // attempt starts with a closed connection.
                        if (conn.State == ConnectionState.Open)
                            conn.Close();
                    }


                }
            }
        }



        /// <summary>
        /// Writes the in-memory Logs to ServerLogs.json with type names, so Load can rebuild the
        /// ILogItem values. The folder under ProgramDataPath is created first, because opening the
        /// file with FileMode.Create does not create missing folders.
        /// </summary>
        public void Save()
        {
            var filename = Path.Combine(DravaZo.Functions.EnvironmentFunctions.Instance.ProgramDataPath, "Landario" + Path.DirectorySeparatorChar + "DravaZoIntegrationServer");
            if (!Directory.Exists(filename))
            {
                Directory.CreateDirectory(filename);
            }

            filename = Path.Combine(filename, "ServerLogs.json");

            Helpers.SerializeNewtonSoftJSON(filename, MessageLogger.Instance.Logs);
        }

        /// <summary>
        /// Replaces Logs with the contents of the JSON file that Save writes, so this path must
        /// stay the same as Save's. If that file is missing, it reads a binary-formatted
        /// ServerLogs.dat under temp/OldConfig instead. If neither file exists, the current Logs
        /// are kept.
        /// </summary>
        public void Load()
        {
            // load the variables from the stored file

            var filename = Path.Combine(DravaZo.Functions.EnvironmentFunctions.Instance.ProgramDataPath, "Landario" + Path.DirectorySeparatorChar + "DravaZoIntegrationServer" + Path.DirectorySeparatorChar + "ServerLogs.json");
            if (File.Exists(filename))
            {
                MessageLogger.Instance.Logs = Helpers.DeserializeNewtonSoftJSON<ConcurrentDictionary<Guid, ConcurrentDictionary<int, ILogItem>>>(filename);
            }
            else
            {
                filename = Path.Combine(DravaZo.Functions.EnvironmentFunctions.Instance.ProgramDataPath, "landario" + Path.DirectorySeparatorChar + "temp" + Path.DirectorySeparatorChar + "OldConfig" + Path.DirectorySeparatorChar + "IntegrationHost.Server" + Path.DirectorySeparatorChar + "ServerLogs.dat");
                if (File.Exists(filename))
                {
                    MessageLogger.Instance.Logs = (ConcurrentDictionary<Guid, ConcurrentDictionary<int, ILogItem>>)Helpers.Deserialize(filename);
                }
            }

        }

        /// <summary>
        /// Returns one page of log items for a workflow, plus a count, from the database when
        /// LogToDB is on and from memory otherwise. skip and take select the page. The date, status
        /// and search filters narrow the matches before paging in both paths.
        /// </summary>
        public LogResults GetLogs(Guid workflowId, int skip, int take, DateTime startDate, DateTime endDate, bool searchActivities, bool searchResponse, bool errorsOnly, bool nonErrorsOnly, bool descending, string searchText)
        {
            var log = MessageLogger.Instance.GetLog(workflowId);


            var returnVal = new LogResults();

            if (LogToDB)
            {
                // The database path calls LogItemGet and builds LogItem objects, with their
                // activities and variables, from its result sets.
                var conn = new SqlConnection(this.ConnectionString);
                var cmd = new SqlCommand();
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "LogItemGet";

                cmd.Parameters.Add("@PatternId", System.Data.SqlDbType.UniqueIdentifier);
                cmd.Parameters["@PatternId"].Value = workflowId;

                cmd.Parameters.Add("@Skip", System.Data.SqlDbType.Int);
                cmd.Parameters["@Skip"].Value = skip;

                cmd.Parameters.Add("@Take", System.Data.SqlDbType.Int);
                cmd.Parameters["@Take"].Value = take;

                cmd.Parameters.Add("@StartDate", System.Data.SqlDbType.DateTime);

                // A start date that is not after nodate goes as DBNull, and the procedure then
                // leaves out the start condition. The end date below is handled the same way.
                if (startDate > nodate)
                {
                    cmd.Parameters["@StartDate"].Value = startDate;
                }
                else
                {
                    cmd.Parameters["@StartDate"].Value = DBNull.Value;
                }

                cmd.Parameters.Add("@EndDate", System.Data.SqlDbType.DateTime);

                if (endDate > nodate)
                {
                    cmd.Parameters["@EndDate"].Value = endDate;
                }
                else
                {
                    cmd.Parameters["@EndDate"].Value = DBNull.Value;
                }

                cmd.Parameters.Add("@SearchActivities", System.Data.SqlDbType.Bit);
                cmd.Parameters["@SearchActivities"].Value = searchActivities;

                cmd.Parameters.Add("@SearchResponse", System.Data.SqlDbType.Bit);
                cmd.Parameters["@SearchResponse"].Value = searchResponse;

                cmd.Parameters.Add("@ErrorsOnly", System.Data.SqlDbType.Bit);
                cmd.Parameters["@ErrorsOnly"].Value = errorsOnly;

                cmd.Parameters.Add("@NonErrorsOnly", System.Data.SqlDbType.Bit);
                cmd.Parameters["@NonErrorsOnly"].Value = nonErrorsOnly;

                cmd.Parameters.Add("@descending", System.Data.SqlDbType.Bit);
                cmd.Parameters["@descending"].Value = descending;

                cmd.Parameters.Add("@SearchText", System.Data.SqlDbType.NVarChar);
                // A null searchText leaves Value null, which SqlClient sends as the parameter
                // default. LogItemGet declares @SearchText = null as that default.
                cmd.Parameters["@SearchText"].Value = searchText;

                cmd.Connection = conn;
                conn.Open();
                // The procedure returns four result sets in order: the count, the log items, their
                // activities and their variables. Each NextResult call below moves to the next
                // set.
                var result = cmd.ExecuteReader();

                var items = new Dictionary<int, LogItem>();

                if (result.Read())
                {
                    // The count comes from @ResultsMax in the procedure: at most 1000 matching
                    // rows after skipping @Skip, plus a direct match when the search text parses
                    // as an instance number. It therefore counts from the requested page onward,
                    // not across the whole log.
                    returnVal.ServerCount = result.GetInt32(0);
                }

                if (result.NextResult())
                {
                    if (result.HasRows)
                    {
                        // Columns are read by ordinal, in the order of the procedure's SELECT:
                        // instance, pattern id, status, started, completed, source, response and
                        // error. Completed and the three texts may be NULL.
                        while (result.Read())
                        {
                            var logItem = new LogItem();
                            logItem.Variables = new List<Variable>();
                            logItem.Instance = result.GetInt32(0);
                            logItem.Id = result.GetGuid(1);
                            logItem.Status = (LogItemStatus)result.GetInt32(2);
                            logItem.StartDate = result.GetDateTime(3);
                            if (!result.IsDBNull(4))
                            {
                                logItem.CompletedDate = result.GetDateTime(4);
                            }

                            if (!result.IsDBNull(5))
                            {
                                logItem.SourceMessage = result.GetString(5);
                            }
                            if (!result.IsDBNull(6))
                            {
                                logItem.ResponseMessage = result.GetString(6);
                            }
                            if (!result.IsDBNull(7))
                            {
                                logItem.ErrorMessage = result.GetString(7);
                            }
                            // Keyed by instance number. All rows belong to the requested workflow,
                            // so instance numbers are unique here.
                            items.Add(logItem.Instance, logItem);
                        }


                        if (result.NextResult())
                        {
                            // In this result set, ordinal 2 is the activity name, so status is
                            // read from ordinal 3 and the later columns are one position further
                            // on. Rows arrive ordered by their Index column.
                            while (result.Read())
                            {
                                var activity = new ActivityLogItem();
                                activity.Variables = new List<Variable>();
                                activity.Instance = result.GetInt32(0);
                                activity.Id = result.GetGuid(1);
                                activity.Status = (LogItemStatus)result.GetInt32(3);
                                activity.StartDate = result.GetDateTime(4);
                                if (!result.IsDBNull(5))
                                {
                                    activity.CompletedDate = result.GetDateTime(5);
                                }

                                if (!result.IsDBNull(6))
                                {
                                    activity.SourceMessage = result.GetString(6);
                                }
                                if (!result.IsDBNull(7))
                                {
                                    activity.ResponseMessage = result.GetString(7);
                                }
                                if (!result.IsDBNull(8))
                                {
                                    activity.ErrorMessage = result.GetString(8);
                                }

                                // An activity whose instance is not among the returned log items
                                // is dropped.
                                if (items.ContainsKey(activity.Instance))
                                {
                                    items[activity.Instance].Activities.Add(activity.Id, activity);
                                }

                            }

                            if (result.NextResult())
                            {
                                while (result.Read())
                                {

                                    // ActivityId here is the source id chosen at staging: the
                                    // activity's own id when RecordVariablesPerActivity was on,
                                    // otherwise the log item's id.
                                    var variable = new Variable();
                                    var instance = result.GetInt32(0);
                                    var id = result.GetGuid(1);

                                    variable.Name = result.GetString(2);
                                    if (!result.IsDBNull(3))
                                    {
                                        variable.Value = result.GetString(3);
                                    }


                                    // A variable is kept only when its instance and source id were
                                    // both loaded. A variable stored under the log item's id needs
                                    // the root function's own activity among the item's
                                    // activities.
                                    if (items.ContainsKey(instance) && items[instance].Activities.ContainsKey(id))
                                    {
                                        items[instance].Activities[id].Variables.Add(variable);
                                        // Variables stored under the log item's own id also go
                                        // into the item's Variables. That is where all variables
                                        // land when RecordVariablesPerActivity is off.
                                        if (items[instance].Id == id)
                                        {
                                            items[instance].Variables.Add(variable);
                                        }

                                    }

                                }
                            }



                        }
                    }
                }

                returnVal.LogItems = items.Values;
                // Tells the caller whether variables were stored per activity or only against the
                // log item.
                returnVal.RecordVariablesPerActivity = RecordVariablesPerActivity;

                conn.Close();

            }
            else
            {
                // In memory, every activity keeps the variables of its own events, so results
                // always report per-activity variables.
                returnVal.RecordVariablesPerActivity = true;
                // This count of the whole log is overwritten in every filtered branch below with
                // the filtered count.
                returnVal.ServerCount = log.Values.Count();
                // Four branches, one for each combination of date bounds present. All of them use
                // strict comparisons, so an item starting exactly on a bound is excluded, the same
                // as the procedure's > and <.
                if (startDate > nodate)
                {
                    if (endDate > nodate)
                    {
                        // Where builds a deferred query. Count() runs the filters once, and they
                        // run again when the caller enumerates LogItems. Pages here are ordered by
                        // instance number, while the database path orders by start time.
                        var items = log.Values.Where(p => p.StartDate > startDate && p.StartDate < endDate && this.ErrorsOnly(errorsOnly, p) && this.NonErrorsOnly(nonErrorsOnly, p) && this.ContainsSearchText(searchActivities, searchResponse, searchText, p.Activities.Values));

                        returnVal.ServerCount = items.Count();

                        if (descending)
                        {
                            // Cast<LogItem> needs every stored value to be a LogItem, which is the
                            // type AddMessage stores.
                            returnVal.LogItems = items.OrderByDescending(p => p.Instance).Skip(skip).Take(take).Cast<LogItem>();
                        }
                        else
                        {
                            returnVal.LogItems = items.OrderBy(p => p.Instance).Skip(skip).Take(take).Cast<LogItem>();
                        }
                    }
                    else
                    {
                        var items = log.Values.Where(p => p.StartDate > startDate && this.ErrorsOnly(errorsOnly, p) && this.NonErrorsOnly(nonErrorsOnly, p) && this.ContainsSearchText(searchActivities, searchResponse, searchText, p.Activities.Values));

                        returnVal.ServerCount = items.Count();

                        if (descending)
                        {
                            returnVal.LogItems = items.OrderByDescending(p => p.Instance).Skip(skip).Take(take).Cast<LogItem>();
                        }
                        else
                        {
                            returnVal.LogItems = items.OrderBy(p => p.Instance).Skip(skip).Take(take).Cast<LogItem>();
                        }
                    }

                }
                else
                {
                    if (endDate > nodate)
                    {
                        var items = log.Values.Where(p => p.StartDate < endDate && this.ErrorsOnly(errorsOnly, p) && this.NonErrorsOnly(nonErrorsOnly, p) && this.ContainsSearchText(searchActivities, searchResponse, searchText, p.Activities.Values));

                        returnVal.ServerCount = items.Count();

                        if (descending)
                        {
                            returnVal.LogItems = items.OrderByDescending(p => p.Instance).Skip(skip).Take(take).Cast<LogItem>();
                        }
                        else
                        {
                            returnVal.LogItems = items.OrderBy(p => p.Instance).Skip(skip).Take(take).Cast<LogItem>();
                        }
                    }
                    else
                    {
                        // With no dates and no other filter set, the whole log is paged directly
                        // without evaluating any predicate.
                        if (!string.IsNullOrEmpty(searchText) || errorsOnly || nonErrorsOnly)
                        {
                            var items = log.Values.Where(p => this.ErrorsOnly(errorsOnly, p) && this.NonErrorsOnly(nonErrorsOnly, p) && this.ContainsSearchText(searchActivities, searchResponse, searchText, p.Activities.Values));

                            returnVal.ServerCount = items.Count();

                            if (descending)
                            {
                                returnVal.LogItems = items.OrderByDescending(p => p.Instance).Skip(skip).Take(take).Cast<LogItem>();
                            }
                            else
                            {
                                returnVal.LogItems = items.OrderBy(p => p.Instance).Skip(skip).Take(take).Cast<LogItem>();
                            }

                        }
                        else
                        {
                            if (descending)
                            {
                                returnVal.LogItems = log.Values.OrderByDescending(p => p.Instance).Skip(skip).Take(take).Cast<LogItem>();
                            }
                            else
                            {
                                returnVal.LogItems = log.Values.OrderBy(p => p.Instance).Skip(skip).Take(take).Cast<LogItem>();
                            }


                            returnVal.ServerCount = log.Values.Count();
                        }

                    }

                }
            }
            return returnVal;
        }

        /// <summary>
        /// Passes every item when the flag is off, otherwise only items whose status is Errored.
        /// </summary>
        private bool ErrorsOnly(bool errorsOnly, ILogItem logItem)
        {
            return !errorsOnly || logItem.Status == LogItemStatus.Errored;
        }
        /// <summary>
        /// Passes every item when the flag is off, otherwise only Completed items. With both flags
        /// on, an item would have to be Errored and Completed at once, so nothing matches in
        /// memory.
        /// </summary>
        private bool NonErrorsOnly(bool nonErrorsOnly, ILogItem logItem)
        {
            return !nonErrorsOnly || logItem.Status == LogItemStatus.Completed;
        }

        /// <summary>
        /// Case-insensitive substring search over the messages of an item's activities. An empty
        /// search text matches every item, and an item with no activities matches none. The first
        /// activity in the collection's enumeration order is always searched; the rest only when
        /// searchActivities is true. Response texts are searched only when searchResponse is true.
        /// </summary>
        private bool ContainsSearchText(bool searchActivities, bool searchResponse, string searchText, Dictionary<Guid, ActivityLogItem>.ValueCollection values)
        {
            if (string.IsNullOrEmpty(searchText))
            {
                return true;
            }

            if (values == null || values.Count == 0)
            {
                return false;
            }

            var firstActivity = values.ElementAt(0) as ActivityLogItem;
            if (firstActivity != null)
            {
                if (firstActivity.SourceMessage != null && firstActivity.SourceMessage.IndexOf(searchText, StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    return true;
                }
                if (searchResponse)
                {
                    if (firstActivity.ResponseMessage != null && firstActivity.ResponseMessage.IndexOf(searchText, StringComparison.InvariantCultureIgnoreCase) > -1)
                    {
                        return true;
                    }
                }
            }


            // With activity search off, or only one activity, nothing else remains to check.
            if (!searchActivities || values.Count == 1)
            {
                return false;
            }

            // Starts at 1 because the first activity was already checked above.
            for (int i = 1; i < values.Count; i++)
            {
                var activity = values.ElementAt(i) as ActivityLogItem;

                if (activity != null)
                {
                    if (activity.SourceMessage != null && activity.SourceMessage.IndexOf(searchText, StringComparison.InvariantCultureIgnoreCase) > -1)
                    {
                        return true;
                    }

                    if (searchResponse)
                    {
                        if (activity.ResponseMessage != null && activity.ResponseMessage.IndexOf(searchText, StringComparison.InvariantCultureIgnoreCase) > -1)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the live inner dictionary when the workflow has a log. Otherwise it returns a
        /// new empty dictionary that is not stored in Logs, so adding to it creates no log. Callers
        /// such as ClearWorkflowLog can still use the result without a null check.
        /// </summary>
        public ConcurrentDictionary<int, ILogItem> GetLog(Guid id)
        {
            if (this.Logs.ContainsKey(id))
            {
                return this.Logs[id];
            }
            else
            {
                return new ConcurrentDictionary<int, ILogItem>();
            }
        }

        /// <summary>
        /// Drops the whole in-memory map for one workflow. Rows already staged or written to the
        /// database are not touched.
        /// </summary>
        public void RemoveWorkflowLog(Guid id)
        {
            if (this.Logs.ContainsKey(id))
            {
                ConcurrentDictionary<int, ILogItem> removedLog = null;
                this.Logs.TryRemove(id, out removedLog);
            }
        }

        /// <summary>
        /// In the database, LogItemClearWorkflow moves the workflow's rows to a new random pattern
        /// id instead of deleting them. They then no longer match LogItemGet, and LogItemPurge
        /// deletes them later by age. A database failure is only logged, and the in-memory log is
        /// cleared either way.
        /// </summary>
        public void ClearWorkflowLog(Guid workflowId)
        {
            if (LogToDB)
            {

                try
                {
                    var conn = new SqlConnection(this.ConnectionString);
                    var cmd = new SqlCommand()
                    {
                        CommandType = CommandType.StoredProcedure,
                        CommandText = "LogItemClearWorkflow",
                        CommandTimeout = 600  //Overall bulk purge is used for the monitor page. Timeout is 10 minutes which can be a factor of hours of processing. 
                    };
                    cmd.Parameters.Add(new SqlParameter() { ParameterName = "@workflowId", SqlDbType = SqlDbType.UniqueIdentifier, Value = workflowId });
                    cmd.Connection = conn;
                    conn.Open();
                    cmd.ExecuteNonQuery();
                    conn.Close();
                }
                catch (Exception ex)
                {
                    Log.Instance.Warn(ex, "Failed to Purge the database logs");
                }
            }

            Instance.GetLog(workflowId).Clear();
        }

        /// <summary>
        /// Merges one event into the in-memory log for its root function and instance, then stages
        /// the merged item for the database when LogToDB is on. The first event for an instance
        /// creates a LogItem holding one activity. Later events update the item and either update
        /// their activity or add it.
        /// </summary>
        public void AddMessage(MessageEvent messageEvent)
        {
            if (IsEnabled)
            {
                // The first event of a workflow creates its inner dictionary. The new dictionary
                // passed here is built on every call, even when it is not needed.
                var functionLog = Logs.GetOrAdd(messageEvent.RootFunctionId, new ConcurrentDictionary<int, ILogItem>());

                // Trimming runs before the new item is added, so the count can sit just above the
                // trim threshold until the next event.
                TruncateMessageLog(functionLog, this.MaxRecords);
                var item = new LogItem();
                var activity = new ActivityLogItem();

                // CreateNewInstanceValues sets Id to the function id. That is right for the
                // activity, but the log item's Id is reset below to the root function id.
                CreateNewInstanceValues(messageEvent, activity, this.MaxMessageSize);
                activity.Id = messageEvent.FunctionId;
                // The new item starts with this event's activity. It is used only when the
                // instance is not logged yet.
                item.Activities[messageEvent.FunctionId] = activity;
                CreateNewInstanceValues(messageEvent, item, this.MaxMessageSize);
                item.Id = messageEvent.RootFunctionId;
                item.Instance = messageEvent.Instance;

                // AddOrUpdate adds item for a new instance; otherwise the delegate merges the
                // event into the stored item. ConcurrentDictionary may run the delegate more than
                // once when threads race, and repeating it sets the same values.
                var existingItem = functionLog.AddOrUpdate(messageEvent.Instance,
                        item, (key, existingVal) =>
                        {
                            // Error text and variables come from any event. Status, dates and
                            // messages change only when the event comes from the root function,
                            // whose id matches the item's Id.
                            UpdateInstanceValues(messageEvent, existingVal, item, this.MaxMessageSize);

                            // The activities are copied into a new dictionary that replaces the
                            // old one, so code still enumerating the previous dictionary never
                            // sees it change.
                            var activities = new Dictionary<Guid, ActivityLogItem>();
                            foreach (var kv in existingVal.Activities)
                            {
                                activities.Add(kv.Key, kv.Value);
                            }

                            // An activity already logged is updated from this event. Otherwise the
                            // activity built above is added.
                            if (activities.ContainsKey(messageEvent.FunctionId))
                            {
                                activity = activities[messageEvent.FunctionId];
                                UpdateInstanceValues(messageEvent, activity, item, this.MaxMessageSize);
                            }

                            activities[messageEvent.FunctionId] = activity;
                            existingVal.Activities = activities;


                            return existingVal;
                        }
                    );

                // The merged item returned by AddOrUpdate is staged, so the rows carry the item's
                // full current state.
                if (LogToDB)
                {
                    AddLogItemToDB(messageEvent.RootFunctionId, messageEvent.Instance, existingItem);
                }
            }
        }

        /// <summary>
        /// Stages the item's rows, then writes them at once unless batching leaves the write to the
        /// timer.
        /// </summary>
        private void AddLogItemToDB(Guid workflowPatternId, int workflowInstanceId, ILogItem logItem)
        {
            AddLogItemRecordForBulkUpdate(workflowPatternId, workflowInstanceId, logItem);

            if (!WriteBatched)
            {
                WriteLogToDB();
            }
        }

        /// <summary>
        /// Column order must match the LogItemTable type, because the table-valued parameter maps
        /// by position. AddLogItemRecordForBulkUpdate also writes by index: 2 status, 4 completed,
        /// 5 to 7 the texts.
        /// </summary>
        private static DataTable LogTableGetDefinition()
        {
            return new DataTable
            {
                Columns = {
                    { "InstanceId", typeof( int) },
                    { "PatternId", typeof( Guid) },
                    { "Status", typeof( Int32) },
                    { "Started", typeof( DateTime) },
                    { "Completed", typeof( SqlDateTime) },
                    { "Source", typeof( string) },
                    { "Response", typeof( string)},
                    { "Error", typeof( string)  },
                }
            };
        }

        /// <summary>
        /// Column order must match LogActivityItemTable. The indexes used in staging are 4 status,
        /// 6 completed, 7 to 9 the texts and 10 the ordering index. Name must be non-null and fit
        /// nvarchar(250).
        /// </summary>
        private static DataTable LogActivitiesTableGetDefinition()
        {
            return new DataTable
            {
                Columns = {
                    { "InstanceId", typeof( int) },
                    { "PatternId", typeof( Guid) },
                    { "ActivityId", typeof( Guid) },
                    { "Name", typeof( string) },
                    { "Status", typeof( Int32) },
                    { "Started", typeof( DateTime) },
                    { "Completed", typeof( SqlDateTime) },
                    { "Source", typeof( string) },
                    { "Response", typeof( string)},
                    { "Error", typeof( string)  },
                    { "Index", typeof( int)  },
                }
            };
        }

        /// <summary>
        /// Column order must match LogVariableItemTable. Value is column 4 and is cut to 250
        /// characters to fit nvarchar(250).
        /// </summary>
        private static DataTable LogVariablesTableGetDefinition()
        {
            return new DataTable
            {
                Columns = {
                    { "InstanceId", typeof( int) },
                    { "PatternId", typeof( Guid) },
                    { "ActivityId", typeof( Guid) },
                    { "Name", typeof( string) },
                    { "Value", typeof( string)},
                }
            };
        }

        /// <summary>
        /// Stages one log item, its activities and their variables into the batch tables. A row
        /// whose key is already staged in this batch is updated in place through the row-index
        /// dictionaries. This matters because LogItemInsertRows inserts every table row whose key
        /// is not yet in the target table, so two rows with the same key in one batch would both be
        /// inserted and break the primary key.
        /// </summary>
        void AddLogItemRecordForBulkUpdate(Guid workflowPatternId, int workflowInstanceId, ILogItem logItem)
        {
            try

            {
                // Every call counts. While throttling is on, every eleventh call sleeps
                // throttlingLevel ms, and it does so before taking the lock, so a sleeping thread
                // does not hold up other staging.
                throttlingCounter++;
                if (this.throttlingLevel > 0 && throttlingCounter > 10)
                {
                    System.Threading.Thread.Sleep(this.throttlingLevel);
                    throttlingCounter = 0;
                }

                lock (logTableLock)
                {
                    // The key is the instance number followed by the workflow id as text, for
                    // example "42" then the 36-character Guid.
                    var logItemIndex = workflowInstanceId.ToString() + workflowPatternId.ToString();
                    if (LogItemDataRowIndex.ContainsKey(logItemIndex))
                    {
                        var index = LogItemDataRowIndex[logItemIndex];

                        logTable.Rows[index].BeginEdit();

                        // Only status, completed date and texts change. The start date and key
                        // columns keep the values from the first staging.
                        logTable.Rows[index][2] = (int)logItem.Status;
                        // CompletedDate of DateTime.MinValue means not finished and is staged as
                        // NULL.
                        logTable.Rows[index][4] = logItem.CompletedDate == DateTime.MinValue ? DBNull.Value : (object)logItem.CompletedDate;
                        logTable.Rows[index][5] = logItem.SourceMessage == null ? "" : logItem.SourceMessage;
                        logTable.Rows[index][6] = logItem.ResponseMessage == null ? "" : logItem.ResponseMessage;
                        logTable.Rows[index][7] = logItem.ErrorMessage == null ? "" : logItem.ErrorMessage;

                        logTable.Rows[index].EndEdit();
                    }
                    else
                    {
                        // Rows.Count, read before the Add, is the position the new row takes.
                        LogItemDataRowIndex.Add(logItemIndex, logTable.Rows.Count);

                        logTable.Rows.Add(new object[]
                                {
                                    workflowInstanceId,
                                    workflowPatternId,
                                    (int)logItem.Status,
                                    logItem.StartDate,
                                    logItem.CompletedDate == DateTime.MinValue ? DBNull.Value : (object)logItem.CompletedDate,
                                    logItem.SourceMessage == null ? "" : logItem.SourceMessage,
                                    logItem.ResponseMessage == null ? "" : logItem.ResponseMessage,
                                    logItem.ErrorMessage == null ? "" : logItem.ErrorMessage
                                });
                    }

                    if (RecordActivities)
                    {
                        // Variables are keyed under the log item's id unless per-activity
                        // recording switches the key to each activity's id below.
                        var variableSourceId = logItem.Id;

                        var activityCount = 0;
                        foreach (var activity in logItem.Activities.Values)
                        {
                            // An activity must pass the process list when that filter is on, and
                            // must not be in the exclude list when that filter is on.
                            if (!OnlyProcessNamedActivities || ActivitiesToProcess.Contains(activity.Id))
                            {
                                if (!ExcludeNamedActivities || !ActivitiesToExclude.Contains(activity.Id))
                                {
                                    var activityIndex = workflowInstanceId.ToString() + workflowPatternId.ToString() + activity.Id.ToString();
                                    if (ActivityDataRowIndex.ContainsKey(activityIndex))
                                    {
                                        var index = ActivityDataRowIndex[activityIndex];

                                        logActivitiesTable.Rows[index].BeginEdit();

                                        logActivitiesTable.Rows[index][4] = (int)activity.Status;
                                        // An unfinished activity is staged with
                                        // SqlDateTime.MinValue instead of NULL.
                                        logActivitiesTable.Rows[index][6] = activity.CompletedDate == DateTime.MinValue ? SqlDateTime.MinValue : (SqlDateTime)activity.CompletedDate;
                                        logActivitiesTable.Rows[index][7] = activity.SourceMessage == null ? "" : activity.SourceMessage;
                                        logActivitiesTable.Rows[index][8] = activity.ResponseMessage == null ? "" : activity.ResponseMessage;
                                        logActivitiesTable.Rows[index][9] = activity.ErrorMessage == null ? "" : activity.ErrorMessage;

                                        logActivitiesTable.Rows[index].EndEdit();
                                    }
                                    else
                                    {
                                        // As with log items, the row position is recorded before
                                        // the row is added.
                                        ActivityDataRowIndex.Add(activityIndex, logActivitiesTable.Rows.Count);

                                        logActivitiesTable.Rows.Add(new object[]
                                        {
                                            workflowInstanceId,
                                            workflowPatternId,
                                            activity.Id,
                                            activity.Name,
                                            (int)activity.Status,
                                            activity.StartDate,
                                            activity.CompletedDate == DateTime.MinValue ? SqlDateTime.MinValue : (SqlDateTime)activity.CompletedDate,
                                            activity.SourceMessage == null ? "" : activity.SourceMessage,
                                            activity.ResponseMessage == null ? "" : activity.ResponseMessage,
                                            activity.ErrorMessage == null ? "" : activity.ErrorMessage,
                                            activityCount
                                        });
                                    }

                                    // Only activities that pass the filters are counted. The count
                                    // gives the Index column that LogItemGet sorts activities by,
                                    // and an update never rewrites Index.
                                    activityCount++;
                                    if (RecordVariables)
                                    {
                                        // With per-activity recording off, all variables share the
                                        // log item's id, so a name used by several activities
                                        // collapses to one row and the last activity's value wins.
                                        if (RecordVariablesPerActivity)
                                        {
                                            variableSourceId = activity.Id;
                                        }
                                        var variableCount = 0;
                                        foreach (var variable in activity.Variables)
                                        {
                                            if (!OnlyProcessNamedVariables || VariablesToProcess.Contains(variable.Name))
                                            {
                                                if (!ExcludeNamedVariables || !VariablesToExclude.Contains(variable.Name))
                                                {
                                                    // The name is appended as it stands. Names that
                                                    // differ only in surrounding spaces therefore get
                                                    // different keys here.
                                                    var variableIndex = workflowInstanceId.ToString() + workflowPatternId.ToString() + variableSourceId.ToString() + variable.Name;

                                                    if (VariableDataRowIndex.ContainsKey(variableIndex))
                                                    {
                                                        var index = VariableDataRowIndex[variableIndex];

                                                        logVariableTable.Rows[index].BeginEdit();
                                                        if (variable.Value != null)
                                                        {
                                                            // Values longer than 250 characters keep their first
                                                            // 250, so a 300-character value loses its last 50. A
                                                            // null value is staged as an empty string.
                                                            if (variable.Value.Length > 250)
                                                            {
                                                                logVariableTable.Rows[index][4] = variable.Value.Substring(0, 250);
                                                            }
                                                            else
                                                            {
                                                                logVariableTable.Rows[index][4] = variable.Value;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            logVariableTable.Rows[index][4] = "";
                                                        }

                                                        logVariableTable.Rows[index].EndEdit();
                                                    }
                                                    else
                                                    {
                                                        VariableDataRowIndex.Add(variableIndex, logVariableTable.Rows.Count);

                                                        if (variable.Value != null)
                                                        {
                                                            if (variable.Value.Length > 250)
                                                            {
                                                                logVariableTable.Rows.Add(new object[]
                                                                    {
                                                                        workflowInstanceId,
                                                                        workflowPatternId,
                                                                        variableSourceId,
                                                                        variable.Name,
                                                                        variable.Value.Substring(0,250)
                                                                    }
                                                                );
                                                            }
                                                            else
                                                            {
                                                                logVariableTable.Rows.Add(new object[]
                                                              {
                                                                        workflowInstanceId,
                                                                        workflowPatternId,
                                                                        variableSourceId,
                                                                        variable.Name,
                                                                        variable.Value
                                                              }
                                                                );
                                                            }
                                                        }
                                                        else
                                                        {
                                                            logVariableTable.Rows.Add(new object[]
                                                              {
                                                                        workflowInstanceId,
                                                                        workflowPatternId,
                                                                        variableSourceId,
                                                                        variable.Name,
                                                                        ""
                                                              }
                                                                );
                                                        }
                                                        variableCount++;
                                                    }
                                                }
                                            }
                                        }

                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Writes a single log item row through LogItemAdd on its own connection, without
        /// activities or variables. A CompletedDate of DateTime.MinValue is sent as NULL, and
        /// exceptions propagate to the caller.
        /// </summary>
        void AddLogItemRecordToDB(Guid workflowPatternId, int workflowInstanceId, ILogItem logItem)
        {
            var conn = new SqlConnection(this.ConnectionString);

            var cmd = new SqlCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "LogItemAdd";

            cmd.Parameters.Add("@InstanceId", System.Data.SqlDbType.Int);
            cmd.Parameters["@InstanceId"].Value = workflowInstanceId;

            cmd.Parameters.Add("@PatternId", System.Data.SqlDbType.UniqueIdentifier);
            cmd.Parameters["@PatternId"].Value = workflowPatternId;

            cmd.Parameters.Add("@Status", System.Data.SqlDbType.Int);
            cmd.Parameters["@Status"].Value = (int)logItem.Status;

            cmd.Parameters.Add("@Started", System.Data.SqlDbType.DateTime);
            cmd.Parameters["@Started"].Value = logItem.StartDate;

            cmd.Parameters.Add("@Completed", System.Data.SqlDbType.DateTime);
            if (logItem.CompletedDate > DateTime.MinValue)
            {
                cmd.Parameters["@Completed"].Value = logItem.CompletedDate;
            }
            else
            {
                cmd.Parameters["@Completed"].Value = DBNull.Value;
            }

            cmd.Parameters.Add("@Source", System.Data.SqlDbType.NVarChar);
            cmd.Parameters["@Source"].Value = logItem.SourceMessage == null ? "" : logItem.SourceMessage;

            cmd.Parameters.Add("@Response", System.Data.SqlDbType.NVarChar);
            cmd.Parameters["@Response"].Value = logItem.ResponseMessage == null ? "" : logItem.ResponseMessage;

            cmd.Parameters.Add("@Error", System.Data.SqlDbType.NVarChar);
            cmd.Parameters["@Error"].Value = logItem.ErrorMessage == null ? "" : logItem.ErrorMessage;

            cmd.Connection = conn;
            conn.Open();
            cmd.ExecuteNonQuery();
            conn.Close();
        }

        /// <summary>
        /// With maxRecords 20, nothing happens until there are more than 120 entries. At 121
        /// entries, the lowest instance numbers are removed in ascending order until 20 remain. The
        /// outer while repeats if other threads added entries meanwhile.
        /// </summary>
        private static void TruncateMessageLog(ConcurrentDictionary<int, ILogItem> FunctionLog, int maxRecords)
        {
            while (FunctionLog.Count > maxRecords + 100) //Don't full up the dictionary until there is 100 records more than the max.  This avoids the cost of sorting the dictionary too often.
            {
                foreach (var message in FunctionLog.Values.OrderBy(p => p.Instance))
                {
                    ILogItem data = null;
                    FunctionLog.TryRemove(message.Instance, out data);
                    if (FunctionLog.Count <= maxRecords)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Merges a later event into an existing log item or activity. Error text and variables are
        /// taken from every event. Status, completed date, source and response change only when the
        /// event's FunctionId equals the target's Id, which for a log item means the root function.
        /// Empty messages never overwrite earlier text, and the status comes from logItem, which
        /// was built from the same event.
        /// </summary>
        private static void UpdateInstanceValues(MessageEvent messageEvent, ILogItem existingVal, LogItem logItem, int maxMessageSize)
        {
            if (messageEvent.DataType == LogItemDataType.Error && !string.IsNullOrEmpty(messageEvent.Message))
            {
                existingVal.ErrorMessage = messageEvent.Message;
            }

            existingVal.Variables = messageEvent.Variables;

            if (messageEvent.FunctionId == existingVal.Id)
            {
                existingVal.Status = logItem.Status;

                if (messageEvent.Status == LogItemStatus.Completed)
                {
                    existingVal.CompletedDate = messageEvent.Date;
                }

                if (messageEvent.DataType == LogItemDataType.None ||
                   messageEvent.DataType == LogItemDataType.Received || messageEvent.DataType == LogItemDataType.Sent)
                {
                    if (!string.IsNullOrEmpty(messageEvent.Message))
                    {
                        // Only messages shorter than maxMessageSize are stored as they are. A
                        // message of exactly that length keeps all its characters but still gets
                        // the truncation note appended.
                        if (messageEvent.Message == null || maxMessageSize > messageEvent.Message.Length)
                        {
                            existingVal.SourceMessage = messageEvent.Message;
                        }
                        else
                        {
                            existingVal.SourceMessage = string.Format("{0}[This log message was truncated to {1} bytes by the Max Message Size log setting]", messageEvent.Message.Substring(0, maxMessageSize), maxMessageSize);
                        }
                    }
                }

                // Response-type events fill ResponseMessage under the same length rule.
                if (messageEvent.DataType == LogItemDataType.Response)
                {
                    if (!string.IsNullOrEmpty(messageEvent.Message))
                    {
                        if (messageEvent.Message == null || maxMessageSize > messageEvent.Message.Length)
                        {
                            existingVal.ResponseMessage = messageEvent.Message;
                        }
                        else
                        {
                            existingVal.ResponseMessage = string.Format("{0}[This log message was truncated to {1} bytes by the Max Message Size log setting]", messageEvent.Message.Substring(0, maxMessageSize), maxMessageSize);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills a new item or activity from its first event. Only source-type events (None,
        /// Received, Sent) set a text here, and a null message stays null. Response and error texts
        /// are filled only by later events through UpdateInstanceValues.
        /// </summary>
        private static void CreateNewInstanceValues(MessageEvent messageEvent, LogItem logItem, int maxMessageSize)
        {
            logItem.Id = messageEvent.FunctionId;
            logItem.Status = messageEvent.Status;
            logItem.StartDate = messageEvent.Date;
            logItem.Variables = messageEvent.Variables;

            if (messageEvent.DataType == LogItemDataType.None || messageEvent.DataType == LogItemDataType.Received || messageEvent.DataType == LogItemDataType.Sent)
            {
                if (messageEvent.Message == null || maxMessageSize > messageEvent.Message.Length)
                {
                    logItem.SourceMessage = messageEvent.Message;
                }
                else
                {
                    logItem.SourceMessage = string.Format("{0}[This log message was truncated to {1} bytes by the Max Message Size log setting]", messageEvent.Message.Substring(0, maxMessageSize), maxMessageSize);
                }
            }
        }

        /// <summary>
        /// Keeps only the logs whose workflow id appears in knownWorkflows, so an empty list
        /// removes every log. Ids are collected first and removed after the scan.
        /// </summary>
        public void RemoveLogsForMissingWorkflows(List<Guid> knownWorkflows)
        {
            var orphanedMonitors = new List<Guid>();
            foreach (var kv in this.Logs)
            {
                var id = kv.Key;

                bool found = false;

                foreach (var workflowId in knownWorkflows)
                {
                    if (workflowId == id)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    orphanedMonitors.Add(id);
                }
            }

            foreach (var id in orphanedMonitors)
            {
                RemoveWorkflowLog(id);
            }
        }

        #region "Global Variables"

        /// <summary>
        /// Reads one value from the GlobalVariable table through the procedure, using the
        /// connection string from SetLogSettings. ExecuteScalar returns null when no row has the
        /// name, and that null is returned.
        /// </summary>
        public string GlobalVariableGet(string name)
        {

            var conn = new SqlConnection(this.ConnectionString);
            var cmd = new SqlCommand()
            {
                CommandType = CommandType.StoredProcedure,
                CommandText = "GlobalVariableGet",
                Parameters = { { "@name", SqlDbType.NVarChar } }
            };
            cmd.Parameters["@name"].Value = name;
            cmd.Connection = conn;
            conn.Open();

            string value = (string)cmd.ExecuteScalar();
            conn.Close();

            return value;
        }


        /// <summary>
        /// The procedure inserts the name when it is absent and otherwise updates its value.
        /// </summary>
        public void GlobalVariableSet(string name, string value)
        {
            var conn = new SqlConnection(this.ConnectionString);
            var cmd = new SqlCommand()
            {
                CommandType = CommandType.StoredProcedure,
                CommandText = "GlobalVariableSet",
                Parameters = { { "@name", SqlDbType.NVarChar } }
            };
            cmd.Parameters["@name"].Value = name;
            cmd.Parameters.Add("@value", SqlDbType.NVarChar);
            cmd.Parameters["@value"].Value = value;
            cmd.Connection = conn;
            conn.Open();
            cmd.ExecuteNonQuery();
            conn.Close();

        }

        #endregion

        #region "CreateDatabase"

        /// <summary>
        /// Checks the database named by the given connection string, not the stored one. Returns
        /// "Ready" only when the stored version equals CurrentDBVersion; otherwise it returns a
        /// status message or the exception text. It never throws.
        /// </summary>
        public string TestLogDatabaseState(string connectionString)
        {
            try
            {
                connectionString = DravaZo.GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVariableValues(connectionString);

                using (var conn = new SqlConnection(connectionString))
                {


                    var cmd = new SqlCommand();
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "DataBaseVersionGet";
                    cmd.Connection = conn;
                    conn.Open();
                    // An empty DatabaseVersion table makes ExecuteScalar return null. The int cast
                    // then throws, and the general catch returns the exception text.
                    var readVersion = (int)cmd.ExecuteScalar();
                    if (readVersion > MessageLogger.CurrentDBVersion)
                    {
                        return "Database is newer than this version of Integration Host. Consider upgrading before use.";
                    }
                    else
                            if (readVersion < CurrentDBVersion)
                    {
                        return "Database out of date.";
                    }
                }
            }
            catch (SqlException ex)
            {
                // An error naming the version procedure means the procedure does not exist, which
                // is reported as not installed.
                if (ex.Message.Contains("DataBaseVersionGet"))
                {
                    return "Database not installed.";
                }
                return ex.ToString();

            }

            catch (System.Exception ex)
            {
                return ex.ToString();
            }

            return "Ready";
        }



        /// <summary>
        /// Installs the table types, tables, procedures, indexes and GlobalVariable table, then
        /// records the schema version. The batches run one by one with no transaction around them.
        /// Against a database that already has these objects, a CREATE fails and the exception
        /// propagates, leaving the earlier batches applied.
        /// </summary>
        public void CreateDatabase(string connectionString)
        {

            connectionString = DravaZo.GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVariableValues(connectionString);

            using (var conn = new SqlConnection(connectionString))
            {
                var cmd = new SqlCommand();
                cmd.CommandType = CommandType.Text;
                var command = @"
/****** Object:  UserDefinedTableType [dbo].[LogActivityItemTable]    Script Date: 3/03/2021 11:04:17 am ******/
CREATE TYPE [dbo].[LogActivityItemTable] AS TABLE(
	[InstanceId] [int] NOT NULL,
	[PatternId] [uniqueidentifier] NOT NULL,
	[ActivityId] [uniqueidentifier] NOT NULL,
	[Name] [nvarchar](250) NOT NULL,
	[Status] [int] NOT NULL,
	[Started] [datetime] NOT NULL,
	[Completed] [datetime] NULL,
	[Source] [nvarchar](max) NULL,
	[Response] [nvarchar](max) NULL,
	[Error] [nvarchar](max) NULL,
	[Index] [int] NOT NULL
)
GO
/****** Object:  UserDefinedTableType [dbo].[LogItemTable]    Script Date: 3/03/2021 11:04:17 am ******/
CREATE TYPE [dbo].[LogItemTable] AS TABLE(
	[InstanceId] [int] NOT NULL,
	[PatternId] [uniqueidentifier] NOT NULL,
	[Status] [int] NOT NULL,
	[Started] [datetime] NOT NULL,
	[Completed] [datetime] NULL,
	[Source] [nvarchar](max) NULL,
	[Response] [nvarchar](max) NULL,
	[Error] [nvarchar](max) NULL
)
GO
/****** Object:  UserDefinedTableType [dbo].[LogVariableItemTable]    Script Date: 3/03/2021 11:04:17 am ******/
CREATE TYPE [dbo].[LogVariableItemTable] AS TABLE(
	[InstanceId] [int] NOT NULL,
	[PatternId] [uniqueidentifier] NOT NULL,
	[ActivityId] [uniqueidentifier] NOT NULL,
	[Name] [nvarchar](250) NOT NULL,
	[Value] [nvarchar](250) NULL
)
GO
/****** Object:  Table [dbo].[DatabaseVersion]    Script Date: 3/03/2021 11:04:17 am ******/
SET ANSI_NULLS ON
GO
SET QUOTED_IDENTIFIER ON
GO
CREATE TABLE [dbo].[DatabaseVersion](
	[DatabaseVersion] [int] NOT NULL
) ON [PRIMARY]
GO
/****** Object:  Table [dbo].[LogActivityItem]    Script Date: 3/03/2021 11:04:18 am ******/
SET ANSI_NULLS ON
GO
SET QUOTED_IDENTIFIER ON
GO
CREATE TABLE [dbo].[LogActivityItem](
	[InstanceId] [int] NOT NULL,
	[PatternId] [uniqueidentifier] NOT NULL,
	[ActivityId] [uniqueidentifier] NOT NULL,
	[Name] [nvarchar](250) NOT NULL,
	[Status] [int] NOT NULL,
	[Started] [datetime] NOT NULL,
	[Completed] [datetime] NULL,
	[Source] [nvarchar](max) NULL,
	[Response] [nvarchar](max) NULL,
	[Error] [nvarchar](max) NULL,
	[Index] [int] NOT NULL,
 CONSTRAINT [PK_LogActivityItem] PRIMARY KEY CLUSTERED 
(
	[InstanceId] ASC,
	[PatternId] ASC,
	[ActivityId] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY]
GO
/****** Object:  Table [dbo].[LogItem]    Script Date: 3/03/2021 11:04:18 am ******/
SET ANSI_NULLS ON
GO
SET QUOTED_IDENTIFIER ON
GO
CREATE TABLE [dbo].[LogItem](
	[InstanceId] [int] NOT NULL,
	[PatternId] [uniqueidentifier] NOT NULL,
	[Status] [int] NOT NULL,
	[Started] [datetime] NOT NULL,
	[Completed] [datetime] NULL,
	[Source] [nvarchar](max) NULL,
	[Response] [nvarchar](max) NULL,
	[Error] [nvarchar](max) NULL,
 CONSTRAINT [PK_LogItem] PRIMARY KEY CLUSTERED 
(
	[InstanceId] ASC,
	[PatternId] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY]
GO
/****** Object:  Table [dbo].[LogVariableItem]    Script Date: 3/03/2021 11:04:18 am ******/
SET ANSI_NULLS ON
GO
SET QUOTED_IDENTIFIER ON
GO
CREATE TABLE [dbo].[LogVariableItem](
	[InstanceId] [int] NOT NULL,
	[PatternId] [uniqueidentifier] NOT NULL,
	[ActivityId] [uniqueidentifier] NOT NULL,
	[Name] [nvarchar](250) NOT NULL,
	[Value] [nvarchar](250) NULL,
 CONSTRAINT [PK_LogVariableItem] PRIMARY KEY CLUSTERED 
(
	[InstanceId] ASC,
	[PatternId] ASC,
	[ActivityId] ASC,
	[Name] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY]
GO
/****** Object:  StoredProcedure [dbo].[DataBaseVersionGet]    Script Date: 3/03/2021 11:04:18 am ******/
SET ANSI_NULLS ON
GO
SET QUOTED_IDENTIFIER ON
GO

-- =============================================
-- Author:		<Author,,Name>
-- Create date: <Create Date,,>
-- Description:	<Description,,>
-- =============================================
CREATE PROCEDURE [dbo].[DataBaseVersionGet] 
	
AS
BEGIN
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

    -- Insert statements for procedure here
	SELECT DatabaseVersion From DatabaseVersion
END
GO
/****** Object:  StoredProcedure [dbo].[DataBaseVersionSet]    Script Date: 3/03/2021 11:04:18 am ******/
SET ANSI_NULLS ON
GO
SET QUOTED_IDENTIFIER ON
GO
Create PROCEDURE[dbo].[DataBaseVersionSet]
	@DataBaseVersion int

AS
BEGIN

    --SET NOCOUNT ON added to prevent extra result sets from
   -- interfering with SELECT statements.

    SET NOCOUNT ON;

                    --Insert statements for procedure here
               
     Delete FROM DatabaseVersion


	 INSERT INTO DatabaseVersion
	 ([DatabaseVersion]) VALUES (@DataBaseVersion)
END

GO

/****** Object:  StoredProcedure [dbo].[LogItemClearWorkflow]    Script Date: 3/03/2021 11:04:18 am ******/
SET ANSI_NULLS ON
GO
SET QUOTED_IDENTIFIER ON
GO
-- =============================================
-- Author:		<Author,,Name>
-- Create date: <Create Date,,>
-- Description:	<Description,,>
-- =============================================
--public LogResults GetLogs(Guid workflowId, int skip, int take, DateTime startDate, DateTime endDate, bool searchActivities, bool searchResponse, bool errorsOnly, string searchText)
        
CREATE PROCEDURE [dbo].[LogItemClearWorkflow]
	@WorkflowId UniqueIdentifier
AS
BEGIN
	SET NOCOUNT ON;
	--Workflow message logs are cleared by changing their patternid to a random value.  They will eventually be removed from the db via the purging. 
	--To restore, set the id back.

	DECLARE @ArchivedWorkflowId UniqueIdentifier;
	SET @ArchivedWorkflowId = NEWID()

	  
	    UPDATE logitem set PatternId = @ArchivedWorkflowId
		WHERE PatternId = @WorkflowId

	    UPDATE LogActivityItem set PatternId = @ArchivedWorkflowId
		WHERE PatternId = @WorkflowId

		UPDATE LogVariableItem set PatternId = @ArchivedWorkflowId
		WHERE PatternId = @WorkflowId

	
END
GO
/****** Object:  StoredProcedure [dbo].[LogItemGet]    Script Date: 3/03/2021 11:04:18 am ******/
SET ANSI_NULLS ON
GO
SET QUOTED_IDENTIFIER ON
GO
-- =============================================
-- Author:		<Author,,Name>
-- Create date: <Create Date,,>
-- Description:	<Description,,>
-- =============================================
--public LogResults GetLogs(Guid workflowId, int skip, int take, DateTime startDate, DateTime endDate, bool searchActivities, bool searchResponse, bool errorsOnly, string searchText)
        
CREATE PROCEDURE [dbo].[LogItemGet]
	@PatternId uniqueidentifier,
		   @Skip int,
		   @Take int,
           @StartDate datetime,
           @EndDate datetime,
           @searchActivities bit,
           @searchResponse bit,
           @errorsOnly bit,
		   @nonErrorsOnly bit,
		   @descending bit,
		   @SearchText nvarchar(250) = null
AS
BEGIN
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

	DECLARE @ResultsMax TABLE
	(InstanceId int, 
	 PatternId UniqueIdentifier,
	 [Started] datetime
	)

	DECLARE @Results TABLE
	(InstanceId int, 
	 PatternId UniqueIdentifier
	)

	DECLARE @SQL nvarchar(4000)
	DECLARE @SQLSeachText nvarchar(4000)
	DECLARE @SQLStartDateText nvarchar(4000)
	DECLARE @SQLEndDateText nvarchar(4000)
	DECLARE @SQLStatusText nvarchar(4000)
	DECLARE @SQLDescendingText nvarchar(4000)
	DECLARE @SQLJoinText nvarchar(4000)
	DECLARE @PatternIdString varchar(100)
	DECLARE @WorkflowInstanceId int
	
	SET @PatternIdString = Cast(@PatternId as nvarchar(100))

	IF Len(@SearchText)>0
	BEGIN
		--SET @SQLSeachText = ' and LogItem.Source like @SearchText + ''%''';
		SET @SQLSeachText = ' and V.Value like @SearchText + ''%''';
		SET @SQLJoinText = ' INNER JOIN LogVariableItem V on V.InstanceId = L.InstanceId 
	and V.PatternId = L.PatternId'
	END
	ELSE
	BEGIN
		SET @SQLSeachText = ''
		SET @SQLJoinText = ''
	END

	IF @nonErrorsOnly = 1
	BEGIN
		SET @SQLStatusText = ' and L.Status = 1 '
	END
	ELSE
	BEGIN
		IF @errorsOnly = 1
		BEGIN
			SET @SQLStatusText = ' and L.Status = 2 '
		END
		ELSE
		BEGIN
			SET @SQLStatusText = ' '
		END
	END

	IF @descending = 1
	BEGIN
		SET @SQLDescendingText = 'desc'
	END
	ELSE
	BEGIN
		SET @SQLDescendingText = 'asc'
	END

	IF @startDate is Null
	BEGIN
		SET @SQLStartDateText = ' ';
	END
	ELSE
	BEGIN
		SET @SQLStartDateText = ' and L.Started > @StartDate '
	END

	IF @endDate is Null
	BEGIN
		SET @SQLEndDateText = ' ';
	END
	ELSE
	BEGIN
		SET @SQLEndDateText = ' and L.Started < @EndDate '
	END

	Set @WorkflowInstanceId = TRY_CONVERT(int, @SearchText)
	IF not @WorkflowInstanceId is Null
	BEGIN
		--Insert the result for a search on the instance id value.  It's done apart from the main query to improve performance.
		INSERT INTO @ResultsMax
		SELECT DISTINCT L.InstanceId, L.PatternId ,L.[Started]
		FROM LogItem L
		WHERE (L.InstanceId = @WorkflowInstanceId and L.PatternId = @PatternId) 
	END

	SET @SQL = 'SELECT DISTINCT L.InstanceId, L.PatternId ,L.[Started]
		FROM LogItem L' +
		@SQLJoinText +
		' WHERE L.PatternId = @PatternId and (@WorkflowInstanceId is null or L.InstanceId <> @WorkflowInstanceId)' +
		@SQLSeachText +
		@SQLStartDateText +
		@SQLEndDateText +
		@SQLStatusText +
		' ORDER By L.[Started] ' + @SQLDescendingText +
		' OFFSET @Skip ROWS       -- skip 10 rows
		FETCH NEXT 1000 ROWS ONLY; -- take 1000 rows.  This is used for the count'
 ----and LogItem.Source like @SearchText + '%'
	--print @SQL
	 
	
	INSERT INTO @ResultsMax
	EXEC sp_Executesql  @SQL,N'@PatternId UniqueIdentifier, @Skip int, @SearchText nvarchar(250) = null, @StartDate datetime, @EndDate datetime, @WorkflowInstanceId int', @PatternId = @PatternId, @Skip = @Skip, @SearchText = @SearchText, @StartDate = @StartDate, @EndDate = @EndDate, @WorkflowInstanceId = @WorkflowInstanceId
	
	--Drop down to the query Take size.
	INSERT  INTO @Results
	SELECT top(@Take) InstanceID, PatternID FROM @ResultsMax

	--Return the count (max is 1000)
	SELECT Count(*) FROM @ResultsMax

	IF @descending = 1
	BEGIN
		--Return the log items desc
		SELECT LogItem.[InstanceId]
		  ,LogItem.[PatternId]
		  ,[Status]
		  ,[Started]
		  ,[Completed]
		  ,[Source]
		  ,[Response]
		  ,[Error] 
		FROM LogItem
		INNER JOIN	@Results R on LogItem.InstanceId = R.InstanceId 
		and LogItem.PatternId = R.PatternId
		order by Started desc
	END
	ELSE
	BEGIN
		--Return the log items asc
		SELECT LogItem.[InstanceId]
		  ,LogItem.[PatternId]
		  ,[Status]
		  ,[Started]
		  ,[Completed]
		  ,[Source]
		  ,[Response]
		  ,[Error] 
		FROM LogItem
		INNER JOIN	@Results R on LogItem.InstanceId = R.InstanceId 
		and LogItem.PatternId = R.PatternId
		order by Started asc
	END

	--Return the activities
	SELECT	LogActivityItem.[InstanceId]
		  ,[ActivityId]
		  ,[Name]
		  ,[Status]
		  ,[Started]
		  ,[Completed]
		  ,[Source]
		  ,[Response]
		  ,[Error]
		  ,[Index]
	FROM LogActivityItem
	INNER JOIN	@Results R on LogActivityItem.InstanceId = R.InstanceId 
	and LogActivityItem.PatternId = R.PatternId 
	order by [Index]

	--Return the Variables
	SELECT	LogVariableItem.[InstanceId]
		  ,[ActivityId]
		  ,[Name]
		  ,[Value]
	FROM LogVariableItem
	INNER JOIN	@Results R on LogVariableItem.InstanceId = R.InstanceId 
	and LogVariableItem.PatternId = R.PatternId 
	

	
END
GO
/****** Object:  StoredProcedure [dbo].[LogItemInsertRows]    Script Date: 3/03/2021 11:04:18 am ******/
SET ANSI_NULLS ON
GO
SET QUOTED_IDENTIFIER ON
GO
CREATE PROCEDURE [dbo].[LogItemInsertRows]
@LogItemTable as LogItemTable READONLY,
@LogActivityItemTable as [LogActivityItemTable] READONLY,
@LogVariableItemTable as [LogVariableItemTable] READONLY
AS
BEGIN

BEGIN TRANSACTION --Transaction is requuired to prevent two calls to this SP and creating values that conflict with the UPDATE and INSERT pairs.

--Log Items

--update any existing values first
UPDATE [dbo].[LogItem]
		SET [Status] = T.Status
		   ,[Started] = T.Started
		   ,[Completed] = T.Completed
		   ,[Source] = T.Source
		   ,[Response] = T.Response
		   ,[Error] = T.Error
		FROM LogItem
		Inner Join @LogItemTable T
		on LogItem.InstanceId = T.InstanceId and LogItem.PatternId = T.PatternId

--Insert any new records
INSERT INTO LogItem([InstanceId]
			   ,[PatternId]
			   ,[Status]
			   ,[Started]
			   ,[Completed]
			   ,[Source]
			   ,[Response]
			   ,[Error])
SELECT [InstanceId]
			   ,T.[PatternId]
			   ,T.[Status]
			   ,T.[Started]
			   ,T.[Completed]
			   ,T.[Source]
			   ,T.[Response]
			   ,T.[Error] 
			   FROM @LogItemTable T WHERE
			    NOT EXISTS (SELECT * FROM LogItem E
              WHERE E.[InstanceId] = T.[InstanceId] and E.[PatternId] = T.[PatternId])

--Activity Items

--update any existing values first
UPDATE [dbo].[LogActivityItem]
		SET [Name] = T.Name
		   ,[Status] = T.Status
		   ,[Started] = T.Started
		   ,[Completed] = T.Completed
		   ,[Source] = T.Source
		   ,[Response] = T.Response
		   ,[Error] = T.Error
		FROM LogActivityItem
		Inner Join @LogActivityItemTable T
		on LogActivityItem.InstanceId = T.InstanceId and LogActivityItem.PatternId = T.PatternId and LogActivityItem.ActivityId = T.ActivityId

--Insert any new records
INSERT INTO LogActivityItem([InstanceId]
			   ,[PatternId]
			   ,[ActivityId]
			   ,[Name]
			   ,[Status]
			   ,[Started]
			   ,[Completed]
			   ,[Source]
			   ,[Response]
			   ,[Error]
			   ,[Index])
SELECT [InstanceId]
			   ,T.[PatternId]
			   ,T.[ActivityId]
			   ,T.[Name]
			   ,T.[Status]
			   ,T.[Started]
			   ,T.[Completed]
			   ,T.[Source]
			   ,T.[Response]
			   ,T.[Error] 
			   ,T.[Index]
			   FROM @LogActivityItemTable T WHERE
			    NOT EXISTS (SELECT * FROM LogActivityItem E
              WHERE E.[InstanceId] = T.[InstanceId] and E.[PatternId] = T.[PatternId] and E.ActivityId = T.ActivityId)

--Variable Items

--update any existing values first
UPDATE [dbo].[LogVariableItem]
		SET [Name] = T.Name
		   ,[Value] = T.Value
		FROM [LogVariableItem]
		Inner Join @LogVariableItemTable T
		on [LogVariableItem].InstanceId = T.InstanceId and [LogVariableItem].PatternId = T.PatternId and [LogVariableItem].ActivityId = T.ActivityId and [LogVariableItem].[Name] = T.[Name]

--Insert any new records
INSERT INTO [LogVariableItem]([InstanceId]
			   ,[PatternId]
			   ,[ActivityId]
			   ,[Name]
			   ,[Value])
SELECT [InstanceId]
			   ,T.[PatternId]
			   ,T.[ActivityId]
			   ,T.[Name]
			   ,T.[Value]
			   FROM @LogVariableItemTable T WHERE
			    NOT EXISTS (SELECT * FROM LogVariableItem E
              WHERE E.[InstanceId] = T.[InstanceId] and E.[PatternId] = T.[PatternId] and E.ActivityId = T.ActivityId and E.[Name] = T.[Name])

COMMIT TRANSACTION
END
GO
/****** Object:  StoredProcedure [dbo].[LogItemPurge]    Script Date: 3/03/2021 11:04:18 am ******/
SET ANSI_NULLS ON
GO
SET QUOTED_IDENTIFIER ON
GO
-- =============================================
-- Author:		<Author,,Name>
-- Create date: <Create Date,,>
-- Description:	<Description,,>
-- =============================================
        
CREATE PROCEDURE [dbo].[LogItemPurge]
	@DaysOld int
AS
BEGIN
	SET NOCOUNT ON;

	DECLARE @RecordsToDelete TABLE
	(InstanceId int, 
	 PatternId UniqueIdentifier
	)
	DECLARE @r INT;
	DECLARE @TruncateDate DateTime
	DECLARE @loopCount Int

	Set @loopCount = 1
	
	Set @TruncateDate = DateAdd(DAY, (@DaysOld*-1), Getdate())
	SET @r = 1;

	WHILE @r > 0 and @loopCount<10
	BEGIN
	  SET @loopCount = @loopCount +1

	  Insert Into @RecordsToDelete
	  SELECT Top 500 InstanceId, PatternId FROM LogItem WHERE [Started]<@TruncateDate

	  DELETE L
	  FROM LogVariableItem L
		INNER JOIN @RecordsToDelete D
		  ON L.InstanceId = D.InstanceId AND L.PatternId = D.PatternId

	  DELETE L
	  FROM LogActivityItem L
		INNER JOIN @RecordsToDelete D
		  ON L.InstanceId = D.InstanceId AND L.PatternId = D.PatternId

      DELETE L
	  FROM LogItem L
		INNER JOIN @RecordsToDelete D
		  ON L.InstanceId = D.InstanceId AND L.PatternId = D.PatternId

	  SET @r = @@ROWCOUNT;

	  DELETE FROM @RecordstoDelete

	  print Convert(varchar(100), @r)
	END

	
END
GO

CREATE NONCLUSTERED INDEX [IX_LogItemStarted] ON [dbo].[LogItem]
(
	[Started] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
GO
/****** Object:  Index [IX_LogItemStatus]    Script Date: 10/03/2021 8:32:04 am ******/
CREATE NONCLUSTERED INDEX [IX_LogItemStatus] ON [dbo].[LogItem]
(
	[Status] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
GO
SET ANSI_PADDING ON
GO
/****** Object:  Index [IX_LogVariableItem]    Script Date: 10/03/2021 8:32:04 am ******/
CREATE NONCLUSTERED INDEX [IX_LogVariableItem] ON [dbo].[LogVariableItem]
(
	[Value] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
GO

CREATE TABLE [dbo].[GlobalVariable](
	[Name] [nvarchar](255) NOT NULL,
	[Value] [nvarchar](max) NULL,
 CONSTRAINT [PK_GlobalVariable] PRIMARY KEY CLUSTERED 
(
	[Name] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY]
GO
/****** Object:  StoredProcedure [dbo].[GlobalVariableGet]    Script Date: 26/04/2021 8:10:52 am ******/
SET ANSI_NULLS ON
GO
SET QUOTED_IDENTIFIER ON
GO

CREATE PROCEDURE [dbo].[GlobalVariableGet] 
	@Name as nvarchar(255)
AS
BEGIN
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

    -- Insert statements for procedure here
	SELECT [Value] 
	FROM GlobalVariable
	WHERE[Name] =@Name 
END
GO
/****** Object:  StoredProcedure [dbo].[GlobalVariableSet]    Script Date: 26/04/2021 8:10:52 am ******/
SET ANSI_NULLS ON
GO
SET QUOTED_IDENTIFIER ON
GO

CREATE PROCEDURE [dbo].[GlobalVariableSet] 
	@Name as nvarchar(255),
	@Value as nvarchar(max)
AS
BEGIN
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

	

	IF not EXISTS(Select [Name] FROM GlobalVariable WHERE [Name] = @Name )
	BEGIN
	print @name
		INSERT INTO [dbo].[GlobalVariable]
			   ([Name]
			   ,[Value])
		 VALUES
			   (@Name
			   ,@Value)
	END
	ELSE
	BEGIN
	print @name
		UPDATE [dbo].[GlobalVariable]
		   SET [Value] = @Value
		 WHERE [Name] = @Name
	END
END
GO

";
                // The version written here must equal CurrentDBVersion, or TestLogDatabaseState
                // will not report Ready.
                command += "EXEC\t[dbo].[DataBaseVersionSet]\t@DataBaseVersion = 1\r\nGO\r\n";

                // Overwritten by each batch in the loop below.
                cmd.CommandText = command;


                cmd.Connection = conn;
                conn.Open();

                // GO separates batches for client tools and is not T-SQL, so the script is split
                // on it and each piece runs as its own command. CREATE PROCEDURE also has to start
                // its own batch. RemoveEmptyEntries drops the empty pieces between separators.
                var commands = command.Split(new string[] { "GO\r\n", "GO\n", "GO " , "GO\t"}, StringSplitOptions.RemoveEmptyEntries);

                foreach (var batch in commands)
                {
                    cmd.CommandText = batch;

                    cmd.ExecuteNonQuery();

                }

            }


        }

        #endregion
    }
}
