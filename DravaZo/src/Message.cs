using DravaZo.HL7Descriptions;
using DravaZo.MessageHighlighters;
using DravaZo.Workflow;
using DravaZo.Workflow.Properties;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using static DravaZo.StringExtensions;

namespace DravaZo
{
    /// <summary>
    /// Message.  This will be what we make other stuff from
    /// </summary>
    public class Message : BasePart, IComparable, IComparer, IEquatable<Message>, IDisposable, IDocumentManagerMessage
    {
        private int currentPointer;
        private FastHL7Messages fastHL7Messages;

        public int FastMessagePointer { get; set; } = -1;

        /// <summary>
        /// Lazy constructor: no text is parsed until LoadMessageFromPointer runs.
        /// </summary>
        public Message(int currentPointer, FastHL7Messages fastHL7Messages)
        {
            IsPointerLoaded = false;
            this.currentPointer = currentPointer;
            this.fastHL7Messages = fastHL7Messages;
        }

        private bool IsPointerLoaded = true;

        /// <summary>
        /// Constructs a new instance of the Message class.
        /// </summary>
        /// <param name="text"></param>
        public Message(string text, bool isShown, int internalId) : this(text, isShown)
        {
            InternalID = internalId;
        }

        private bool IsShown;

        /// <summary>
        /// Constructs a new instance of the Message class.
        /// </summary>
        /// <param name="text"></param>
        public Message(string text, bool isShown) : base(text, null, "", 0, 0, null)
        {
            IsShown = isShown;
            Load();
        }

        /// <summary>
        /// Loads the message text from the message store the first time it is needed
        /// </summary>
        public void LoadMessageFromPointer()
        {
            if (!IsPointerLoaded)
            {
                IsPointerLoaded = true;
                Initialize(fastHL7Messages.GetMessageText(currentPointer), null, "", 0, 0, null);
                InternalID = currentPointer;
                Reload();
            }
        }

        /// <summary>
        /// Sets the message.  Loads the Message and also forces a reload of the message
        /// </summary>
        /// <param name="text"></param>
        public void SetMessage(string text)
        {
            SetText(text);
            Reload();
        }

        /// <summary>
        /// Loads and Reloads the message
        /// </summary>
        public override void Reload()
        {
            // Reloading is held off while an update batch is open; EndUpdate performs the one
            // reload when the count falls back to zero.
            if (this.BeginUpdateCount > 0) { return; }

            // The header is parsed first because it sets the separators, version and description
            // manager that the base reload and segment building use.
            Header = GetMessageHeader(Text);

            ActualSegmentSeperator = "\r";

            base.Reload();

            // Validation and the message story are built only for shown messages, because they are
            // used only for display.
            if (IsShown)
            {
                ValidationResults = ValidationManager.Instance.GetValidationResults(this);
                UpdateMessageStory();
            }
            RaiseAllSegmentsChanged();

            Reloaded?.Invoke(this, null);
        }

        /// <summary>
        /// Gets whether the message is shown
        /// </summary>
        /// <returns></returns>
        public bool GetIsShown()
        {
            return IsShown;
        }

        private string header = "";

        /// <summary>
        /// Gets or sets the header of the message (MSH segment).
        /// </summary>
        public string Header
        {
            get
            {
                return header;
            }
            set
            {
                header = value;
                RaisePropertyChanged("Header");
            }
        }

        /// <summary>
        /// Occurs just as the Reload completes to let the client know that they need to reload the SegmentsListView
        /// </summary>
        public event EventHandler Reloaded;

        /// <summary>
        /// Occurs when whe message has been loaded into a Parts structure
        /// </summary>
        protected override void LoadChildParts()
        {
            Segments = GetSegments(this);
            ChildParts = Segments.Values.Cast<BasePart>().ToList();
        }

        /// <summary>
        /// Segments in the message
        /// </summary>
        public Dictionary<string, Segment> Segments { get; private set; }

        /// <summary>
        /// Occurs when some text has been updated in the message
        /// </summary>
        public event TextUpdatedEventHandler TextUpdated;

        /// <summary>
        /// Gets the Currently selected segment
        /// </summary>
        public Segment CurrentSegment { get { return (Segment)CurrentChildPart; } }

        /// <summary>
        /// Gets the path of the current selection, or the header when nothing is selected
        /// </summary>
        /// <returns></returns>
        public override string GetCurrentPath()
        {
            if (CurrentChildPart != null)
            {
                return CurrentChildPart.GetCurrentPath();
            }
            return Header;
        }

        private string messageType = "";

        /// <summary>
        /// Gets or sets the message type
        /// </summary>
        public string MessageType
        {
            get
            {
                return messageType;
            }
            set
            {
                messageType = value;
                RaisePropertyChanged("MessageType");
            }
        }

        private string currentSegmentDescriptionProperty = "";

        /// <summary>
        /// Gets or sets the description for the current segment
        /// </summary>
        public string CurrentSegmentDescription
        {
            get
            {
                return currentSegmentDescriptionProperty;
            }
            set
            {
                // An empty description is shown as "Unknown Segment".
                if (value == "")
                {
                    value = "Unknown Segment";
                }
                currentSegmentDescriptionProperty = value;
                RaisePropertyChanged("CurrentSegmentDescription");
            }
        }

        private string currentSegmentDocumentation = "";

        /// <summary>
        /// Gets or sets the documentation for the current segment
        /// </summary>
        public string CurrentSegmentDocumentation
        {
            get
            {
                return currentSegmentDocumentation;
            }
            set
            {
                if (value == "")
                {
                    value = "Unknown Segment";
                }
                currentSegmentDocumentation = value;
                RaisePropertyChanged("CurrentSegmentDocumentation");
            }
        }

        /// <summary>
        /// Gets the message type description.
        /// </summary>
        public string MessageTypeDescription
        {
            get
            {
                if (DescriptionManager != null)
                {
                    return DescriptionManager.GetMessageTypeDescription(this);
                }
                else
                {
                    return MessageType;
                }
            }
        }

        /// <summary>
        /// Gets the message type description with additional information for the list on the Messages tab
        /// </summary>
        public string MessageTypeDescriptionForMessagesList
        {
            get
            {
                // The list text depends on a setting: patient identifier and name, control ID, or
                // the message type description.
                if (Settings.Default.MessageListDescriptionField == "Patient")
                {
                    //Populate the list with additional info
                    string mrn = GetPartNiceText(new PathSplitter(SegmentsEnum.PID, 3, 1));
                    // Falls back to PID-2 when PID-3 is empty.
                    if (string.IsNullOrEmpty(mrn)) { mrn = GetPartNiceText(new PathSplitter(SegmentsEnum.PID, 2, 1)); }

                    string patientName = GetPartNiceText(new PathSplitter(SegmentsEnum.PID, 5, 1)) + ", " + GetPartNiceText(new PathSplitter(SegmentsEnum.PID, 5, 2));
                    if (!string.IsNullOrEmpty(mrn))
                    {
                        patientName = "(" + mrn + ") " + patientName;
                    }

                    return patientName;
                }
                else if (Settings.Default.MessageListDescriptionField == "ControlId")
                {
                    return GetPartText(new PathSplitter(SegmentsEnum.MSH, 10, 1));
                }
                else
                {
                    return MessageTypeDescription;
                }
            }
        }

