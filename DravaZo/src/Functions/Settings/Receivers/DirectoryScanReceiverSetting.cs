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
    public class DirectoryScanReceiverSetting : ReceiverSetting, IDirectoryScanReceiverSetting
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DirectoryScanReceiverSetting"/> class.
        /// </summary>
        public DirectoryScanReceiverSetting()
        {
            // Defaults are a drive root and the HL7 extension. With these, a new scan reads every
            // *.hl7 file at the top of drive C until the user changes them.
            DirectoryPath = "c:\\";
            DirectoryFilter = "*.hl7";
            SearchForNewFiles = true;
            MessageType = DravaZo.Functions.MessageTypes.HL7V2;
        }

        /// <summary>
        /// Returns detailed information describing this setting. This detail is shown in the user interface.
        /// </summary>
        /// <returns>
        /// A long string indicating what this activity does.
        /// </returns>
        public override string Details
        {
            // The path is included so that several directory scans can be told apart in the UI. If
            // DirectoryPath is null the text simply ends after "Directory Scan ".
            get { return ("Directory Scan " + DirectoryPath); }
        }

        /// <summary>
        /// Gets the fully qualified name of the dialog class used to edit this receiver. Best practice is to use nameof()
        /// </summary>
        /// <returns></returns>
        public override string SettingDialogType
        {
            get { return "DravaZo.Dialogs.EditDirectoryScanReceiverSetting"; }
        }

        /// <summary>
        /// Get the namespace and type of the function provider
        /// </summary>
        /// <value>
        /// The fully qualified name of an <see cref="ISettingFunctionProvider"/> type. Best practice is to use nameof() e.g. nameof(MyNamespace.MyClass.MyType)
        /// </value>
        public override string FunctionProviderType
        {
            // Provider type name as a string; it must match the provider class name exactly.
            get { return "DravaZo.Functions.Receivers.DirectoryScan"; }
        }

        /// <summary>
        /// Gets or sets the directory path.
        /// </summary>
        /// <value>
        /// The directory path.
        /// </value>
        public string DirectoryPath { get; set; }

        /// <summary>
        /// Gets or sets the directory file name filter.
        /// </summary>
        /// <value>
        /// The directory file filter.
        /// </value>
        public string DirectoryFilter { get; set; }

        /// <summary>
        /// Gets or sets whether to end the activity after the current iteration.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [end after processing]; otherwise, <c>false</c>.
        /// </value>
        public bool EndAfterProcessing { get; set; }

        /// <summary>
        /// Gets or sets whether to search for new files and read them processing any that match the directory filter.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [search for new files]; otherwise, <c>false</c>.
        /// </value>
        [DefaultValue(true)]
        public bool SearchForNewFiles { get; set; }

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
            get { return "Directory Scan"; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether delete file on complete.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [delete when finished]; otherwise, <c>false</c>.
        /// </value>
        public bool DeleteFileOnComplete { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether move file to a directory when complete
        /// </summary>
        /// <value>
        ///   <c>true</c> if [move file when complete]; otherwise, <c>false</c>.
        /// </value>
        public bool MoveIntoDirectoryOnComplete { get; set; }

        /// <summary>
        /// Gets or sets the directory to move file into when complete.
        /// </summary>
        /// <value>
        /// The directory path to move the file into.
        /// </value>
        public string DirectoryToMoveInto { get; set; }

        /// <summary>
        /// Gets or sets the error action to take.
        /// </summary>
        /// <value>
        /// The error action.
        /// </value>
        public ErrorActions ErrorAction { get; set; }

        /// <summary>
        /// Gets or sets the directory to move file into in the event of an error.
        /// </summary>
        /// <value>
        /// The directory path to move the file into.
        /// </value>
        public string DirectoryToMoveIntoOnError { get; set; }

        /// <summary>
        /// Gets or sets the line seperator to look for on message types we can spearate on line
        /// </summary>
        /// <value>
        /// The line seperator.
        /// </value>
        public LineSeperators LineSeperator { get; set; }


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
            // The sample file name gives the UI a value to show for this variable at design time.
            variables["DirectoryScannerFileName"] = new VariableCreator("DirectoryScannerFileName", "SampleValue.txt", true, VariableTypes.System);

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
