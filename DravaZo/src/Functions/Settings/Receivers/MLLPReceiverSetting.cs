using DravaZo;
using DravaZo.Functions;
using DravaZo.Functions.Settings.Filters;
using DravaZo.Functions.Settings.MessageTypeSettings;
using DravaZo.Functions.Settings.Senders;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;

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
    public class MLLPReceiverSetting : ReceiverWithResponseSetting, IMLLPReceiverSetting
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MLLPReceiverSetting"/> class.
        /// </summary>
        public MLLPReceiverSetting()
        {
            Server = "0.0.0.0";
            Port = 22222;
            AddIncomingMessageToCurrentTab = true;
            // MLLP receivers default to having no transformers, unlike the HTTP and web service
            // receivers.
            TransformersNotAvailable = true;
            KeepConnectionOpen = true;
        }

        /// <summary>
        /// The defaults are the standard MLLP framing characters: a start block of 0x0B, and an end
        /// of 0x1C followed by a carriage return.
        /// </summary>
        private char[] frameStart = new char[] { Convert.ToChar(11) };
        /// <summary>
        /// The end frame is two characters long, so a message is only complete once both have been
        /// received in order.
        /// </summary>
        private char[] frameEnd = new char[] { Convert.ToChar(28), Convert.ToChar(13) };

        /// <summary>
        /// Gets or sets a value indicating whether transformers are not available for this connection.
        /// </summary>
        /// <value>
        ///   <c>true</c> if transform settings are not available for this connection; otherwise, <c>false</c>.
        /// </value>
        [DefaultValue(true)]
        public override bool TransformersNotAvailable { get => base.TransformersNotAvailable; set => base.TransformersNotAvailable = value; }

        /// <summary>
        /// Gets or sets the name of the connection.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public override string Name { get; set; }

        /// <summary>
        /// Gets the fully qualified name of the dialog class used to edit this receiver. Best practice is to use nameof()
        /// </summary>
        /// <returns></returns>
        public override string SettingDialogType
        {
            get { return "DravaZo.Dialogs.EditMLLPReceiverConnectionSetting"; }
        }

        /// <summary>
        /// Get the namespace and type of the function provider
        /// </summary>
        /// <value>
        /// The fully qualified name of an <see cref="ISettingFunctionProvider"/> type. Best practice is to use nameof() e.g. nameof(MyNamespace.MyClass.MyType)
        /// </value>
        public override string FunctionProviderType
        {
            get { return "DravaZo.Functions.Receivers.MLLPReceiver"; }
        }

        /// <summary>
        /// Gets or sets the server ip number / name to receive on (127.0.0.1 localhost - 0.0.0.0 any address including external addresses)
        /// </summary>
        /// <value>
        /// The server.
        /// </value>
        public string Server { get; set; }

        /// <summary>
        /// Gets or sets the port number to accept connections on
        /// </summary>
        /// <value>
        /// The port.
        /// </value>
        public int Port { get; set; }

        /// <summary>
        /// Gets or sets the starting frame (a letter or letters that indicates the first character of the intended message)
        /// </summary>
        /// <value>
        /// The frame start.
        /// </value>
        public char[] FrameStart
        {
            // The array itself is returned, not a copy, so a caller that changes its elements
            // changes this setting's framing.
            get { return frameStart; }
            set { frameStart = value; }
        }

        /// <summary>
        /// Gets or sets the end frame (a letter or letters that indicates the last character of the intended message)
        /// </summary>
        /// <value>
        /// The frame end.
        /// </value>
        public char[] FrameEnd
        {
            get { return frameEnd; }
            set { frameEnd = value; }
        }

        /// <summary>
        /// Encoding objects are kept out of both binary and JSON serialization and are not saved
        /// with the setting.
        /// </summary>
        [NonSerialized]
        private System.Text.Encoding messageEncoding;

        /// <summary>
        /// Gets or sets the message encoding to use when converting the binary input to strings.
        /// </summary>
        /// <value>
        /// The message encoding.
        /// </value>
        [JsonIgnore()]
        public System.Text.Encoding MessageEncoding
        {
            // Until an encoding is assigned, the getter asks Helpers for a BOM-detecting encoding.
            get { return messageEncoding ?? Helpers.GetEncoding(detectEncodingFromByteOrderMarks: true); }
            set
            {
                messageEncoding = value;
            }
        }

        /// <summary>
        /// Returns detailed information describing this setting. This detail is shown in the user interface.
        /// </summary>
        /// <returns>
        /// A long string indicating what this activity does.
        /// </returns>
        public override string Details
        {
            get
            {
                // These are exact string matches. Any other spelling, such as "localhost", falls
                // through to the general Server:Port format.
                if (Server == "127.0.0.1")
                {
                    return "Receive on TCP Localhost:" + Port.ToString();
                }
                else if (Server == "0.0.0.0")
                {
                    return "Receive on TCP port " + Port.ToString();
                }
                else
                {
                    return "Receive on TCP " + Server + ":" + Port.ToString();
                }
            }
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
            get { return "MLLP"; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to relay the incoming message.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [relay message]; otherwise, <c>false</c>.
        /// </value>
        public bool RelayMessage { get; set; }

        /// <summary>
        /// Gets or sets the name of the relay connection.
        /// </summary>
        /// <value>
        /// The name of the relay.
        /// </value>
        public string RelayName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to keep an MLLP connection open for receiving multiple messages until the other end disconnects.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [keep connection open]; otherwise, <c>false</c>.
        /// </value>
        [DefaultValue(true)]
        public bool KeepConnectionOpen { get; set; }
    }
}
