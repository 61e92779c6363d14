using DravaZo.HL7Descriptions;
using DravaZo.Integrations;
using System.Linq;
using System.Text;

namespace DravaZo
{
    /// <summary>
    /// Segment, i.e. one line of the message, which has fields
    /// </summary>
    public class Segment : BasePart, IHL7Segment
    {
        /// <summary>
        /// creates a Segment
        /// </summary>
        /// <param name="text">text of the whole segment</param>
        /// <param name="parent">the message</param>
        /// <param name="locationCode">the segment's key in the message, e.g. "OBX[2]"</param>
        /// <param name="documentLocation">where it starts in the message text</param>
        /// <param name="index">where it lives in the parent list</param>
        /// <param name="firstNonSpaceCharacter">how many spaces there are before the segment on its line</param>
        /// <param name="xPart">message desription that relates to this segment</param>
        public Segment(string text, BasePart parent, string locationCode, int documentLocation, int index, int firstNonSpaceCharacter, XBasePart xPart)
            : base(text, parent, locationCode, index, documentLocation, xPart)
        {
            FirstNonSpaceCharacter = firstNonSpaceCharacter;
        }

        /// <summary>
        /// how many spaces there are before the segment on its line
        /// </summary>
        public int FirstNonSpaceCharacter { get; set; }

        /// <summary>
        /// The segment name, e.g. PID
        /// </summary>
        public string Header
        {
            get { return Text.Length > 3 ? Text.Substring(0, 3) : Text; }
        }

        /// <summary>
        /// MSH, FHS and BHS hold the field separator itself as field 1 and the encoding characters as field 2
        /// </summary>
        private bool IsHeaderSegment
        {
            get { return Header == "MSH" || Header == "FHS" || Header == "BHS"; }
        }

        /// <summary>
        /// The fields, starting with the segment name (a field with no location code). Repeats of a field follow it, e.g. "3", "3[2]".
        /// </summary>
        public Fields Fields { get; private set; }

        /// <summary>
        /// The field currently selected
        /// </summary>
        public Field CurrentField { get { return (Field)CurrentChildPart; } }

        /// <summary>
        /// split up the segment into fields, based on the | character
        /// </summary>
        public string[] SplitSegmentIntoFields(string segment)
        {
            return Split(segment, Message.FieldSeperator);
        }

        /// <summary>
        /// builds the fields, splitting each into its repeats
        /// </summary>
        protected override void LoadChildParts()
        {
            Fields = new Fields();
            string[] fieldTexts = SplitSegmentIntoFields(Text);
            Fields.Add(new Field(fieldTexts[0], this, "", -1, 0, null));

            int fieldNumber = 1;
            if (IsHeaderSegment)
            {
                // MSH-1 is the field separator that follows the segment name
                Fields.Add(new Field(Message.FieldSeperator, this, "1", 0, fieldTexts[0].Length, GetDefinitionByIndex(0)) { RepeatGroup = "1" });
                fieldNumber = 2;
            }

            int location = fieldTexts[0].Length + 1;
            for (int i = 1; i < fieldTexts.Length; i++, fieldNumber++)
            {
                string locationCode = fieldNumber.ToString();
                // MSH-2 holds the encoding characters, the repeat separator among them, so it is not split
                string[] repeats = IsHeaderSegment && fieldNumber == 2 ? new[] { fieldTexts[i] } : Split(fieldTexts[i], Message.FieldRepeatSeperator);
                int repeatLocation = location;
                for (int r = 0; r < repeats.Length; r++)
                {
                    string repeatLocationCode = r == 0 ? locationCode : locationCode + "[" + (r + 1) + "]";
                    Fields.Add(new Field(repeats[r], this, repeatLocationCode, fieldNumber - 1, repeatLocation, GetDefinitionByIndex(fieldNumber - 1)) { RepeatGroup = locationCode, IsFieldRepeated = repeats.Length > 1 });
                    repeatLocation += repeats[r].Length + 1;
                }
                location += fieldTexts[i].Length + 1;
            }

            HasChildren = Fields.Count > 0;
            ChildParts = Fields.Cast<BasePart>().ToList();
        }

