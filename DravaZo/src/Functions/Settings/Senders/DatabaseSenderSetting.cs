/*
 * Defines a database sender setting and the parameter type held in its Parameters list. Each
 * DatabaseSettingParameter has a name and a value. It records where the value comes from: source
 * type, direction, a referenced activity Guid and namespaces. It also holds formatting options.
 * Four of its properties raise PropertyChanged when set. DatabaseSenderSetting stores the
 * connection string, data provider and parameters. Its message type is SQL and its response type
 * is CSV. SwapActivityIds remaps the activity Guids in the parameters and the message template
 * before the base class does its own remapping.
 */
using DravaZo.Dialogs;
using DravaZo.Functions;
using DravaZo.Functions.Senders;
using DravaZo.Functions.WCF;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

namespace DravaZo.Functions.Settings.Senders
{
    [Serializable]
    public class DatabaseSettingParameter : IComparable<DatabaseSettingParameter>, INotifyPropertyChanged, IValueCanBeFormatted
    {
        public string Name { get; set; }
        public string NameWithoutAt
        {
            get
            {
                // Drops the first character whatever it is: "@id" gives "id", "x" gives "" and an
                // empty Name gives "".
                if (Name.Length >= 1)
                    return Name.Substring(1);
                else
                    return "";
            }
        }
        public string Value { get; set; }
        private DravaZo.Functions.MessageTypes fromType = MessageTypes.TextWithVariables;
        private bool isValid = true;
        /// <summary>
        /// The field: target puts NonSerialized on the event's backing field, so subscribers are
        /// not binary-serialized with the parameter.
        /// </summary>
        [field: NonSerializedAttribute()]
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Binary deserialization does not restore this field, so a deserialized parameter has no
        /// host until one is set again.
        /// </summary>
        [NonSerializedAttribute()]
        public IActivityHost ActivityHost;
        [DefaultValue(MessageTypes.TextWithVariables)]
        public MessageTypes FromType
        {
            get
            {
                return fromType;
            }
            set
            {
                fromType = value;
                // Only FromType, IsValid, FromDirection and FromSetting raise PropertyChanged.
                // They raise it on every set, even when the value does not change.
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("FromType"));
                }
            }
        }
        [DefaultValue(true)]
        public bool AllowBinding { get; set; } = true;
        private MessageSourceDirection fromDirection = MessageSourceDirection.variable;
        [DefaultValue(true)]
        public bool IsValid
        {
            get
            {
                return isValid;
            }
            set
            {
                isValid = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("IsValid"));
                }
            }
        }

        [DefaultValue(MessageSourceDirection.variable)]
        public MessageSourceDirection FromDirection
        {
            get
            {
                return fromDirection;
            }
            set
            {
                fromDirection = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("FromDirection"));
                }
            }
        }
        public Dictionary<string, string> FromNamespaces { get; set; }
        private Guid fromSetting;
        public Guid FromSetting
        {
            get
            {
                return fromSetting;
            }
            set
            {
                fromSetting = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("FromSetting"));
                }
            }
        }
        public DatabaseSettingParameter Clone()
        {
            // The copy is shallow. The clone shares the FromNamespaces dictionary with the
            // original and keeps the same PropertyChanged subscribers.
            return (DatabaseSettingParameter)MemberwiseClone();
        }
        public int CompareTo(DatabaseSettingParameter other)
        {
            // A null other places this instance after it. Otherwise names are compared with
            // culture-sensitive string ordering, so sorting a list orders parameters by Name.
            if (other == null)
                return 1;
            return this.Name.CompareTo(other.Name);
        }

        public int Start { get; set; }
        public int End { get; set; }
        public Encodings Encoding { get; set; }
        public string Format { get; set; }
        public bool hasFormat
        {
            get
            {
                // True for any non-empty Format; null and "" both give false.
                return !string.IsNullOrEmpty(this.Format);
            }
        }
        public bool IsActivityBinding { get; set; }
        public TextFormats TextFormat { get; set; }
        public Truncation Truncation { get; set; }
        /// <summary>
        /// Starts at 50, unlike the other numeric options, which start at 0.
        /// </summary>
        public int TruncationLength { get; set; } = 50;
        public int PaddingLength { get; set; }
        public string Replace { get; set; }
        public string ReplaceWith { get; set; }
        public string Remove { get; set; }
        public string Lookup { get; set; }
    }

    [Serializable]
    public class DatabaseSenderSetting : SenderWithResponseSetting, ISenderWithResponseSetting, ISenderSetting, IFunctionWithMessageSetting, IDatabaseSenderSetting
    {
        /// <summary>
        /// The defaults are an empty connection string, SQL messages, CSV responses, no available
        /// response and an empty, non-null parameter list.
        /// </summary>
        public DatabaseSenderSetting() : base()
        {
            ConnectionString = "";
            MessageType = MessageTypes.SQL;
            ResponseMessageType = MessageTypes.CSV;
            ResponseNotAvailable = true;
            Parameters = new List<DatabaseSettingParameter>();
        }

        /// <summary>
        /// Passes straight through to the base; the override adds a DefaultValue(true) attribute
        /// that matches the constructor.
        /// </summary>
        [DefaultValue(true)]
        public override bool ResponseNotAvailable
        {
            get
            {
                return base.ResponseNotAvailable;
            }

            set
            {
                base.ResponseNotAvailable = value;
            }
        }


        public override string SettingDialogType
        {
            get
            {
                return "DravaZo.Dialogs.EditDatabaseSenderSetting";
            }
        }
        public override string FunctionProviderType
        {
            get
            {
                return "DravaZo.Functions.Senders.DatabaseSender";
            }
        }
        /// <summary>
        /// Both DifferentResponseMessageType and InboundMessageNotAvailable are fixed to true for
        /// this sender.
        /// </summary>
        public override bool DifferentResponseMessageType
        {
            get
            {
                return true;
            }
        }
        public override bool InboundMessageNotAvailable
        {
            get
            {
                return true;
            }
        }

        public string ConnectionString { get; set; }

        public override string Details
        {
            get { return "Database Query"; }
        }
        public override string ConnectionTypeName
        {
            get { return "Database Sender"; }
        }
        public ReturnResponsePriority ReponsePriority { get; set; }
        public DataProviders DataProvider { get; set; }
        public List<DatabaseSettingParameter> Parameters { get; set; }
        public override void SwapActivityIds(Dictionary<Guid, Guid> oldAndNewGuidDictionary)
        {
            // A null Parameters list is skipped. Each parameter's FromSetting is remapped first,
            // then MessageTemplate, and last the base remapping runs.
            if (Parameters != null)
            {
                foreach (DatabaseSettingParameter parameter in Parameters)
                {
                    parameter.FromSetting = FunctionHelpers.ReplaceActivity(parameter.FromSetting, oldAndNewGuidDictionary);
                }
            }

            MessageTemplate = DravaZo.Functions.FunctionHelpers.ReplaceActivity(MessageTemplate, oldAndNewGuidDictionary);
            
            

            base.SwapActivityIds(oldAndNewGuidDictionary);
        }
    }
}
