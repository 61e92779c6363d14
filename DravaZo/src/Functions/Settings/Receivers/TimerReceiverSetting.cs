using DravaZo.Dialogs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DravaZo.Functions.Settings.Receivers
{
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
    public class TimerReceiverSetting : ReceiverSetting, ITimerReceiverSetting
    {
        /// <summary>
        /// Gets or sets the interval at which the messages are generated from this timer
        /// </summary>
        /// <value>
        /// The interval.
        /// </value>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        public TimeSpan Interval { get; set; } = new TimeSpan(hours: 0, minutes: 0, seconds: 10);

        /// <summary>
        /// Initializes a new instance of the <see cref="TimerReceiverSetting"/> class.
        /// </summary>
        public TimerReceiverSetting()
        {
            // Timers default to producing plain text messages.
            MessageType = DravaZo.Functions.MessageTypes.Text;
            // One iteration by default. This must stay in step with [DefaultValue(1)] on
            // Iterations so the value comes back correctly when it is left out on save.
            Iterations = 1;
        }

        /// <summary>
        /// Returns detailed information describing this setting. This detail is shown in the user interface.
        /// </summary>
        /// <returns>
        /// A long string indicating what this activity does.
        /// </returns>
        public override string Details
        {
            // Fractional seconds appear as given, so 1.5 seconds shows as "Timer 1.5 seconds". The
            // number is formatted using the current culture.
            get { return "Timer " + Interval.TotalSeconds.ToString() + " seconds"; }
        }

        /// <summary>
        /// Gets the fully qualified name of the dialog class used to edit this receiver. Best practice is to use nameof()
        /// </summary>
        /// <returns></returns>
        public override string SettingDialogType
        {
            get { return "DravaZo.Dialogs.EditTimerReceiverSetting"; }
        }

        /// <summary>
        /// Get the namespace and type of the function provider
        /// </summary>
        /// <value>
        /// The fully qualified name of an <see cref="ISettingFunctionProvider"/> type. Best practice is to use nameof() e.g. nameof(MyNamespace.MyClass.MyType)
        /// </value>
        public override string FunctionProviderType
        {
            get { return "DravaZo.Functions.Receivers.Timer"; }
        }

        /// <summary>
        /// Gets or sets whether to end the activity after the current iteration.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [end after processing]; otherwise, <c>false</c>.
        /// </value>
        public bool EndAfterProcessing { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether post processing is executed.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [execute post process]; otherwise, <c>false</c>.
        /// </value>
        public bool ExecutePostProcess { get; set; } = true;

        /// <summary>
        /// Gets or sets the number of iterations this timer executes before stopping.
        /// </summary>
        /// <value>
        /// The iterations.
        /// </value>
        [DefaultValue(1)]
        public int Iterations { get; set; }

        /// <summary>
        /// Gets or sets whether to filter further processing if any activity is filtered on this iteration.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [filter if any activity is filtered]; otherwise, <c>false</c>.
        /// </value>
        public bool FilterIfAnyActivityIsFiltered { get; set; }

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
            get { return "Timer"; }
        }

        /// <summary>
        /// This cache is built lazily on the first GetVariables call and is then shared by every
        /// caller.
        /// </summary>
        private Dictionary<string, IVariableCreator> variables;

        /// <summary>
        /// Gets any variables this setting has.
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, IVariableCreator> GetVariables()
        {
            // make dictionary once.
            if (this.variables != null)
                return this.variables;

            // Every caller gets the same dictionary instance, so a change made to it by one caller
            // is seen by all later callers.
            variables = new Dictionary<string, IVariableCreator>();
            // The string "false" is a sample design-time value for this system variable.
            variables["PostExecutionFilter"] = new VariableCreator("PostExecutionFilter", "false", true, VariableTypes.System);

            return this.variables;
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