        /// <summary>
        /// Gets the field with the location code, e.g. "3" or "3[2]"
        /// </summary>
        public IHL7Field GetField(string locationCode)
        {
            Load();
            return Fields.FirstOrDefault(f => f.LocationCode == locationCode);
        }

        /// <inheritdoc/>
        public IHL7Field GetField(int fieldLocation)
        {
            return GetField(fieldLocation.ToString());
        }

        /// <inheritdoc/>
        public IHL7Field GetField(int fieldLocation, int repeatIndex)
        {
            string loc = fieldLocation.ToString();
            // Repeat 1 is the unbracketed code
            if (repeatIndex > 1)
                loc += "[" + repeatIndex.ToString() + "]";
            return GetField(loc);
        }

        /// <inheritdoc/>
        public IHL7Fields GetFields()
        {
            Load();
            return new Fields(Fields.ToList());
        }

        /// <summary>
        /// Gets the field of the path; a repeat index of [0] or [1] is the first repeat
        /// </summary>
        private Field GetField(PathSplitter path)
        {
            string locationCode = path.FieldRepeatIndex == null || path.FieldRepeatIndex == "[0]" || path.FieldRepeatIndex == "[1]" ? path.Field : path.Field + path.FieldRepeatIndex;
            return (Field)GetField(locationCode);
        }

        /// <inheritdoc/>
        public override BasePart GetPart(PathSplitter path)
        {
            Load();
            if (!string.IsNullOrEmpty(path.Field))
            {
                var field = GetField(path);
                if (path.PathTerminationPoint == PathTypes.Field || path.PathTerminationPoint == PathTypes.FieldRepeatIndex || path.PathTerminationPoint == PathTypes.Dot)
                    return field;
                else if (field != null)
                {
                    var part = field.GetPart(path);
                    if (part != null)
                        return part;
                    // A field without components still answers a request for component "1",
                    // since its whole text is that first component.
                    if (!field.HasChildren && path.Component == "1" && (path.SubComponent == null || path.SubComponent == "1"))
                        return field;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the text of the part at the path, empty if it is not there
        /// </summary>
        public string GetPartText(PathSplitter path)
        {
            var part = GetPart(path);
            return part != null ? part.Text : "";
        }

        /// <inheritdoc/>
        public override PositionInTheDocument SetCurrentPath(PathSplitter path)
        {
            Load();
            if (!string.IsNullOrEmpty(path.Field))
            {
                CurrentChildPart = GetField(path);
                if (CurrentChildPart != null)
                {
                    var pos = CurrentChildPart.SetCurrentPath(path);
                    if (pos != null)
                    {
                        // The child's position is relative to the field, so the field's offset is added.
                        pos.Start += CurrentField.LocationOfFirstCharacter;
                        return pos;
                    }
                    else
                        return new PositionInTheDocument(CurrentField.LocationOfFirstCharacter, CurrentField.Text.Length);
                }
            }
            return null;
        }

        /// <inheritdoc/>
        public override string GetCurrentPath()
        {
            if (CurrentChildPart != null)
                return LocationCode + "-" + CurrentChildPart.GetCurrentPath();
            else
                return LocationCode;
        }

        ///<inheritdoc/>
        public override string GetDescriptionName()
        {
            return Header;
        }

        /// <summary>
        /// Builds the segment text from its fields, so a field that was removed is left out
        /// </summary>
        public override string ToString()
        {
            if (!IsLoaded || Fields == null)
                return Text;

            var text = new StringBuilder();
            foreach (Field field in Fields)
            {
                if (field.IsHeader)
                    text.Append(field.Text);
                else if (!(IsHeaderSegment && field.LocationCode == "1")) // MSH-1 is the separator itself
                    text.Append((field.IsRepeatField ? Message.FieldRepeatSeperator : Message.FieldSeperator) + field.Text);
            }
            return text.ToString();
        }
    }
}
