/*
 * Wraps HL7 v2 text in a lazily parsed Message. It offers path-based reads and writes, segment
 * queries, additions and removals, and acknowledgement replies. The parsed message, its MSH
 * segment and the MSH-10 message id are each built on first use and then reused. Replies take a
 * fresh parse of the current text, swap the sender and receiver fields in its MSH, set the type to
 * ACK, and append an MSA segment with AA, AE or AR. Value accessors HL7-encode and decode, while
 * structure accessors use raw text.
 */
using DravaZo;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.Integrations;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using DravaZo.Workflow.MessageTypeOptions;

namespace DravaZo.Functions
{
    [DebuggerDisplay("{DebuggerDisplay,nq}")]
    [DebuggerTypeProxy(typeof(HL7MessageDebuggingProxy))]
    public class HL7V2MessageType : FunctionMessage, IHL7Message
    {
        public HL7V2MessageType(string text, IMessageTypeOptions messageTypeOptions) : base(text, messageTypeOptions)
        { }

        /// <summary>
        /// Backs the DebuggerDisplay attribute. It forces a full load and shows the message id, the
        /// MSH-9 text and the message type description.
        /// </summary>
        private string DebuggerDisplay
        {
            get
            {
                Message.Load();
                return MessageId + ", " + GetPart("MSH-9").Text + " - " + Message.MessageTypeDescription;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] // Suppress visualization of this field in the debugger
        private Message _hl7Message;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] // Suppress visualization of this field in the debugger
        private Segment _msh;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] // Suppress visualization of this field in the debugger
        private Segment _ackmsh;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] // Suppress visualization of this field in the debugger
        private string _messageId;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Message Message 
        { 
            get 
            {
                // Parsing is deferred to the first access and the result is reused. _text is read
                // only here, so later edits go through the Message object.
                if (_hl7Message == null)
                {
                    _hl7Message = new Message(_text, false);
                }
                return _hl7Message; 
            } 
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Segment MSH
        {
            get
            {
                if (_msh == null)
                {
                    // Cached once found. If the text has no MSH segment, this stays null and is
                    // searched again on each access, and IsWellFormed reports false.
                    _msh = Message.GetPart(new PathSplitter(SegmentsEnum.MSH)) as Segment;
                }
                return _msh; 
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Segment ACKMSH
        {
            get
            {
                if (_ackmsh == null)
                {
                    // The current message is reparsed from its string form, so swapping fields in
                    // this copy leaves the inbound message's own MSH untouched.
                    var cloneMessage = new Message(Message.ToString(), false);
                    _ackmsh = cloneMessage.GetPart(new PathSplitter(SegmentsEnum.MSH)) as Segment;
                }
                return _ackmsh;
            }
        }

        public string MessageId
        {
            get
            {
                // MSH-10 is read on first access, and that same string is returned afterwards even
                // if the message text later changes.
                if (_messageId == null)
                {
                    _messageId = Message.GetPartText(new PathSplitter("MSH", 10));
                }
                return _messageId;

            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override bool IsWellFormed { get { return MSH != null;  } }

        public override IMessage GenerateRejectMessage(IReceiverWithResponseSetting setting)
        {
            return GenerateRejectMessage(setting.RejectMessage);
        }

        public override IMessage GenerateRejectMessage(string rejectMessage)
        {
            var currentMSH = ProcessMSHForACK(ACKMSH);
            return new HL7V2MessageType(currentMSH.ToString() + "\rMSA|AR|" + MessageId + "|" + rejectMessage, MessageTypeOptions);
        }

        public override IMessage GenerateErrorMessage(string errorMessage)
        {
            var currentMSH = ProcessMSHForACK(ACKMSH);
            // Only the text after the last CRLF is kept, so "Error preparing to start Workflow:"
            // followed by two CRLFs and "Timeout" becomes "Timeout". Text without a CRLF is used
            // whole.
            if (errorMessage != null)
            {
                var lastPos = errorMessage.LastIndexOf("\r\n");
                if (lastPos > -1)
                {
                    errorMessage = errorMessage.Substring(lastPos + 2);
                }
            }
            return new HL7V2MessageType(currentMSH.ToString() + "\rMSA|AE|" + MessageId + "|" + errorMessage, MessageTypeOptions);
        }

        public override IMessage GenerateErrorMessage(IReceiverWithResponseSetting setting)
        {
            // Without an MSH there is no header to swap, so a fixed ACK is built instead. It
            // carries the current time as yyyyMMddHHmmss, an AE acknowledgment, and an ERR segment
            // describing the text's length or emptiness.
            if (!IsWellFormed)
            {
                // The ErrorMessage usually has some form of useful information, but this is not the case when the message doesn't have an MSH
                string text = "Message is null";
                if (Message != null)
                {
                    if (Message.Text != null)
                    {
                        Log.Instance.Debug(string.Format("Could not find MSH segment in message - Message is {0} chars long. '{1}'", Message.Text.Length, Message.Text));
                        if (Message.Text.Length > 0)
                        {
                            text = string.Format("Message is {0} chars long.", Message.Text.Length);
                            string characters = "";
                            // Each character is logged as its numeric code followed by a comma, so
                            // text "AB" logs as "65,66,", which makes invisible characters
                            // visible.
                            foreach (char character in Message.Text.ToCharArray())
                            {
                                characters = characters + (int)character + ",";
                            }
                            Log.Instance.Debug("Could not find MSH segment in message - the characters are " + characters);
                        }
                        else
                        {
                            text = "Message is Empty";
                        }
                    }
                    else
                    {
                        Log.Instance.Debug("Could not find MSH segment in message - Message.Text is null");
                        text = "Message.Text is null";
                    }
                }
                return new HL7V2MessageType("MSH|^~\\&|||||" + string.Format("{0:yyyyMMddHHmmss}", DateTime.Now) + "||ACK^000|||2.1\rMSA|AE|MSGID12349876\rERR| Could not find MSH segment in message. " + text, MessageTypeOptions);
            }
            else
                return GenerateErrorMessage(setting.ErrorMessage);
        }

        public override IMessage GenerateAcceptMessage(IReceiverWithResponseSetting setting)
        {
            var currentMSH = ProcessMSHForACK(ACKMSH);
            return new HL7V2MessageType(currentMSH.ToString() +  "\rMSA|AA|" + MessageId, MessageTypeOptions);
        }

        private Segment ProcessMSHForACK(Segment msh)
        {
            if (msh == null)
            {
                throw new Exception("Cannot generate response HL7 message because the inbound message doesn't have a MSH segment.");
            }
            // MSH-3 and MSH-4 are read before being overwritten, so the originals survive the
            // swap. For example, MSH-3 "LAB" and MSH-5 "EMR" come out as MSH-3 "EMR" and MSH-5
            // "LAB", and MSH-4 and MSH-6 swap the same way. Absent fields are skipped.
            var sendingApplication = msh.GetPartText(new PathSplitter("MSH", 3));
            var sendingFacility = msh.GetPartText(new PathSplitter("MSH", 4));

            var part = msh.GetPart(new PathSplitter("MSH", 3));
            if (part != null) part.Text = msh.GetPartText(new PathSplitter("MSH", 5));
            
            part = msh.GetPart(new PathSplitter("MSH", 4));
            if (part != null) part.Text = msh.GetPartText(new PathSplitter("MSH", 6));

            part = msh.GetPart(new PathSplitter("MSH", 5));
            if (part != null) part.Text = sendingApplication;

            part = msh.GetPart(new PathSplitter("MSH", 6));
            if (part != null) part.Text = sendingFacility;

            // Components one and three of MSH-9 are both set to ACK, so the reply's type reads ACK
            // whatever the inbound event was.
            part = msh.GetPart(new PathSplitter("MSH", 9, 1));
            if (part != null) part.Text = "ACK";

            part = msh.GetPart(new PathSplitter("MSH", 9, 3));
            if (part != null) part.Text = "ACK";

            // The swapped copy serves one reply only; the next reply copies the inbound header again.
            _ackmsh = null;
            return msh;
        }

        public override void Dispose()
        {
            base.Dispose();
            // The parsed message is disposed only if it was created, so disposing never forces a
            // parse.
            if (_hl7Message != null)
                _hl7Message.Dispose();
        }

        public override string GetValueAtPath(string path)
        {
            // Reads the raw text at the path and HL7-decodes it. This is the counterpart of
            // SetValueAtPath, which encodes before writing.
            return Helpers.HL7Decode(GetStructureAtPath(path));
        }

        public string GetStructureAtPath(string path)
        {
            var pathsplitter = new DravaZo.PathSplitter(path, true);
            return Message.GetPartText(pathsplitter);
        }

        public override void SetValueAtPath(string toPath, string fromValue)
        {
            fromValue = Helpers.HL7Encode(fromValue);

            SetStructureAtPath(toPath, fromValue);
        }


        public override void SetStructureAtPath(string toPath, string fromValue)
        {
            var pathsplitter = new DravaZo.PathSplitter(toPath, true);

            if(fromValue == null)
            {
                fromValue = string.Empty;
            }

            var part = Message.GetPart(pathsplitter);
            
            // A missing part is created holding the value. For paths ending at a segment or
            // segment index, the created part is not written to again below.
            if (part == null)
            {
                part = Message.CreatePart(pathsplitter, fromValue);
                if (pathsplitter.PathTerminationPoint == PathTypes.SegmentIndex || pathsplitter.PathTerminationPoint == PathTypes.Segment)
                    part = null;
            }
            else
            {
                if (pathsplitter.PathTerminationPoint == PathTypes.Field) 
                {
                    var field = part as DravaZo.Field;
                    // For a repeated field, the related repeats returned by GetRelatedRepeatFields
                    // are removed from the parent segment's fields before the new value is set.
                    if (field != null && field.IsFieldRepeated)
                    {
                        foreach (var relatedField in field.GetRelatedRepeatFields(true))
                        {
                            ((Segment)field.Parent).Fields.Remove(relatedField);
                        }
                    } 
                }
            }

            if (part != null)
            {
                // The part's text is set, the part is reparsed, and then the parent's text is
                // rebuilt from it.
                part.SetTextQuietly(fromValue);
                part.Reload();
                part.RebuildParentTextQuietly();
            }
        }

        public override string Text
        {
            get
            {
                // Reads from the parsed Message, forcing a parse on first access, rather than from
                // the stored constructor text.
                return Message.Text;
            }
        }

        public override MessageTypes MessageType
        {
            get { return MessageTypes.HL7V2; }
        }

        public override IMessageTypeOptions MessageTypeOptions
        {
            get { return _messageTypeOptions; }
        }

        public IHL7Segments GetSegments()
        {
            Message.Load();
            return new Segments(Message.Segments.Values);
        }

        public IHL7Segments GetSegments(string header)
        {
            if (header == null)
            {
                return GetSegments();
            }
            // A null header returns every segment. Any other header must be exactly three
            // characters, such as OBX, and is compared exactly with each segment's header.
            if (header.Length != 3)
            {
                throw new ArgumentException("The header must be three letters long. e.g. OBX.");
            }
            Message.Load();
            return new Segments(Message.Segments.Values.Where(segment => segment.Header == header));
        }

        public void AddSegment(IHL7Segment segment)
        {
            AddSegment(((IHL7Part)segment).Text);
        }

        public void AddSegment(string segment)
        {
            if (string.IsNullOrWhiteSpace(segment))
            {
                return;
            }
            // Surrounding whitespace and trailing CR/LF are trimmed, so a single CR separates the
            // old last segment from the appended one. Blank input is ignored.
            var sb = new StringBuilder(Message.Text.Trim().TrimEnd(new char[] { '\r', '\n' }));
            sb.Append("\r");
            sb.Append(segment);
            Message.SetTextQuietly(sb.ToString());
            Reload();
        }

        public IHL7Segment GetSegment(string locationCode)
        {
            return Message.GetPart(new PathSplitter(locationCode)) as IHL7Segment;
        }

        public IHL7Part GetPart(string path)
        {
            return Message.GetPart(new PathSplitter(path)) as IHL7Part;
        }

        public void RemoveSegment(IHL7Segment segment)
        {
            // Segments are keyed by path, so the segment's path removes it. The text is then
            // rebuilt from the remaining parts.
            Message.Segments.Remove(segment.GetPath());
            ReloadFromInternalMessageParts();
        }

        internal void Reload()
        {
            // Only Reload if not updating
            if (Message.BeginUpdateCount < 1)
            {
                Message.Reload();
            }
        }

        internal void ReloadFromInternalMessageParts()
        {
            // The text is regenerated from the parsed parts first, so structural edits such as
            // removed segments reach the text even when the reparse is deferred.
            Message.SetTextQuietly(Message.ToString());
            // Only Reload if not updating
            if (Message.BeginUpdateCount < 1)
            {
                Message.Reload();
            }
        }

        public void BeginUpdate()
        {
            Message.BeginUpdate();
        }

        public void EndUpdate()
        {
            Message.EndUpdate();
        }

        protected override void SetText(string text)
        {
            // Unlike the IHL7Part version below, this reload ignores BeginUpdateCount, so text set
            // through ProcessVariables is always reparsed at once.
            Message.SetTextQuietly(text);
            Message.Reload();
        }

        void IHL7Part.SetText(string text)
        {
            Message.SetTextQuietly(text);
            Reload();
        }
    }
}
