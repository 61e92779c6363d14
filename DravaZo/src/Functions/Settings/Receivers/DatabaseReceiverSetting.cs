using DravaZo.Dialogs;
using DravaZo.Functions.Settings.Senders;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DravaZo.Functions.Settings.Receivers
{
#pragma warning disable IDE1006 // Naming Styles
#pragma warning disable RCS1005 // Simplify code branching.

    /// <summary>
    /// Settings define the behavior of an activity, these settings are set via the UI and saved. 
    /// The task of making an executable activity from these settings is that of the <see cref="ISettingFunctionProvider"/>
    /// </summary>
    /// <remarks>
    /// Name your <see cref="ISetting"/> class the same as the function that processes the activity but with the word 'setting' on the end. 
    /// e.g. Filter activity - FilterSetting
    /// </remarks>
    /// <seealso cref="ISetting" />
    [Serializable]
    public class DatabaseReceiverSetting : ReceiverSetting, IDatabaseReceiverSetting
    {
        /// <summary>
        /// Gets or sets the polling interval.
        /// </summary>
        /// <value>
        /// The polling interval.
        /// </value>
        public TimeSpan PollingInterval { get; set; } = new TimeSpan(hours: 0, minutes: 0, seconds: 10);

        /// <summary>
        /// Initializes a new instance of the <see cref="DatabaseReceiverSetting"/> class.
        /// </summary>
        public DatabaseReceiverSetting()
        {
            // Empty rather than null, so code that reads the connection string before the dialog
            // has set it gets a blank value instead of a null.
            ConnectionString = "";
            // New database receivers default to CSV. Each receiver type picks its own default
            // message type in its constructor.
            MessageType = DravaZo.Functions.MessageTypes.CSV;
            // Only Parameters is created here, so a new instance starts with an empty list.
            // PostExecutionParameters stays null until it is assigned.
            Parameters = new List<DatabaseSettingParameter>();
        }

        /// <summary>
        /// Gets the fully qualified name of the dialog class used to edit this receiver. Best practice is to use nameof()
        /// </summary>
        /// <returns></returns>
        public override string SettingDialogType
        {
            // This is a fully qualified type name held as a string. Renaming or moving the dialog
            // class will not update it, so it must be changed by hand.
            get { return "DravaZo.Dialogs.EditDatabaseReceiverSetting"; }
        }

        /// <summary>
        /// Get the namespace and type of the function provider
        /// </summary>
        /// <value>
        /// The fully qualified name of an <see cref="ISettingFunctionProvider"/> type. Best practice is to use nameof() e.g. nameof(MyNamespace.MyClass.MyType)
        /// </value>
        public override string FunctionProviderType
        {
            // This is the provider type name as a string. It has to match the provider class
            // exactly, or no executable activity can be built from this setting.
            get { return "DravaZo.Functions.Receivers.DatabaseReceiver"; }
        }

        /// <summary>
        /// Gets or sets the connection string.
        /// </summary>
        /// <value>
        /// The connection string.
        /// </value>
        public string ConnectionString { get; set; }

        /// <summary>
        /// Gets or sets the SQL query.
        /// </summary>
        /// <value>
        /// The SQL query.
        /// </value>
        public string SqlQuery { get; set; }

        /// <summary>
        /// Gets or sets the SQL query to execute after receiving a record.
        /// </summary>
        /// <value>
        /// The SQL query.
        /// </value>
        public string PostExecutionSqlQuery { get; set; }

        /// <summary>
        /// Returns detailed information describing this setting. This detail is shown in the user interface.
        /// </summary>
        /// <returns>
        /// A long string indicating what this activity does.
        /// </returns>
        public override string Details
        {
            // A fixed label. Unlike the directory scan and HTTP receivers, no configured value is
            // shown in the UI detail.
            get { return "Database Reader"; }
        }

        /// <summary>
        /// The type name of the http/media type of the content that is sent from this activity.
        /// http://www.iana.org/assignments/media-types/media-types.xhtml#text
        /// E.g. text/plain, text/csv, text/html, application/json, application/xml
        /// </summary>
        /// <returns>
        /// A string indicating a type of connection the application makes to get data, this data shows up in the UI.
        /// </returns>
        public override string ConnectionTypeName
        {
            get { return "Database Reader"; }
        }

        /// <summary>
        /// Gets or sets whether to end the activity after the current iteration.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [end after processing]; otherwise, <c>false</c>.
        /// </value>
        public bool EndAfterProcessing { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether execute SQL after receiving new data rows.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [execute post process SQL]; otherwise, <c>false</c>.
        /// </value>
        public bool ExecutePostProcessQuery { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to execute post processing after receiving new data rows.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [execute post process]; otherwise, <c>false</c>.
        /// </value>
        public bool ExecutePostProcess
        {
            // This property is an alias with no storage of its own. Reading or writing it goes
            // straight to ExecutePostProcessQuery, so the two can never disagree.
            get { return ExecutePostProcessQuery; }
            set { ExecutePostProcessQuery = value; }
        }

        /// <summary>
        /// Gets or sets the provider used to connect to this data source.
        /// </summary>
        /// <value>
        /// The provider.
        /// </value>
        public DataProviders DataProvider { get; set; }

        /// <summary>
        /// Gets or sets the collection of parameters for the query that will be executed.
        /// </summary>
        /// <value>
        /// The parameters.
        /// </value>
        public List<DatabaseSettingParameter> Parameters { get; set; }

        /// <summary>
        /// Gets or sets the collection of parameters for the post execution query that will be executed.
        /// </summary>
        /// <value>
        /// The parameters.
        /// </value>
        public List<DatabaseSettingParameter> PostExecutionParameters { get; set; }

        /// <summary>
        /// Replaces references to other activities in the parameters using the mapping of old to new activity ids,
        /// e.g. when settings are copied and pasted or exported between integrations.
        /// </summary>
        /// <param name="oldAndNewGuidDictionary">The mapping of GUIDS</param>
        public override void SwapActivityIds(Dictionary<Guid, Guid> oldAndNewGuidDictionary)
        {
            // Both parameter lists are null-checked separately because either one may be missing
            // from saved JSON.
            if (Parameters != null) // can be null with json deserialization
            {
                foreach (var parameter in Parameters)
                {
                    // Both FromSetting and Value can refer to other activities, so both are
                    // rewritten. Skipping either would leave a pasted or imported copy pointing at
                    // the source integration's activity ids.
                    parameter.FromSetting = parameter.FromSetting.ReplaceActivity(oldAndNewGuidDictionary);
                    parameter.Value = parameter.Value.ReplaceActivity(oldAndNewGuidDictionary);
                }
            }
            if (PostExecutionParameters != null) // can be null with json deserialization
            {
                foreach (var parameter in PostExecutionParameters)
                {
                    parameter.FromSetting = parameter.FromSetting.ReplaceActivity(oldAndNewGuidDictionary);
                    parameter.Value = parameter.Value.ReplaceActivity(oldAndNewGuidDictionary);
                }
            }
            // The base class is called last so that references it holds are remapped with the same
            // dictionary.
            base.SwapActivityIds(oldAndNewGuidDictionary);
        }

        /// <summary>
        /// Guid.Empty means no transformer activity is attached.
        /// </summary>
        private Guid transformers = Guid.Empty;

        /// <summary>
        /// Gets or sets the transformer that should be applied to incoming messages
        /// </summary>
        /// <value>
        /// The GUID of the activity of transformers to apply.
        /// </value>
        public Guid Transformers
        {
            get { return transformers; }
            set { transformers = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether transformers are not available for this connection.
        /// </summary>
        /// <value>
        ///   <c>true</c> if transform settings are not available for this connection; otherwise, <c>false</c>.
        /// </value>
        public bool TransformersNotAvailable { get; set; }
    }
}
