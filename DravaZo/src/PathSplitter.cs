using System;
using System.Text.RegularExpressions;

namespace DravaZo
{
    /// <summary>
    /// Splits a path to a part of an HL7 message into its parts, e.g. "PID-3[2].1.2" is segment PID, field 3,
    /// repeat [2], component 1, sub component 2, and "OBX[2]-5" is field 5 of the second OBX segment.
    /// </summary>
    [Serializable]
    public class PathSplitter
    {
        private static readonly Regex pathExpression = new Regex(@"^(?<segment>[A-Za-z0-9]{3})(?<segmentIndex>\[\d+\])?(?<hyphen>-(?:(?<field>\d+)(?<fieldRepeatIndex>\[\d+\])?(?<dot>\.(?:(?<component>\d+)(?<subDot>\.(?<subComponent>\d+)?)?)?)?)?)?$");

        private readonly string path;

        /// <summary>
        /// Splits the path. A path that stops at a segment is not valid; see the other constructor.
        /// </summary>
        /// <param name="path">e.g. PID-3[2].1.2</param>
        public PathSplitter(string path) : this(path, false)
        {
        }

        /// <summary>
        /// Splits the path
        /// </summary>
        /// <param name="path">e.g. PID-3[2].1.2</param>
        /// <param name="segmentIsValid">true if a path to a whole segment, e.g. "OBX" or "OBX[2]", is valid</param>
        public PathSplitter(string path, bool segmentIsValid)
        {
            this.path = path == null ? "" : path.Trim();
            Split(segmentIsValid);
        }

        /// <summary>
        /// The path to a segment, e.g. PID
        /// </summary>
        public PathSplitter(SegmentsEnum segment) : this(segment.ToString())
        {
        }

        /// <summary>
        /// The path to a field, e.g. PID-3
        /// </summary>
        public PathSplitter(SegmentsEnum segment, int field) : this(segment.ToString(), field)
        {
        }

        /// <summary>
        /// The path to a component, e.g. PID-5.1
        /// </summary>
        public PathSplitter(SegmentsEnum segment, int field, int component) : this(segment.ToString(), field, component)
        {
        }

        /// <summary>
        /// The path to a field, e.g. PID-3
        /// </summary>
        public PathSplitter(string segment, int field) : this(segment + "-" + field)
        {
        }

        /// <summary>
        /// The path to a component, e.g. PID-5.1
        /// </summary>
        public PathSplitter(string segment, int field, int component) : this(segment + "-" + field + "." + component)
        {
        }

        private void Split(bool segmentIsValid)
        {
            PathTerminationPoint = PathTypes.None;
            Match match = pathExpression.Match(path);
            if (!match.Success)
            {
                IsInvalidBecauseOfError = true;
                InvalidReason = "'" + path + "' is not a path like PID-3[2].1.2 or OBX[2]-5.";
                return;
            }

            Segment = match.Groups["segment"].Value;
            PathTerminationPoint = PathTypes.Segment;
            if (match.Groups["segmentIndex"].Success)
            {
                SegmentIndex = match.Groups["segmentIndex"].Value;
                PathTerminationPoint = PathTypes.SegmentIndex;
            }
            if (match.Groups["hyphen"].Success)
                PathTerminationPoint = PathTypes.Hyphen;
            if (match.Groups["field"].Success)
            {
                Field = match.Groups["field"].Value;
                PathTerminationPoint = PathTypes.Field;
            }
            if (match.Groups["fieldRepeatIndex"].Success)
            {
                FieldRepeatIndex = match.Groups["fieldRepeatIndex"].Value;
                PathTerminationPoint = PathTypes.FieldRepeatIndex;
            }
            if (match.Groups["dot"].Success)
                PathTerminationPoint = PathTypes.Dot;
            if (match.Groups["component"].Success)
            {
                Component = match.Groups["component"].Value;
                PathTerminationPoint = PathTypes.Component;
            }
            if (match.Groups["subDot"].Success)
                PathTerminationPoint = PathTypes.Dot;
            if (match.Groups["subComponent"].Success)
            {
                SubComponent = match.Groups["subComponent"].Value;
                PathTerminationPoint = PathTypes.SubComponent;
            }

            switch (PathTerminationPoint)
            {
                case PathTypes.Field:
                case PathTypes.FieldRepeatIndex:
                case PathTypes.Component:
                case PathTypes.SubComponent:
                    IsValid = true;
                    break;
                case PathTypes.Segment:
                case PathTypes.SegmentIndex:
                    IsValid = segmentIsValid;
                    break;
            }
            if (!IsValid)
                InvalidReason = "'" + path + "' does not end at a field, e.g. PID-3.";
        }

        /// <summary>
        /// The segment name, e.g. PID; null when the path could not be split
        /// </summary>
        public string Segment { get; private set; }

        /// <summary>
        /// Which segment of that name, e.g. "[2]"; null when not given
        /// </summary>
        public string SegmentIndex { get; private set; }

        /// <summary>
        /// Which segment of that name, 1 when not given
        /// </summary>
        public int SegmentIndexInt
        {
            get { return SegmentIndex == null ? 1 : int.Parse(SegmentIndex.Trim('[', ']')); }
        }

        /// <summary>
        /// The field number, e.g. "3"
        /// </summary>
        public string Field { get; private set; }

        /// <summary>
        /// Which repeat of the field, e.g. "[2]"; null when not given
        /// </summary>
        public string FieldRepeatIndex { get; private set; }

        /// <summary>
        /// Which repeat of the field, 1 when not given
        /// </summary>
        public int FieldRepeatIndexInt
        {
            get { return FieldRepeatIndex == null ? 1 : int.Parse(FieldRepeatIndex.Trim('[', ']')); }
        }

        /// <summary>
        /// The component number, e.g. "1"
        /// </summary>
        public string Component { get; private set; }

        /// <summary>
        /// The sub component number, e.g. "2"
        /// </summary>
        public string SubComponent { get; private set; }

        /// <summary>
        /// The last thing in the path, e.g. Field for PID-3 and Hyphen for PID-
        /// </summary>
        public PathTypes PathTerminationPoint { get; private set; }

        /// <summary>
        /// true if the path can be used to find a part
        /// </summary>
        public bool IsValid { get; private set; }

        /// <summary>
        /// true if the path could not be split at all
        /// </summary>
        public bool IsInvalidBecauseOfError { get; private set; }

        /// <summary>
        /// why the path is not valid
        /// </summary>
        public string InvalidReason { get; private set; }

        /// <summary>
        /// The path up to the segment, e.g. OBX[2] for OBX[2]-5.1
        /// </summary>
        public string ToSegmentIndexTerminatingPath()
        {
            return Segment + SegmentIndex;
        }

        /// <summary>
        /// The path up to the field, e.g. PID-3 for PID-3[2].1
        /// </summary>
        public string ToFieldTerminatingPath()
        {
            return ToSegmentIndexTerminatingPath() + "-" + Field;
        }

        /// <summary>
        /// The path up to the field repeat, e.g. PID-3[2] for PID-3[2].1
        /// </summary>
        public string ToFieldRepeatIndexTerminatingPath()
        {
            return ToFieldTerminatingPath() + FieldRepeatIndex;
        }

        /// <summary>
        /// The path up to the component, e.g. PID-3[2].1 for PID-3[2].1.2
        /// </summary>
        public string ToComponentTerminatingPath()
        {
            return ToFieldRepeatIndexTerminatingPath() + "." + Component;
        }

        /// <summary>
        /// The path
        /// </summary>
        public override string ToString()
        {
            return path;
        }
    }
}