        /// <summary>
        /// Occurs when a message has been updated
        /// </summary>
        public event EventHandler DescriptionManagerUpdated;

        /// <summary>
        /// Gets the outline of the message for the messagetooltip
        /// </summary>
        public string GetMessageStory
        {
            get
            {
                // The story is built on demand when it is empty, for messages that are not shown
                // and so do not build it during reload.
                if (string.IsNullOrEmpty(MessageStory))
                {
                    UpdateMessageStory();
                }
                return MessageStory;
            }
        }

        /// <summary>
        /// Creates a part within the message
        /// </summary>
        /// <param name="path"></param>
        /// <param name="fromValue"></param>
        /// <returns></returns>
        internal BasePart CreatePart(PathSplitter path, string fromValue)
        {
            if (path.IsInvalidBecauseOfError || !path.IsValid)
            {
                throw new Exception("Invalid HL7 Path.  " + path.InvalidReason);
            }

            // Appends a new segment to the end of the text. For an index beyond the current count,
            // empty placeholder segments are added first, so OBX[3] with one OBX adds one
            // placeholder and then the new segment.
            if (path.PathTerminationPoint == PathTypes.SegmentIndex || path.PathTerminationPoint == PathTypes.Segment)
            {
                int segmentIndex = path.SegmentIndexInt;
                if (segmentIndex > 1)
                {
                    //Create multiple if there are multiple, like so:  OBX|[3] will add two more OBX segments
                    int preCount = Segments.Count(x => x.Key.StartsWith(path.Segment, StringComparison.Ordinal));

                    if (preCount + 1 < segmentIndex)
                    {
                        StringBuilder createSegments = new StringBuilder(this.Text);
                        for (int i = 0; i < segmentIndex - (preCount + 1); i++)
                        {
                            createSegments.Append("\r" + path.Segment + Message.FieldSeperator + Message.FieldSeperator);
                        }
                        //No other option than to update the text directly
                        SetTextQuietly(createSegments.ToString());
                    }
                }

                //No other option than to update the text directly
                SetTextQuietly(Text + "\r" + fromValue);
                Reload();

                // Relies on the dictionary keeping insertion order, so the last value is the
                // segment just appended.
                return Segments.Values.Last();
            }

            if (path.PathTerminationPoint == PathTypes.FieldRepeatIndex)
            {
                //Create the field repeat
                PathSplitter p = new PathSplitter(path.ToFieldTerminatingPath());
                var createAtField = GetPart(p); //Will be part of segment, make a field

                if (createAtField == null)
                {
                    createAtField = CreatePart(p, p.Field);
                    createAtField.Load();
                }

                // Counts the existing repeats of the field, plus one for the new one.
                int repeats = ((Field)createAtField).GetRelatedRepeatField().Count;
                repeats++;

                if (repeats > 1)
                {
                    p = new PathSplitter(p + "[" + repeats + "]");
                    createAtField = GetPart(p);
                }
                // Adds repeat separators until the requested repeat exists. With 1 repeat and a
                // request for [3], repeats is 2 and 1 separator is added.
                string padding = "".PadRight(((path.FieldRepeatIndexInt) - repeats), Convert.ToChar(Message.FieldRepeatSeperator));
                createAtField.SetTextQuietly(createAtField.Text + padding);
                createAtField.Reload();
                // The field text was changed quietly, so the parent segment text is rebuilt from
                // it and reloaded to re-split the field.
                createAtField.RebuildParentTextQuietly();
                createAtField.Parent.Reload();
                return GetPart(path);
            }


            if (path.PathTerminationPoint == PathTypes.Component)
            {
                BasePart createComponentAt = null;
                if (string.IsNullOrEmpty(path.FieldRepeatIndex))
                {
                    PathSplitter pathOfFieldToComponent = new PathSplitter(path.ToFieldTerminatingPath());
                    createComponentAt = GetPart(pathOfFieldToComponent);
                    if (createComponentAt == null)
                    {
                        createComponentAt = CreatePart(pathOfFieldToComponent, pathOfFieldToComponent.Field);
                        if (createComponentAt == null)
                        {
                            throw new Exception(string.Format("Couldn't add Component to ComponentPath {0} at Field {1}", pathOfFieldToComponent, pathOfFieldToComponent.Field));
                        }

                        createComponentAt.Load();
                    }
                }
                else
                {
                    PathSplitter pathOfFieldRepeatIndexToComponent = new PathSplitter(path.ToFieldRepeatIndexTerminatingPath());
                    createComponentAt = GetPart(pathOfFieldRepeatIndexToComponent);
                    if (createComponentAt == null)
                    {
                        createComponentAt = CreatePart(pathOfFieldRepeatIndexToComponent, pathOfFieldRepeatIndexToComponent.FieldRepeatIndex);
                        if (createComponentAt == null)
                        {
                            throw new Exception(string.Format("Couldn't add repeat field to fieldPath {0} at index {1}", pathOfFieldRepeatIndexToComponent, pathOfFieldRepeatIndexToComponent.FieldRepeatIndex));
                        }

                        createComponentAt.Load();
                    }
                }

                // An empty part still counts as one component, so a request for component 3 adds 2
                // separators rather than 3.
                int numberOfComponents = createComponentAt.ChildParts.Count;
                if (numberOfComponents == 0)
                {
                    numberOfComponents = 1;
                }
                string padding = "".PadRight(int.Parse(path.Component) - numberOfComponents, Convert.ToChar(Message.ComponentSeperator));
                createComponentAt.SetTextQuietly(createComponentAt.Text + padding);
                createComponentAt.Reload();

                return GetPart(path);
            }

            if (path.PathTerminationPoint == PathTypes.SubComponent)
            {
                PathSplitter pathOfComponentToSubComponent = new PathSplitter(path.ToComponentTerminatingPath());
                var createSubComponentAt = GetPart(pathOfComponentToSubComponent);
                if (createSubComponentAt == null)
                {
                    createSubComponentAt = CreatePart(pathOfComponentToSubComponent, pathOfComponentToSubComponent.Component);
                    createSubComponentAt.Load();
                }

                // When the component resolved to the whole field, a component separator is added
                // first so the new sub-components do not extend the last component.
                if (createSubComponentAt is Field)
                {
                    //Need the seperators between a new field and the component otherwise we overwrite the last component!
                    createSubComponentAt.SetTextQuietly(createSubComponentAt.Text + "^");
                }

                int numberOfSubComponents = createSubComponentAt.ChildParts.Count;
                if (numberOfSubComponents == 0)
                {
                    numberOfSubComponents = 1;
                }

                string padding = "".PadRight(int.Parse(path.SubComponent) - numberOfSubComponents, Convert.ToChar(Message.SubComponentSeperator));
                createSubComponentAt.SetTextQuietly(createSubComponentAt.Text + padding);
                createSubComponentAt.Reload();

                return GetPart(path);
            }

            if (path.PathTerminationPoint == PathTypes.Field)
            {
                PathSplitter pathOfSegmentIndexToField = new PathSplitter(path.ToSegmentIndexTerminatingPath(), true);
                var createFieldAt = GetPart(pathOfSegmentIndexToField);
                if (createFieldAt == null)
                {
                    createFieldAt = CreatePart(pathOfSegmentIndexToField, pathOfSegmentIndexToField.Segment);
                    createFieldAt.Load();
                }



                // Pads from the last existing field. With the last field at index 4 and field 7
                // requested, 2 separators are added.
                string padding = "".PadRight(
                    int.Parse(path.Field) - (createFieldAt.ChildParts[createFieldAt.ChildParts.Count - 1].Index + 1), Convert.ToChar(Message.FieldSeperator));

                createFieldAt.SetTextQuietly(createFieldAt.Text + padding);
                createFieldAt.Reload();

                return GetPart(path);
            }

            return null;
        }

