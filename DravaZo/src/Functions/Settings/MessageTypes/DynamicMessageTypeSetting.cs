using DravaZo.Dialogs;
using System;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace DravaZo.Functions.Settings.MessageTypeSettings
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
    public class DynamicMessageTypeSetting : MessageTypeSetting, IDynamicMessageTypeSetting
    {
        /// <summary>
        /// Gets or sets the collection of dynamic properties
        /// </summary>
        /// <value>
        /// The properties.
        /// </value>
        public Collection<IDynamicProperty> Properties { get; set; }

        /// <summary>
        /// Gets or sets the base message
        /// </summary>
        /// <value>
        /// The base message
        /// </value>
        public string BaseMessage { get; set; }

        /// <summary>
        /// Returns detailed information describing this setting. This detail is shown in the user interface.
        /// </summary>
        /// <returns>
        /// A long string indicating what this activity does.
        /// </returns>
        public override string Details
        {
            // A fixed label, so every dynamic message type shows the same UI text.
            get { return "Dynamic Type"; }
        }

        /// <summary>
        /// Gets the fully qualified name of the dialog class used to edit this receiver. Best practice is to use nameof()
        /// </summary>
        /// <returns></returns>
        public override string SettingDialogType
        {
            // Dialog type name as a string; it must be kept in step with the dialog class by hand.
            get { return "DravaZo.Dialogs.EditDynamicMessageTypeSetting"; }
        }

        /// <summary>
        /// Get the namespace and type of the function provider
        /// </summary>
        /// <value>
        /// The fully qualified name of an <see cref="ISettingFunctionProvider"/> type. Best practice is to use nameof() e.g. nameof(MyNamespace.MyClass.MyType)
        /// </value>
        public override string FunctionProviderType
        {
            // Provider type name as a string; it must match the provider class exactly.
            get { return "DravaZo.Functions.DynamicMessageType"; }
        }
    }
}
