using System.ComponentModel;

namespace DravaZo
{
    /// <summary>
    /// A MLLPConnection Setting
    /// </summary>
    [System.Serializable]
    public class MLLPConnectionSetting : IConnectionSetting
    {
        #region MLLPConnectionSetting

        /// <summary>
        /// The default frame start is the single vertical-tab character; the end is file separator
        /// then carriage return.
        /// </summary>
        private char[] frameStart = new char[] { '\x0B' };
        private char[] frameEnd = new char[] { '\x1C', '\x0D' };

        /// <summary>
        /// Creates a new mllp connection setting.
        /// </summary>
        public MLLPConnectionSetting()
        {
            // Set in the constructor because DefaultValue attributes only describe the default and
            // do not assign it.
            LoadApplicationAccept = true;
            LoadApplicationError = true;
            LoadApplicationReject = true;
        }

        /// <summary>
        /// Name of the connection.
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Server which to connect to.
        /// </summary>
        public string Server
        {
            get;
            set;
        }

        /// <summary>
        /// Port which to connect to.
        /// </summary>
        public int Port
        {
            get;
            set;
        }

        /// <summary>
        /// Characters marking the start of a new MLLP message.
        /// </summary>
        public char[] FrameStart
        {
            get
            {
                return frameStart;
            }
            set
            {
                frameStart = value;
            }
        }

        /// <summary>
        /// Characters marking the end of a MLLP message.
        /// </summary>
        [DefaultValue(new char[] { '\x1C', '\x0D' })]
        public char[] FrameEnd
        {
            get
            {
                return frameEnd;
            }
            set
            {
                frameEnd = value;
            }
        }

        /// <summary>
        /// Connection details for showing to the user.
        /// </summary>
        public string Details
        {
            get
            {
                // An unset Server gives text such as ":0", since Port defaults to zero.
                return Server + ":" + Port.ToString();
            }
        }

        /// <summary>
        /// The connection type name, for showing to the user.
        /// </summary>
        public string ConnectionTypeName
        {
            get
            {
                return "MLLP";
            }
        }

        /// <summary>
        /// The character encoding to parse messages with, may be null/empty.
        /// </summary>
        public string Encoding
        {
            get;
            set;
        }

        /// <summary>
        /// If this is to be loaded to load application accept when the response is being checked.
        /// </summary>
        [DefaultValue(true)]
        public bool LoadApplicationAccept
        {
            get;
            set;
        }

        /// <summary>
        /// If this is to be loaded to load application error when the response is being checked.
        /// </summary>
        [DefaultValue(true)]
        public bool LoadApplicationError
        {
            get;
            set;
        }

        /// <summary>
        /// If this is to be loaded to load application reject when the response is being checked.
        /// </summary>
        [DefaultValue(true)]
        public bool LoadApplicationReject
        {
            get;
            set;
        }

        /// <summary>
        /// If the acceptance response is returned to the sender.
        /// </summary>
        public bool ReturnApplicationAccept
        {
            get;
            set;
        }

        /// <summary>
        /// If the acceptance error is returned to the sender.
        /// </summary>
        public bool ReturnApplicationError
        {
            get;
            set;
        }

        /// <summary>
        /// If the acceptance rejection is returned to the sender.
        /// </summary>
        public bool ReturnApplicationReject
        {
            get;
            set;
        }

        /// <summary>
        /// If the message is relayed to another receiver.
        /// </summary>
        public bool RelayMessage
        {
            get;
            set;
        }

        /// <summary>
        /// The error message to return to the sending MLLP endpoint.
        /// </summary>
        public string ErrorMessage
        {
            get;
            set;
        }

        /// <summary>
        /// The reject message to return to the sending MLLP endpoint.
        /// </summary>
        public string RejectMessage
        {
            get;
            set;
        }

        /// <summary>
        /// The receiver name to relay messages to.
        /// </summary>
        public string RelayName
        {
            get;
            set;
        }

        /// <summary>
        /// Direction of the connection, this server may be a client or server.
        /// </summary>
        public ConnectionDirection ConnectionDirection
        {
            get;
            set;
        }
        #endregion
    }
}