        private bool isValidProperty = true;

        private int internalID;
        /// <summary>
        /// Gets or sets the "temporary" ID - used for rendering
        /// </summary>
        public int InternalID
        {
            get 
            {
                this.LoadMessageFromPointer();
                return internalID; 
            }
            set
            {
                internalID = value;
            }
        }

        /// <summary>
        /// True if the Message is valid
        /// </summary>
        public bool IsValid
        {
            get
            {
                return isValidProperty;
            }
            set
            {
                isValidProperty = value;
                RaisePropertyChanged("IsValid");
            }
        }

        /// <summary>
        /// Gets the unknown region name
        /// </summary>
        /// <returns></returns>
        public override string GetDescriptionName()
        {
            return "";
        }

        /// <summary>
        /// Sets the currently selected character to the given location.
        /// </summary>
        /// <param name="location"> Location clicked in the message. </param>
        /// <param name="lineNumber"> The line number. </param>
        public void SetCurrentLocation(int location, int lineNumber)
        {
            // Text lines are counted with blank lines included, but ChildParts contains no blank
            // lines, so the line number is reduced by the blank lines before it.
            if (!IsLoaded) { Load(); }

            //Need to this because segments can be blank, and we need to ignore the blank ones
            int blankSegmentsEncountered = 0;

            string[] segments = SplitMessageIntoSegment(Text);

            for (int i = 0; i < lineNumber; i++)
            {
                if (string.IsNullOrWhiteSpace(segments[i]))
                {
                    blankSegmentsEncountered++;

                    // A click on a blank line clears the selection instead of choosing a segment.
                    if (i == lineNumber - 1) //If we've got the blank segment we want
                    {
                        CursorLocation = location;
                        CurrentChildPart = null; //This triggers the UpdateDescriptionManager!
                        UpdateDescriptionManager();
                        return;
                    }
                }
            }
            lineNumber -= blankSegmentsEncountered;

            CursorLocation = location;

            if (ChildParts != null && ChildParts.Count > 0)
            {
                // A line number beyond the last segment leaves the current selection as it was.
                if (lineNumber - 1 < ChildParts.Count)
                {
                    Segment partToBeLocatedIn = (Segment)ChildParts[lineNumber - 1];
                    // Converts the location so it is relative to the segment's first non-space
                    // character.
                    location -= partToBeLocatedIn.FirstNonSpaceCharacter;
                    partToBeLocatedIn.SetCurrentLocation(location);

                    if (CurrentChildPart != partToBeLocatedIn)
                    {
                        CurrentChildPart = partToBeLocatedIn;
                    }
                }
            }

            UpdateDescriptionManager();
            RaiseCurrentPartChanged();
        }

        /// <summary>
        /// Gets or sets a value indicating whether or not we are just trying to get a genuine value for a field, 
        /// stops us from returning <code>Field.ToString()</code> which would replace the blank values
        /// in the field with our own description for it
        /// </summary>
        public bool PopulatingDataTableForField { get; set; }

        /// <summary>
        /// Sets this Message as the current message
        /// </summary>
        public override void SetAsCurrentItem()
        {
            UpdateDescriptionManager();
        }

        /// <summary>
        /// Updates the description manager with the new selected property
        /// </summary>
        public void UpdateDescriptionManager()
        {
            this.Message.DescriptionManager.UpdateCurrent(this.Message);

            DescriptionManagerUpdated?.Invoke(this, null);
        }

        /// <summary>
        /// Gets the string version of the message
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            if (Segments == null)
            {
                return "Empty Message";
            }

            foreach (KeyValuePair<string, Segment> s in Segments)
            {
                sb.Append(s.Value.ToString());
                sb.Append(ActualSegmentSeperator);
            }

            return sb.ToString();
        }

        /// <summary>
        /// The actual segment seperator is the <code>\r</code>
        /// </summary>
        public string ActualSegmentSeperator = "\r";

        /// <summary>
        /// Gets the message header.  This is the MSH segment
        /// </summary>
        /// <param name="message"> The message. </param>
        /// <returns> The message header. </returns>
        public string GetMessageHeader(string message)
        {
            var lines = message.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            foreach (string s in lines)
            {
                string st = s.Trim();

                // Only the first line beginning with MSH is used. The character right after "MSH"
                // is the field separator.
                if (st.ToUpper().StartsWith("MSH", StringComparison.Ordinal))
                {
                    if (st.Length > 3)
                    {
                        fieldSeperator = st.Substring(3, 1);
                    }

                    Segment messageMSH = new Segment(s, this, "MSH", 0, 0, 0, null);
                    string[] mshFields = messageMSH.SplitSegmentIntoFields(s);

                    if (mshFields.Length > 1)
                    {
                        // MSH-1 holds the encoding characters, in the order component, repeat,
                        // escape, sub-component.
                        SetSeperators(mshFields[1]);
                    }

                    if (mshFields.Length > 8)
                    {
                        this.MessageType = mshFields[8];
                    }

                    if (mshFields.Length > 11)
                    {
                        // The description manager is replaced only when the version actually
                        // changes, because creating one means moving the event subscription.
                        if (this.HL7Version != mshFields[11])
                        {
                            HL7Version = mshFields[11];
                            CreateNewDescriptionManager(this.HL7Version);
                            RaiseDescriptionManagerChanged();
                        }
                    }

                    // Without a version in the header, or without an MSH segment, version 2.5.1
                    // descriptions are used as the default.
                    if (DescriptionManager == null)
                    {
                        CreateNewDescriptionManager("2.5.1");
                    }

                    return s;
                }
            }

            if (DescriptionManager == null)
            {
                CreateNewDescriptionManager("2.5.1");
            }

            return "";
        }

        /// <summary>
        /// Detaches the old manager's event before replacing it, so that a manager this message no
        /// longer uses cannot keep raising events through it. Only shown messages subscribe.
        /// </summary>
        private void CreateNewDescriptionManager(string version)
        {
            if (DescriptionManager != null)
            {
                DescriptionManager.DataTableUpdated -= DescriptionManager_DataTableUpdated;
            }
            DescriptionManager = DravaZo.HL7Descriptions.DescriptionManager.GetDescriptionManager(version);
            if (IsShown)
            {
                DescriptionManager.DataTableUpdated += DescriptionManager_DataTableUpdated;
            }
        }

