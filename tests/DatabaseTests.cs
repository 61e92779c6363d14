/*
 * Runs workflows with database senders and receivers over ODBC against PostgreSQL and checks the
 * rows they leave behind. Each test creates its own pair of tables with CreateTables and builds
 * workflow settings. It installs them as the process-wide SystemSettings.Instance.FunctionSettings
 * before a SendReceiveManager injects a message or starts receiving; the settings must be in place
 * first. The sender test reads the reply to one injected HL7 message. The receiver tests start
 * polling, wait through RunUntilStopped until the receiver stops, and then compare the copied and
 * the unprocessed rows. Query and Execute open a new connection for each statement.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Threading;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Receivers;
using DravaZo.Functions.Settings.Senders;
using Xunit;

namespace DravaZo.Tests
{
    using FunctionSettings = DravaZo.Functions.FunctionSettings;

    /// <summary>
    /// The database sender and receiver through ODBC, on the PostgreSQL database that .ci/run starts
    /// and names in DRAVAZO_TEST_ODBC.
    /// </summary>
    public class DatabaseTests
    {
        /// <summary>
        /// Runs before each test and fails it at once when TestEnvironment.ProgramDataPath is null.
        /// </summary>
        public DatabaseTests()
        {
            Assert.NotNull(TestEnvironment.ProgramDataPath);
        }

        private static string ConnectionString
        {
            get
            {
                // Read on each use, so a missing variable fails each test that needs it with the
                // message below.
                var connectionString = Environment.GetEnvironmentVariable("DRAVAZO_TEST_ODBC");
                Assert.False(string.IsNullOrEmpty(connectionString), "DRAVAZO_TEST_ODBC is not set: .ci/run starts PostgreSQL and sets it to the ODBC connection string.");
                return connectionString;
            }
        }

        /// <summary>
        /// The first column of each row.
        /// </summary>
        private static List<string> Query(string sql)
        {
            var rows = new List<string>();
            using (var connection = new OdbcConnection(ConnectionString))
            using (var command = new OdbcCommand(sql, connection))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // GetString(0) reads the first column as text, so callers select text
                        // columns or concatenate to text, as the id || '|' || family query does.
                        rows.Add(reader.GetString(0));
                    }
                }
            }
            return rows;
        }

        private static void Execute(string sql)
        {
            using (var connection = new OdbcConnection(ConnectionString))
            using (var command = new OdbcCommand(sql, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A database reader whose rows are copied by a database sender into another table, each
        /// row bound by its column.
        /// </summary>
        private static DatabaseReceiverSetting CreateCopyWorkflow(string queue, string copies, bool endAfterProcessing)
        {
            // The ? placeholders are bound by position. The one placeholder here takes the "@skip"
            // parameter, whose value "Nobody" keeps that row out of every poll, so it is never
            // copied or marked.
            var receiver = new DatabaseReceiverSetting
            {
                Name = "Queue",
                ConnectionString = ConnectionString,
                DataProvider = DataProviders.Odbc,
                SqlQuery = $"SELECT id, family FROM {queue} WHERE NOT processed AND family <> ? ORDER BY id",
                ExecutePostProcessQuery = true,
                EndAfterProcessing = endAfterProcessing,
                PollingInterval = TimeSpan.FromMilliseconds(100),
            };
            receiver.Parameters.Add(new DatabaseSettingParameter { Name = "@skip", Value = "Nobody" });
            // After each row's workflow, this query marks that row processed. Its parameter takes
            // column "0" of the received row, the id; PostgreSQL needs the cast to compare that
            // value with the integer id.
            receiver.PostExecutionSqlQuery = $"UPDATE {queue} SET processed = true WHERE id = CAST(? AS integer)";
            receiver.PostExecutionParameters = new List<DatabaseSettingParameter> { new DatabaseSettingParameter { Name = "@id", Value = "0", FromSetting = receiver.Id, FromDirection = MessageSourceDirection.inbound } };

            var sender = new DatabaseSenderSetting { Name = "Copy", ConnectionString = ConnectionString, DataProvider = DataProviders.Odbc, MessageTemplate = $"INSERT INTO {copies} (family) VALUES (?)" };
            // The value "1" takes the received row's second column, family, as the value to
            // insert.
            sender.Parameters.Add(new DatabaseSettingParameter { Name = "@family", Value = "1", FromSetting = receiver.Id, FromDirection = MessageSourceDirection.inbound });
            receiver.Activities.Add(sender.Id);

            var functionSettings = new FunctionSettings();
            functionSettings.ReceiverSettings.Add(receiver);
            functionSettings.SenderSettings.Add(sender);
            SystemSettings.Instance.FunctionSettings = functionSettings;
            return receiver;
        }

        private static void CreateTables(string queue, string copies, params string[] families)
        {
            // Dropping the tables first lets the tests rerun on the same database. The CHECK on
            // the copies table rejects one family, which lets the failing test make the sender
            // fail; PostgreSQL names that constraint after the table and the column with the
            // suffix _check.
            Execute($"DROP TABLE IF EXISTS {queue}; DROP TABLE IF EXISTS {copies};"
                + $"CREATE TABLE {queue} (id serial PRIMARY KEY, family text, processed boolean NOT NULL DEFAULT false);"
                + $"CREATE TABLE {copies} (family text CHECK (family <> 'Jones'));");
            foreach (var family in families)
            {
                Execute($"INSERT INTO {queue} (family) VALUES ('{family}')");
            }
        }

        [Fact]
        public void DatabaseSenderRepliesWithTheFirstRowAsCsvAndTakesParametersFromTheReceivedMessage()
        {
            CreateTables("sender_queue", "sender_copies");
            // ReturnResponseFromActivity, with ReturnResponseFromActivityId set below, makes
            // InjectMessage return the sender's response.
            var receiver = new MLLPReceiverSetting { Name = "In", MessageType = MessageTypes.HL7V2, ReturnResponseFromActivity = true };
            var sender = new DatabaseSenderSetting
            {
                Name = "Insert",
                ConnectionString = ConnectionString,
                DataProvider = DataProviders.Odbc,
                ResponseNotAvailable = false,
                MessageTemplate = "INSERT INTO sender_queue (family) VALUES (?) RETURNING id, family || ?",
            };
            // "@family" takes field PID-5.1 of the injected message, the family name, and
            // "@suffix" is a fixed value. Filled by position, the first ? gets the family name and
            // the second, in RETURNING, the suffix.
            sender.Parameters.Add(new DatabaseSettingParameter { Name = "@family", Value = "PID-5.1", FromSetting = receiver.Id, FromDirection = MessageSourceDirection.inbound });
            sender.Parameters.Add(new DatabaseSettingParameter { Name = "@suffix", Value = " Jr" });
            receiver.Activities.Add(sender.Id);
            receiver.ReturnResponseFromActivityId = sender.Id;
            var functionSettings = new FunctionSettings();
            functionSettings.ReceiverSettings.Add(receiver);
            functionSettings.SenderSettings.Add(sender);
            SystemSettings.Instance.FunctionSettings = functionSettings;

            var response = new SendReceiveManager().InjectMessage(receiver, "MSH|^~\\&|A|B|C|D|20240101||ADT^A01|1|P|2.5.1\rPID|1||123||Smith^John\r");

            // The table was just created, so the serial id is 1. The returned id and the family
            // name with " Jr" appended come back as one CSV line with each field quoted.
            Assert.Equal("\"1\",\"Smith Jr\"", response);
            // The stored row has the family name without the suffix, which only the RETURNING
            // clause adds.
            Assert.Equal(new[] { "1|Smith" }, Query("SELECT id || '|' || family FROM sender_queue"));
        }

        /// <summary>
        /// Starts the receiver's workflow, waits until it stops and returns the error it raised, if any.
        /// </summary>
        private static string RunUntilStopped(DatabaseReceiverSetting receiver, string notStopped)
        {
            var manager = new SendReceiveManager();
            var stopped = new ManualResetEventSlim();
            string error = null;
            // error keeps only the last text that RaiseError reports. ReceivingStopped sets the
            // event the wait below needs.
            manager.RaiseError += (sender, text) => error = text;
            manager.ReceivingStopped += (sender, id) => stopped.Set();

            manager.StartReceiving(receiver);

            // A receiver that never stops fails the test after 30 seconds with the notStopped
            // message, instead of hanging.
            Assert.True(stopped.Wait(TimeSpan.FromSeconds(30)), notStopped);
            return error;
        }

        [Fact]
        public void DatabaseReceiverStartsAWorkflowPerRowAndMarksEachRowAfterIt()
        {
            CreateTables("receiver_queue", "receiver_copies", "Smith", "Nobody", "Brown");
            // EndAfterProcessing is true, so the receiver stops by itself once it has processed
            // the rows, and RunUntilStopped waits for that.
            var receiver = CreateCopyWorkflow("receiver_queue", "receiver_copies", true);
            Assert.Null(RunUntilStopped(receiver, "the receiver did not end after processing"));
            // The skipped row is never selected, so it is neither copied nor marked. The other two
            // rows are copied and marked.
            Assert.Equal(new[] { "Smith", "Brown" }, Query("SELECT family FROM receiver_copies"));
            Assert.Equal(new[] { "Nobody" }, Query("SELECT family FROM receiver_queue WHERE NOT processed"));
        }

        [Fact]
        public void DatabaseReceiverLeavesARowWhoseWorkflowFailedUnmarkedAndStops()
        {
            CreateTables("failing_queue", "failing_copies", "Smith", "Jones", "Brown");
            // EndAfterProcessing is false, so only the error can stop this receiver.
            var receiver = CreateCopyWorkflow("failing_queue", "failing_copies", false);
            // The second row's family breaks the CHECK on the copies table, and the error text
            // names that constraint.
            Assert.Contains("failing_copies_family_check", RunUntilStopped(receiver, "the receiver did not stop on the error"));
            Assert.Equal(new[] { "Smith" }, Query("SELECT family FROM failing_copies"));
            // The first row was copied and marked. The failing row stays unmarked, and the third
            // row is never copied, so both remain unprocessed, here in id order.
            Assert.Equal(new[] { "Jones", "Brown" }, Query("SELECT family FROM failing_queue WHERE NOT processed ORDER BY id"));
        }
    }
}