        /// <summary>
        /// DescriptionManager_s the data table updated.
        /// </summary>
        /// <param name="sender"> The sender. </param>
        /// <param name="e"> The e. </param>
        private void DescriptionManager_DataTableUpdated(object sender, EventArgs e)
        {
            DataTableUpdated?.Invoke(sender, e);
        }

        /// <summary>
        /// Occurs when the loaded Datatable has been updated with more information for this message
        /// </summary>
        public event DataTableUpdatedEventHandler DataTableUpdated;

        /// <summary>
        /// Splits the message into segment.
        /// </summary>
        /// <param name="text"> The text. </param>
        /// <returns> The message split into segments. </returns>
        public string[] SplitMessageIntoSegment(string text)
        {
            return Split(text, this.SegmentSeperator);
        }

        /// <summary>
        /// Splits the message into segment.
        /// </summary>
        /// <param name="message"> The message. </param>
        /// <returns> The message split into segments. </returns>
        public string[] SplitMessageIntoSegment(Message message)
        {
            return this.SplitMessageIntoSegment(message.Text);
        }

        /// <summary>
        /// Splits out the segments from the text
        /// </summary>
        /// <param name="message"> The message. </param>
        /// <returns> The segments in the message. </returns>
        public Dictionary<string, Segment> GetSegments(Message message)
        {
            return this.GetSegments(message.Text);
        }

        /// <summary>
        /// Gets the segments.
        /// </summary>
        /// <param name="text"> The text. </param>
        /// <returns> The segments in the text. </returns>
        public Dictionary<string, Segment> GetSegments(string text)
        {
            var returnme = new Dictionary<string, Segment>();

            int startat = 0; //Start position
            int noOfSegments = 0;

            var textLines = StringExtensions.SplitLines(text);

            foreach (LineSplitEntry lineSplitEntry in textLines)
            {
                // The offset is advanced by the raw line length plus the break that ended it, for
                // every line, so the start positions match the text whatever the breaks are.
                var unmodifiedLength = lineSplitEntry.Line.Length + lineSplitEntry.Separator.Length;

                if (lineSplitEntry.Line.Length > 2)
                {
                    noOfSegments++;

                    // Guards against text that is really one huge unsplit blob or many pasted
                    // messages. The count covers only lines longer than two characters.
                    if (noOfSegments > 10000 && !SharedSettings.AllowHL7FilesWithMoreThan1000Lines)
                    {
                        throw new Exception("The HL7 message has " + noOfSegments.ToString() + " segments and we think that\'s a bit extreme.  We think you might have a faulty HL7 message, so this message is designed to help you find the problem.  If you are pasting multiple messages into the editor, use the paste button instead (It\'s on the tabs or Messages list). This will split up the messages. Otherwise, load it up in notepad++, turn on go to the menu View\\Show Symbol\\Show all characters, then make sure that you have a <cr> between each line.  If you\'re happy and just want this error to go away, then add a file called \'AllowHL7FilesWithMoreThan1000Lines.txt\' into the directory \'C:\\ProgramData\\Landario\\SharedSettings\' and set the text in the file to say \'true\'.  This warning won\'t show after that.");

                    }

                    var trimStartedLine = lineSplitEntry.Line.TrimStart();
                    var leadingWhitespace = lineSplitEntry.Line.Length - trimStartedLine.Length;

                    var trimmedLine = trimStartedLine.TrimEnd();

                    if (!trimmedLine.IsWhiteSpace() && trimmedLine.Length > 2)
                    {
                        int uniqueSegmentKey = 1; //We start with 1, if it's got a duplicate we'll add [] to it later to make it unique

                        // The key is the first three characters. Repeats become keys like "OBX[2]"
                        // and "OBX[3]", and the first stays "OBX", which GetSegment relies on.
                        string segmentKey = trimmedLine.Slice(0, 3).ToString();

                        //Find a unique segment key
                        while (returnme.ContainsKey(uniqueSegmentKey == 1 ? segmentKey : segmentKey + "[" + uniqueSegmentKey + "]"))
                        {
                            uniqueSegmentKey++;
                        }

                        if (uniqueSegmentKey > 1)
                        {
                            segmentKey = segmentKey + "[" + uniqueSegmentKey + "]";
                        }


                        // For messages that are not shown, existing Segment objects are
                        // re-initialised and reused under the same key rather than replaced.
                        if (!IsShown && Segments != null && Segments.ContainsKey(segmentKey))
                        {
                            var existingSegment = Segments[segmentKey];
                            existingSegment.IsLoaded = false;
                            existingSegment.Initialize(trimmedLine.ToString(), Message, segmentKey, 0, startat + leadingWhitespace, null);
                            returnme.Add(segmentKey, existingSegment);
                        }
                        else
                        {
                            Segment s = new Segment(trimmedLine.ToString(), this.Message, segmentKey, startat + leadingWhitespace, 0, leadingWhitespace, DescriptionManager.Segments.GetByName(trimmedLine.Slice(0, 3).ToString()));
                            returnme.Add(segmentKey, s);
                        }
                    }
                }
                startat += unmodifiedLength;
            }

            return returnme;
        }

        /// <summary>
        /// Gets the values without looking at the path's index number, will return all the results
        /// </summary>
        /// <param name="text"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public static List<string> GetValueWithoutIndexingIncludeRepeats(string text, PathSplitter path)
        {
            List<string> results = new List<string>();
            GetValueWithoutIndexing(text, path, ref results);
            return results;
        }

        /// <summary>
        /// Gets the value without indexing - only returns the first value in a repeat
        /// </summary>
        /// <param name="text"> Te text to split</param>
        /// <param name="path"> The path. </param>
        /// <returns> The value for the path </returns>
        public static string GetValueWithoutIndexing(string text, PathSplitter path)
        {
            List<string> results = null;
            return GetValueWithoutIndexing(text, path, ref results);
        }

        /// <summary>
        /// Gets the value without indexing
        /// includes repeats
        /// </summary>
        /// <param name="text"> The text to split </param>
        /// <param name="path"> The path. </param>
        /// <returns> The value for the path </returns>
        public static string GetValueWithoutIndexing(string text, PathSplitter path, ref List<string> repeatResults)
        {
            // Reads a value straight from the raw text without building parts. When repeatResults
            // is not null, every match is collected instead of returning the first one.
            int linesProcessed = 0;
            // Counts only the segments whose name matches the path, so a segment index of 2
            // selects the second segment with that name.
            int segmentCounter = 0; // e.g. set to 1 then the first PID
            int fieldRepeatCounter = 1;


            var pathSegmentSpan = path.Segment.AsSpan();

            if (path.PathTerminationPoint == PathTypes.None)
            {
                return null;
            }

            var textLines = StringExtensions.SplitLines(text);

            foreach (LineSplitEntry lineSplitEntry in textLines)
            {
                linesProcessed++;

                // Counts every line, blank lines included, so the limit here is on lines rather
                // than on segments. The limit is skipped when the shared setting allows large
                // files.
                if (linesProcessed > 10000 && !SharedSettings.AllowHL7FilesWithMoreThan1000Lines)
                {
                    throw new Exception("The HL7 message has " + linesProcessed.ToString() + " segments and we think that\'s a bit extreme.  We think you might have a faulty HL7 message, so this message is designed to help you find the problem.  If you are pasting multiple messages into the editor, use the paste button instead (It\'s on the tabs or Messages list). This will split up the messages. Otherwise, load it up in notepad++, turn on go to the menu View\\Show Symbol\\Show all characters, then make sure that you have a <cr> between each line.  If you\'re happy and just want this error to go away, then add a file called \'AllowHL7FilesWithMoreThan1000Lines.txt\' into the directory \'C:\\ProgramData\\Landario\\SharedSettings\' and set the text in the file to say \'true\'.  This warning won\'t show after that.");
                }

                var unmodifiedLength = lineSplitEntry.Line.Length;

                var trimStartedLine = lineSplitEntry.Line.TrimStart();
                var trimmedLine = trimStartedLine.TrimEnd();

                if (!trimmedLine.IsWhiteSpace() && trimmedLine.Length > 2 && trimmedLine.Slice(0, 3).StartsWith(pathSegmentSpan))
                {
                    // Segment Information
                    segmentCounter++;

                    // With repeatResults given and no segment index in the path, every segment
                    // with that name is read.
                    if (segmentCounter == path.SegmentIndexInt || repeatResults != null && path.SegmentIndex == null) //The Segment Index
                    {
                        if (path.PathTerminationPoint == PathTypes.SegmentIndex || path.PathTerminationPoint == PathTypes.Segment || path.PathTerminationPoint == PathTypes.Hyphen)
                        {
                            //Nearly done! We just have a segment index

                            if (repeatResults == null)
                            {
                                return trimmedLine.ToString();
                            }

                            repeatResults.Add(trimmedLine.ToString());
                        }
                        else
                        {
                            var fieldIndex = -1;
                            // These header segments hold the field separator itself as field 1.
                            // Starting the count at 0 lines their field numbers up with the
                            // standard numbering, where the first split piece after the name
                            // becomes field 1 and not field 0.
                            if (trimmedLine.StartsWith("MSH".AsSpan()) || trimmedLine.StartsWith("FHS".AsSpan()) || trimmedLine.StartsWith("BHS".AsSpan()))
                            {
                                fieldIndex = 0;
                            }

                            int relatedFieldNumber = (int.Parse(path.Field));

                            // The separators are fixed here and are not read from the header, so
                            // messages that use other separators are not split correctly by this
                            // method.
                            foreach (var fieldSplitEntry in trimmedLine.SplitWithReadonlySpan('|'))
                            {
                                var fieldText = fieldSplitEntry.Line;
                                fieldIndex++;
                                if (fieldIndex == relatedFieldNumber)
                                {
                                    if (path.PathTerminationPoint == PathTypes.Field)
                                    {
                                        if (repeatResults == null)
                                        {
                                            return fieldText.ToString();
                                        }

                                        repeatResults.Add(fieldText.ToString());

                                        break;
                                    }

                                    // The repeats are counted afresh in each segment, and the field is
                                    // split even when the first repeat is wanted, so that the later
                                    // repeats are left out.
                                    fieldRepeatCounter = 0;
                                    if (fieldRepeatCounter != path.FieldRepeatIndexInt || (path.FieldRepeatIndex == null && repeatResults != null))
                                    {
                                        foreach (var fieldRepeatSplit in fieldText.SplitWithReadonlySpan('~'))
                                        {
                                            fieldRepeatCounter++;

                                            if (fieldRepeatCounter == path.FieldRepeatIndexInt)
                                            {
                                                fieldText = fieldRepeatSplit.Line;
                                                break;
                                            }
                                        }

                                        // Requested repeat not found: in collect mode the loop
                                        // goes on to the next line; in single mode no value
                                        // exists, so null is returned.
                                        if (fieldRepeatCounter != path.FieldRepeatIndexInt) //Go and try again
                                        {
                                            if (repeatResults != null)
                                            {
                                                continue;
                                            }
                                            return null;
                                        }
                                    }

                                    if (path.PathTerminationPoint == PathTypes.FieldRepeatIndex || path.PathTerminationPoint == PathTypes.Dot)
                                    {
                                        //Nearly done! We just have a field Repeat Index
                                        if (repeatResults == null)
                                        {
                                            return fieldText.ToString();
                                        }

                                        repeatResults.Add(fieldText.ToString());

                                        break;
                                    }

                                    // Component Information
                                    var componentCounter = 0;

                                    var relatedComponentNumber = (int.Parse(path.Component));

                                    foreach (var componentSplit in fieldText.SplitWithReadonlySpan('^'))
                                    {
                                        componentCounter++;

                                        if (componentCounter == relatedComponentNumber)
                                        {
                                            if (path.PathTerminationPoint == PathTypes.Component)
                                            {
                                                if (repeatResults == null)
                                                {
                                                    return componentSplit.Line.ToString();
                                                }

                                                repeatResults.Add(componentSplit.Line.ToString());

                                                break;
                                            }

                                            var subComponentIndex = 0;
                                            var relatedSubComponentIndex = (int.Parse(path.SubComponent));

                                            foreach (var subComponentSplit in componentSplit.Line.SplitWithReadonlySpan('&'))
                                            {
                                                subComponentIndex++;
                                                if (subComponentIndex == relatedSubComponentIndex)
                                                {
                                                    if (repeatResults == null)
                                                    {
                                                        return subComponentSplit.Line.ToString();
                                                    }

                                                    repeatResults.Add(subComponentSplit.Line.ToString());

                                                    break;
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

            // A collect call that finds nothing gets a single null entry, so callers always
            // receive at least one entry.
            if (repeatResults != null && repeatResults.Count == 0)
            {
                repeatResults.Add(null);
            }
            return null;
        }

        /// <summary>
        /// Gets or sets the seperators.
        /// </summary>
        /// <value> The seperators. </value>
        public char[] Seperators { get; set; }

        private string segmentSeperator = "\r\n|\r|\n";

        /// <summary>
        /// Gets the segment seperator.
        /// </summary>
        /// <value> The segment seperator. </value>
        public string SegmentSeperator
        {
            get { return this.segmentSeperator; }
        }

        private string fieldSeperator = "|";

        /// <summary>
        /// Gets the field seperator.
        /// </summary>
        /// <value> The field seperator. </value>
        public string FieldSeperator
        {
            get { return this.fieldSeperator; }
        }
        private string componentSeperator = "^";

        /// <summary>
        /// Gets the component seperator.
        /// </summary>
        /// <value> The component seperator. </value>
        public string ComponentSeperator
        {
            get { return this.componentSeperator; }
        }
        private string subComponentSeperator = "&";

        /// <summary>
        /// Gets the sub component seperator.
        /// </summary>
        /// <value> The sub component seperator. </value>
        public string SubComponentSeperator
        {
            get { return this.subComponentSeperator; }
        }
        private string fieldRepeatSeperator = "~";

        /// <summary>
        /// Gets the field repeat seperator.
        /// </summary>
        /// <value> The field repeat seperator. </value>
        public string FieldRepeatSeperator
        {
            get { return this.fieldRepeatSeperator; }
        }
        private string escapeCharacterSeperator = "\\";
        /// <summary>
        /// Gets the escape character seperator.
        /// </summary>
        /// <value> The escape character seperator. </value>
        public string EscapeCharacterSeperator
        {
            get { return this.escapeCharacterSeperator; }
        }

        /// <summary>
        /// Set all the seperators.
        /// </summary>
        /// <param name="seperatorText"> The new seperators. </param>
        public void SetSeperators(string seperatorText)
        {
            // SeperatorText is static, so the last header parsed sets it for every message.
            SeperatorText = seperatorText;
            this.Seperators = seperatorText.ToCharArray();
            char[] seperators = seperatorText.ToCharArray();

            if (this.Seperators == null)
            {
                fieldSeperator = "|";
                segmentSeperator = "\r\n|\r|\n";
                componentSeperator = "^";
                subComponentSeperator = "&";
                fieldRepeatSeperator = "~";
                escapeCharacterSeperator = "\\";
            }

            // Each character present overrides only its own separator; missing ones keep their
            // earlier value, so a short MSH-2 leaves the rest as they were.
            if (seperators.Length > 0)
            {
                componentSeperator = seperators[0].ToString();
            }

            if (seperators.Length > 1)
            {
                fieldRepeatSeperator = seperators[1].ToString();
            }

            if (seperators.Length > 2)
            {
                escapeCharacterSeperator = seperators[2].ToString();
            }

            if (seperators.Length > 3)
            {
                subComponentSeperator = seperators[3].ToString();
            }
        }

        /// <summary>
        /// Gets the text for the path
        /// </summary>
        /// <param name="path"> The path. </param>
        /// <returns> The text of the part at the path </returns>
        public string GetPartText(PathSplitter path)
        {
            BasePart part = this.GetPart(path);

            if (part != null)
            {
                return part.Text;
            }

            return "";
        }

        /// <summary>
        /// Gets the parts text.
        /// </summary>
        /// <param name="paths"> The paths. </param>
        /// <returns> The text of the parts at the path. </returns>
        public object[] GetPartsText(List<PathSplitter> paths)
        {
            List<string> parts = new List<string>();

            foreach (var path in paths)
            {
                parts.Add(GetPartText(path));
            }

            return parts.ToArray();
        }

        /// <summary>
        /// The get part nice text.
        /// </summary>
        /// <param name="segment"> The segment. </param>
        /// <param name="field"> The field. </param>
        /// <returns> The <see cref="string"/>. </returns>
        public string GetPartNiceText(string segment, int field)
        {
            PathSplitter path = new PathSplitter(segment, field);
            string returnme = GetPartText(path);
            // The escape makes the text safe to put in markup such as tooltips.
            return SecurityElement.Escape(returnme.Trim());
        }

        /// <summary>
        /// The get part nice text.
        /// </summary>
        /// <param name="segment"> The segment. </param>
        /// <param name="field"> The field. </param>
        /// <param name="component"> The component. </param>
        /// <returns> The <see cref="string"/>. </returns>
        public string GetPartNiceText(string segment, int field, int component)
        {
            PathSplitter path = new PathSplitter(segment, field, component);
            string returnme = GetPartText(path);
            return SecurityElement.Escape(returnme.Trim());
        }

        /// <summary>
        /// The get part nice text.
        /// </summary>
        /// <param name="path"> The path. </param>
        /// <returns> The <see cref="string"/> . </returns>
        public string GetPartNiceText(PathSplitter path)
        {
            string returnme = GetPartText(path);
            return SecurityElement.Escape(returnme.Trim());
        }

        /// <summary>
        /// Gets the part at the path
        /// </summary>
        /// <param name="path"> The path. </param>
        /// <returns> The part at the specified path. </returns>
        public override BasePart GetPart(PathSplitter path)
        {
            Load();
            if (!string.IsNullOrEmpty(path.Segment))
            {
                var segment = GetSegment(path);
                if (path.PathTerminationPoint == PathTypes.Segment || path.PathTerminationPoint == PathTypes.SegmentIndex || path.PathTerminationPoint == PathTypes.Hyphen)
                {
                    return segment;
                }
                else if (segment != null)
                {
                    BasePart p = segment.GetPart(path);

                    if (p != null)
                    {
                        return p;
                    }
                }
            }
            
            return null;
        }

        /// <summary>
        /// Gets a list of parts whose location matches the currently selected path
        /// for example if they wanted MSH-7[1] and had multiple fields in MSH-7, then this would return a list of fields so that the redaction routines and other routines can see
        /// what's going on
        /// </summary>
        /// <param name="path"> The path</param>
        /// <returns> The all parts part at the specified path. </returns>
        public List<BasePart> GetParts(PathSplitter path)
        {
            // With no repeat index, all repeats of a field are returned after the first one, so
            // every occurrence can be processed.
            var startPart = GetPart(path);
            var returnme = new List<BasePart>();
            returnme.Add(startPart);

            var part = (startPart as Field);
            if(part != null && string.IsNullOrEmpty(path.FieldRepeatIndex) && part.HasSiblings())
            {
                returnme.AddRange(part.GetRelatedRepeatField());    
            }

            return returnme;
        }

        /// <summary>
        /// Gets the segment.
        /// </summary>
        /// <param name="path"> The path. </param>
        /// <returns> The <see cref="BasePart"/> . </returns>
        public BasePart GetSegment(PathSplitter path)
        {
            // "[0]" and "[1]" both map to the bare key, because the first segment of a name is
            // stored without an index.
            string segmentKey = path.SegmentIndex == "[0]" ||  path.SegmentIndex == "[1]" ? path.Segment : path.Segment + path.SegmentIndex;
            if (Segments.ContainsKey(segmentKey))
            {
                return Segments[segmentKey];
            }

            return null;
        }

        /// <summary>
        /// Sets the full path for where you are in the document.  So the Document selection will change to this location
        /// </summary>
        /// <param name="path">The full path to the item</param>
        /// <returns></returns>
        public override PositionInTheDocument SetCurrentPath(PathSplitter path)
        {
            Load();
            if (!string.IsNullOrEmpty(path.Segment))
            {
                var segment = GetSegment(path);
                if (segment != null)
                {
                    if (!segment.Equals(CurrentChildPart))
                    { 
                        this.CurrentChildPart = segment;
                    }

                    if (CurrentChildPart != null)
                    {
                        var p = CurrentChildPart.SetCurrentPath(path);
                        if (p != null)
                        {
                            // The child returns a position relative to the segment, which is moved
                            // to the segment's place in the whole document.
                            p.Start += CurrentSegment.LocationOfFirstCharacter;
                            return p;
                        }
                        else
                        {
                            return new PositionInTheDocument(CurrentSegment.LocationOfFirstCharacter, CurrentSegment.Text.Length);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true if the Message has an active SubComponent
        /// </summary>
        /// <returns> The <see cref="bool"/>. </returns>
        public bool HasCurrentSubComponent
        {
            get
            {
                return Message.CurrentSegment != null && Message.CurrentSegment.CurrentField != null && Message.CurrentSegment.CurrentField.CurrentComponent != null && Message.CurrentSegment.CurrentField.CurrentComponent.CurrentSubComponent != null;
            }
        }

        /// <summary>
        /// Returns true if the Message has an active Component
        /// </summary>
        /// <returns> The <see cref="bool"/>. </returns>
        public bool HasCurrentComponent
        {
            get
            {
                return Message.CurrentSegment != null && Message.CurrentSegment.CurrentField != null && Message.CurrentSegment.CurrentField.CurrentComponent != null;
            }
        }

        /// <summary>
        /// Returns true if the Message has an active Field
        /// </summary>
        /// <returns> The <see cref="bool"/>. </returns>
        public bool HasCurrentField
        {
            get
            {
                return Message.CurrentSegment != null && Message.CurrentSegment.CurrentField != null;
            }
        }

        /// <summary>
        /// Returns true if the Message has an active Segment
        /// </summary>
        /// <returns> The <see cref="bool"/>. </returns>
        public bool HasCurrentSegment
        {
            get
            {
                return Message.CurrentSegment != null;
            }
        }

        /// <summary>
        /// Gets the current field.
        /// </summary>
        /// <value> The current field. </value>
        public Field CurrentField
        {
            get
            { 
                if (HasCurrentField)
                {
                    return CurrentSegment.CurrentField;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Gets the current component.
        /// </summary>
        /// <value> The current component. </value>
        public Component CurrentComponent
        {
            get
            { 
                if (HasCurrentComponent)
                {
                    return CurrentSegment.CurrentField.CurrentComponent;
                }
                else
                {
                    return null;
                }
            }
        }


        /// <summary>
        /// Gets the current sub component.
        /// </summary>
        /// <value> The current sub component. </value>
        public SubComponent CurrentSubComponent
        {
            get
            {
                if (HasCurrentSubComponent)
                {
                    return CurrentSegment.CurrentField.CurrentComponent.CurrentSubComponent;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Gets the current part.
        /// </summary>
        public BasePart CurrentPart
        {
            get
            {
                if (HasCurrentSubComponent)
                {
                    return CurrentSubComponent;
                }
                else if (HasCurrentComponent)
                {
                    return CurrentComponent;
                }
                else if (HasCurrentField)
                {
                    return CurrentField;
                }
                else if (HasCurrentSegment)
                {
                    return CurrentSegment;
                }
                return null;
            }
        }


        /// <summary>
        /// Gets the type of the current part.
        /// </summary>
        /// <returns> The <see cref="PartTypes"/> . </returns>
        public PartTypes GetCurrentPartType()
        {
            if (HasCurrentSubComponent)
            {
                return PartTypes.SubComponent;
            }
            else if (HasCurrentComponent)
            {
                return PartTypes.Component;
            }
            else if (HasCurrentField)
            {
                return PartTypes.Field;
            }
            else if (HasCurrentSegment)
            {
                return PartTypes.Segment;
            }
            else
            {
                return PartTypes.unknown;
            }
        }

        /// <summary>
        /// Gets or sets the seperators.
        /// </summary>
        public static string SeperatorText { get; set; }
        
        /// <summary>
        /// Raises the text updated.
        /// </summary>
        /// <param name="basePart"> The part. </param>
        /// <param name="oldLength"> The old length. </param>
        internal void RaiseTextUpdated(BasePart basePart, int oldLength)
        {
            TextUpdated?.Invoke(basePart, new TextUpdatedEventArgs() { OldLength = oldLength });
        }

        private string titleProperty = "The Title";

        /// <summary>
        /// Gets or sets the title (or filename) for this message
        /// </summary>
        public string Title
        {
            get
            {
                return titleProperty;
            }
            set
            {
                titleProperty = value;
                RaisePropertyChanged("Title");
            }
        }

        /// <summary>
        /// Gets or sets the description manager.
        /// </summary>
        public DescriptionManager DescriptionManager { get; set; }

        private string hl7VersionProperty = "2.5.1";

        /// <summary>
        /// Gets or sets the hl7 version.
        /// </summary>
        public string HL7Version
        {
            get
            {
                return hl7VersionProperty;
            }
            set
            {
                hl7VersionProperty = value;
                RaisePropertyChanged("HL7Version");
            }
        }

        /// <summary>
        /// Gets or sets the validation results.
        /// </summary>
        public List<ValidationResult> ValidationResults { get; set; }

        /// <summary>
        /// Gets the messagestory property.
        /// </summary>
        private string messageStoryProperty;

        /// <summary>
        /// Updates the message story property.
        /// </summary>
        public void UpdateMessageStory()
        {
            StoryBuilder messageStoryBuilder = new StoryBuilder(DescriptionManager, ValidationResults);
            MessageStory = messageStoryBuilder.BuildStory(Segments.Values.ToList());
        }

        /// <summary>
        /// Gets or sets the message story.
        /// </summary>
        public string MessageStory
        {
            get
            {
                return messageStoryProperty;
            }
            set
            {
                messageStoryProperty = value;
                RaisePropertyChanged("MessageStory");
            }
        }

        public ObservableCollection<BasePart> AllSegments
        {
            get
            {
                ObservableCollection<BasePart> c = new ObservableCollection<BasePart>();

                if (ChildParts != null)
                {
                    foreach (BasePart p in ChildParts)
                    {
                        if (p != null)
                        {
                            c.Add(p);
                        }
                    }
                }

                return c;
            }
        }

        bool IEquatable<Message>.Equals(Message other)
        {
            if (other == null)
            {
                return false;
            }

            if (this == other)
            {
                return true;
            }

            return this.InternalID == other.InternalID;
        }

        /// <summary>
        /// Compares in reverse order, so sorting puts higher InternalID first, unlike
        /// IComparer.Compare.
        /// </summary>
        public int CompareTo(object obj)
        {
            Message m = (Message)obj;
            return m.InternalID.CompareTo(this.InternalID);
        }

        int IComparer.Compare(object a, object b)
        {
            Message m1 = (Message)a;
            Message m2 = (Message)b;
            if (m1.InternalID > m2.InternalID) { return 1; }
            if (m1.InternalID < m2.InternalID) { return -1; }
            return 0;
        }

        /// <summary>
        /// Gets or sets a value indicating whether not to reload the whole message, or just update the changed items.  This is the behaviour in v0.9
        /// </summary>
        public bool OnlyUpdateChangesMode { get; set; }

        private bool justReceivedProperty;

        /// <summary>
        /// Gets or sets a value indicating whether justReceived.
        /// </summary>
        public bool JustReceived
        {
            get { return justReceivedProperty; }
            set
            {
                justReceivedProperty = value;
                RaisePropertyChanged("JustReceived");
            }
        }

        /// <summary>
        /// Gets or sets the received date.  This is the actual received date of the message into us rather than the MSH-7
        /// </summary>
        public DateTime ReceivedDate { get; set; } = DateTime.MinValue;

        public string ReceivedDateString
        {
            get
            {
                
                // MinValue means the message was never received, so the date in the MSH-7 header
                // is shown instead.
                if (ReceivedDate == DateTime.MinValue)
                {
                    var iso8601 = GetPartNiceText(new PathSplitter(SegmentsEnum.MSH, 7));
                    if(string.IsNullOrEmpty(iso8601))
                    {
                        return "No Date";
                    }

                    return Helpers.ParseISO8601StringToString(iso8601);
                }
                else
                {
                    return string.Format("{0:HH:mm:ss}", ReceivedDate);
                }
            }
        }

        public string ReceivedDateTooltip
        {
            get
            {
                // Reading a property may be the first access, so the text is loaded from the store
                // first.
                LoadMessageFromPointer();

                if (ReceivedDate == DateTime.MinValue)
                {
                    if (GetPartNiceText(new PathSplitter(SegmentsEnum.MSH, 7)) == "")
                    {
                        return "Message Date (MSH-7)";
                    }
                    else
                    {
                        return "Message Date (MSH-7), " + Helpers.GetTimeAgo(GetPartNiceText(new PathSplitter(SegmentsEnum.MSH, 7)));
                    }
                }
                else
                {
                    return "Received time.  The Message date (MSH-7) is " + Helpers.ParseISO8601StringToString(GetPartNiceText(new PathSplitter(SegmentsEnum.MSH, 7)));
                }
            }
        }

        /// <summary>
        /// Unsubscirbes from events
        /// </summary>
        public void Dispose()
        {
            // A message made from a pointer and never loaded has no description manager yet.
            if (DescriptionManager != null)
                DescriptionManager.DataTableUpdated -= DescriptionManager_DataTableUpdated;
        }

        /// <summary>
        /// Rebuilds message text whose segment breaks were lost, treating a segment name found
        /// inside a field as the start of a new segment. Returns an empty string when nothing could
        /// be rebuilt, so callers can tell no repair was made.
        /// </summary>
        public static String FixMessageSeperators(Message message)
        {
            //Fixes some messages received via devices where they interprit their own \r\n characters

            StringBuilder returnme = new StringBuilder();
            // Only attempted when the whole text parsed as a single segment, which is what happens
            // when every segment break is missing.
            if (message.ChildParts != null && message.ChildParts.Count == 1 && message.Text.Contains("MSH"))
            {

                //But also only works if there's only one message in the text
                int lastFoundPosition = 0;
                message.DescriptionManager.UpdateCurrent(message);

                (message.AllSegments[0] as Segment).Load();

                var childParts = message.ChildParts[0].ChildParts;
                if (childParts == null)
                {
                    return "";
                }

                // A single segment with more than 30 fields is taken as the sign of lost breaks;
                // shorter segments are left alone and an empty string is returned.
                if (childParts.Count > 30)
                {
                    foreach (var child in childParts)
                    {
                        var startedWith = child.Text.TrimStart();
                        // Matches a field of exactly four characters, a space followed by a three
                        // letter segment name, where the lost break became a space.
                        if (child.Text.Length == 4 && child.Text.StartsWith(" ", StringComparison.Ordinal)) //For some reasons sometimes these things are located at position+4 so OSH , 6 and OSH| 6
                        {
                            if (message.DescriptionManager.IsValidSegmentHeader(startedWith) && startedWith != "MSH")
                            {
                                // Copies everything since the last cut up to the character just
                                // before this field, then adds a segment break in place of that
                                // field separator.
                                returnme.Append(message.Text.Substring(lastFoundPosition, child.PositionInTheDocument.Start - lastFoundPosition - 1));
                                returnme.Append("\r");
                                // Resumes at the last three characters of the field, the segment
                                // name, so the name starts the new segment.
                                lastFoundPosition = child.PositionInTheDocument.Start + child.PositionInTheDocument.Length - 3; //jump back 3 chars
                            }
                        }
                        else
                        {
                            // Matches a field that ends in a space and a three letter name. For
                            // example, in the field text "ABC OBX" the character four from the end
                            // is the space and "OBX" is taken as the name.
                            if (startedWith.Length > 4 && startedWith.Substring(startedWith.Length - 4, 1) == " ") //OSH 6 for example, but the space is 4 chars from the end
                            {
                                startedWith = startedWith.Substring(startedWith.Length - 3, 3);
                                if (message.DescriptionManager.IsValidSegmentHeader(startedWith))
                                {
                                    var index = child.Text.Length - 3;
                                    // Copies up to the character just before the trailing name,
                                    // dropping the space. With "ABC OBX" starting at 100, index is
                                    // 4, so the copy runs to position 102 and the next segment
                                    // resumes at 104.
                                    returnme.Append(message.Text.Substring(lastFoundPosition, child.PositionInTheDocument.Start - lastFoundPosition + index - 1));
                                    returnme.Append("\r");
                                    lastFoundPosition = child.PositionInTheDocument.Start + index;
                                }
                            }
                        }
                    }


                    // Fallback when neither pattern matched: any field ending in a segment name
                    // valid for the current message type starts a new segment. Here the cut does
                    // not drop a character.
                    if (lastFoundPosition == 0)
                    {
                        foreach (var child in childParts)
                        {
                            var startedWith = child.Text.TrimStart();
                            if (startedWith.Length > 2)
                            {
                                startedWith = startedWith.Substring(startedWith.Length - 3, 3);

                                if (startedWith != "MSH" && message.DescriptionManager.IsValidSegmentHeaderForCurrentMessageType(startedWith))
                                {
                                    var index = child.Text.Length - 3;
                                    returnme.Append(message.Text.Substring(lastFoundPosition, child.PositionInTheDocument.Start - lastFoundPosition + index));
                                    returnme.Append("\r");
                                    lastFoundPosition = child.PositionInTheDocument.Start + index;
                                }
                            }
                        }
                    }

                    // The text after the last cut is appended with its leading whitespace removed.
                    // If no cut was made, the result stays empty.
                    if (lastFoundPosition > 0)
                    {
                        returnme.Append(message.Text.Substring(lastFoundPosition).TrimStart());
                    }
                }
            }

            return returnme.ToString();
        }

        /// <summary>
        /// Keeps track of the update state so that we don't reload the same message multiple times
        /// </summary>
        public int BeginUpdateCount { get; private set; } = 0;

        /// <summary>
        /// Begins the update count
        /// </summary>
        public void BeginUpdate()
        {
            BeginUpdateCount++;
        }

        /// <summary>
        /// Tries to reload the message - but will only reset the message if we get to an endupdate finally stage
        /// </summary>
        public void EndUpdate()
        {
            // Extra EndUpdate calls clamp the count at zero, and each one still triggers a reload.
            BeginUpdateCount--;
            if (BeginUpdateCount < 1)
            {
                BeginUpdateCount = 0;
                Reload();
            }
        }
    }
}
