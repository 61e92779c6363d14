/*
 * Three concrete filters: text comparisons, date comparisons and a check of whether a message
 * passed validation. The text and date filters read the expected value from Value, which holds the
 * user's entry until the base Process replaces it with the resolved to value, and they apply Not
 * through Helpers.Invert. The validity filter uses only the message part or whether a value is
 * present. Each overrides CriteriaText and ToString for display and Validate for checking its
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DravaZo.Functions;

namespace DravaZo.MessageFilters
{
    [Serializable]
    public class StringMessageFilter : MessageFilter
    {
        /// <summary>
        /// Comparers that need no value get fixed text. The rest show their enum description
        /// followed by up to 20 characters of StringValue, with "..." when longer, so a
        /// 25-character value shows its first 20 characters and "...".
        /// </summary>
        public override string CriteriaText
        {
            get
            { 
                var result = Helpers.GetEnumDescription(Comparer);
                if (Comparer == StringMessageFilterComparers.Empty)
                {
                    return "empty";
                }
                if (Comparer == StringMessageFilterComparers.InMessage)
                {
                    return "in messsage";
                }
                 if (Comparer == StringMessageFilterComparers.InDataTable)
                {
                    return "in data table";
                }
                if (Comparer == StringMessageFilterComparers.IsTitleCase)
                {
                    return "in Title Case";
                }
                if (Comparer == StringMessageFilterComparers.IsUpperCase)
                {
                    return "in UPPERCASE";
                }
                if (Comparer == StringMessageFilterComparers.IsLowerCase)
                {
                    return "in lowercase";
                }
                return result + " " + StringValue.Substring(0, Math.Min(20, StringValue.Length)) + (StringValue.Length > 20 ? "..." : "");
            }
        }


        /// <summary>
        /// Starts from valid and lets the base check the path; the length comparers also need
        /// StringValue to parse as an integer. IsValid is set again only when it changed, since its
        /// setter raises PropertyChanged on every set.
        /// </summary>
        public override void Validate()
        {
            this.IsValid = true;
            base.Validate();
            bool isValid = this.IsValid;
            if (isValid)
            {
                //validate inputs
                if (Comparer == StringMessageFilterComparers.LengthGreaterThan || Comparer == StringMessageFilterComparers.LengthLessThan)
                {
                    int value = -1;
                    if (!int.TryParse(StringValue, out value))
                    { isValid = false; }
                }
            }
            if (IsValid != isValid)
            {
                IsValid = isValid;
            }
        }
        /// <summary>
        /// The conjunction word appears only when visible, e.g. "Or &lt;path&gt; &lt;criteria&gt;".
        /// </summary>
        public override string ToString()
        {
            return (IsConjunctionVisible ? System.Enum.GetName(typeof(Conjunctions), Conjunction) + " " : "") + Path + " " + CriteriaText;
        }
        public StringMessageFilterComparers Comparer { get; set; }

        /// <summary>
        /// Only these seven comparers read Value, so only for them does Process resolve ToPath into
        /// Value; the others look at the incoming text alone.
        /// </summary>
        public override bool ComparerUsesValue()
        {
            if (Comparer == StringMessageFilterComparers.Contains || Comparer == StringMessageFilterComparers.EndsWith || Comparer == StringMessageFilterComparers.Equals || Comparer == StringMessageFilterComparers.LengthGreaterThan || Comparer == StringMessageFilterComparers.LengthLessThan || Comparer == StringMessageFilterComparers.StartsWith || Comparer == StringMessageFilterComparers.InList)
            {
                return true;
            }
            return false;
        }

        public bool CaseSensitive { get; set; }

        /// <summary>
        /// A missing part or value can match only InMessage, and then only as Helpers.Invert(false,
        /// Not) decides.
        /// </summary>
        public override bool Compare(BasePart part)
        {//basically does an event trigger
            if (part == null)
            {
                return (Comparer == StringMessageFilterComparers.InMessage && Helpers.Invert(false, Not));
            }
            return Compare(part.Text, part);
        }

        public override bool Compare(string valueText)
        {
            if (valueText == null)
            {
                 return (Comparer == StringMessageFilterComparers.InMessage && Helpers.Invert(false, Not));
            }

            return Compare(valueText, null);
        }
        /// <summary>
        /// The shared comparison, given the text and, for InDataTable, its part. Matching ignores
        /// case under the invariant culture unless CaseSensitive is set; case-sensitive Contains
        /// uses the ordinal string.Contains instead.
        /// </summary>
        private bool Compare(string valueText, BasePart part)
        {
            if (Comparer == StringMessageFilterComparers.InMessage)
            {
                return Helpers.Invert(true, Not);
            }
            var value = valueText;
            StringComparison comparison = StringComparison.InvariantCultureIgnoreCase;
            if (CaseSensitive)
            {
                comparison = StringComparison.InvariantCulture;
            }
            switch (Comparer)
            {
                // StringValue is the expected text; for this comparer, Process has already
                // resolved it into Value.
                case StringMessageFilterComparers.Equals:
                    return Helpers.Invert(StringValue.Equals(value.ToString(), comparison), Not);
                case StringMessageFilterComparers.Contains:
                    if (CaseSensitive)
                    {
                        return Helpers.Invert(value.ToString().Contains(this.StringValue), Not);
                    }
                    return Helpers.Invert(System.Globalization.CultureInfo.InvariantCulture.CompareInfo.IndexOf(value.ToString(), this.StringValue, System.Globalization.CompareOptions.IgnoreCase) >= 0, Not);
                case StringMessageFilterComparers.StartsWith:
                    return Helpers.Invert(value.ToString().StartsWith(this.StringValue, comparison), Not);
                case StringMessageFilterComparers.EndsWith:
                    return Helpers.Invert(value.ToString().EndsWith(this.StringValue, comparison), Not);
                // Whitespace-only text counts as empty.
                case StringMessageFilterComparers.Empty:
                    return Helpers.Invert(string.IsNullOrWhiteSpace(value.ToString()), Not);
                case StringMessageFilterComparers.InDataTable:
                    // Needs the message part and its current data table, so it throws for plain
                    // text such as a workflow value.
                    if (part == null)
                    { throw new Exception("Sorry, filters checking if the value is in a datatable are not allowed in a workflow."); }
                    // Blank text, a bare "" or a missing data table gives false whatever Not says.
                    if (!part.HasDataTable || value.ToString() == "" || value.ToString() == "\"\"")
                    { return false; }
                    var isInDataTable = false;
                    var dataTable = part.GetCurrentDataTable;
                    if (dataTable != null && dataTable.Items.Count > 0)
                    {
                        foreach (var item in part.GetCurrentDataTable.Items)
                        {
                            if (item.Key.Equals(value.ToString(), comparison))
                            {
                                isInDataTable = true;
                                break;
                            }
                        }
                    }
                    else
                    { return false; }
                    return Helpers.Invert(isInDataTable, Not);
                // Value is parsed as an integer on each call, with null counting as 0; Validate
                // rejects entries that are not integers. Example: Value 3 and text abcd give 4 >
                // 3, which is a match.
                case StringMessageFilterComparers.LengthGreaterThan:
                    return Helpers.Invert(value.ToString().Length > int.Parse(Value != null ? Value.ToString() : "0"), Not);
                case StringMessageFilterComparers.LengthLessThan:
                    return Helpers.Invert(value.ToString().Length < int.Parse(Value != null ? Value.ToString() : "0"), Not);
                // Blank text is never title, upper or lower case, whatever Not says.
                case StringMessageFilterComparers.IsTitleCase:
                    if (string.IsNullOrWhiteSpace(value))
                    { return false; }
                   return Helpers.Invert(Helpers.IsTitleCase(value.ToString()), Not);
                case StringMessageFilterComparers.IsUpperCase:
                    if (string.IsNullOrWhiteSpace(value))
                    { return false; }
                    return Helpers.Invert(Helpers.IsUpperCase(value.ToString()), Not);
                case StringMessageFilterComparers.IsLowerCase:
                    if (string.IsNullOrWhiteSpace(value))
                    { return false; }
                    return Helpers.Invert(Helpers.IsLowerCase(value.ToString()), Not);
                // Splits StringValue on commas once and reuses the array until StringValue
                // changes. Items are not trimmed: "a,b" matches B when case is ignored, but "a, b"
                // holds " b", which b does not equal. An empty StringValue yields one empty item,
                // which matches empty text.
                case StringMessageFilterComparers.InList:
                   if (this.inListCurrentValue != this.StringValue)
                    {
                        inListItems = this.StringValue.Split(',');
                        inListCurrentValue = this.StringValue;
                    }
                    if (inListItems == null || inListItems.Length == 0)
                    { return false; }
                    return Helpers.Invert(inListItems.Any(x => x.Equals(value.ToString(), comparison)), Not);
                // Comparers not listed count as a match.
                default:
                    return true;
            }
        }

        /// <summary>
        /// Cache for InList: the split items and the StringValue they came from.
        /// </summary>
        string[] inListItems;
        string inListCurrentValue;


        /// <summary>
        /// Value's text, or an empty string when Value is null, so the string comparers never see
        /// null.
        /// </summary>
        public string StringValue
        {
            get
            {
                if (Value != null)
                {
                    return Value.ToString();
                }
                return "";
            }
        }
    }

    /// <summary>
    /// Compares the found text, parsed as an ISO 8601 date, against DateValue.
    /// </summary>
    [Serializable]
    public class DateMessageFilter : MessageFilter
    {
        /// <summary>
        /// Comparers that need no date get fixed text; the others show their description followed
        /// by Value as reformatted by Helpers.ParseISO8601StringToString, or "Not Set" when Value
        /// is null.
        /// </summary>
        public override string CriteriaText
        {
            get 
            {
                if (Comparer == DateMessageFilterComparers.Empty)
                {
                    return "empty";
                }
                if (Comparer == DateMessageFilterComparers.InMessage)
                {
                    return "in messsage";
                }
                 if (Comparer == DateMessageFilterComparers.InvalidDate)
                {
                    return "invalid date";
                }
                return Helpers.GetEnumDescription(this.Comparer) + " " + (this.Value != null ?Helpers.ParseISO8601StringToString(this.Value.ToString()):"Not Set");
            }
        }

        /// <summary>
        /// DateValue formatted with the current culture's full date and time pattern.
        /// </summary>
        public string FullDateTime
        {
            get
            {
                String formattedDate = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FullDateTimePattern;
                return String.Format("{0:" + formattedDate + "}", DateValue);
            }
        }

        public override string ToString()
        {
            return Path + " " + CriteriaText;
        }

        public DateMessageFilterComparers Comparer { get; set; }

        /// <summary>
        /// Only these five comparers need a date in Value, so only they make Process resolve ToPath
        /// into it.
        /// </summary>
        public override bool ComparerUsesValue()
        {
            if (Comparer == DateMessageFilterComparers.Equals || Comparer == DateMessageFilterComparers.GreaterThan || Comparer == DateMessageFilterComparers.GreaterThanOrEqualTo || Comparer == DateMessageFilterComparers.LessThan || Comparer == DateMessageFilterComparers.LessThanOrEqualTo)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Operands are written with DateValue on the left, so GreaterThan tests DateValue &lt;
        /// message date, meaning the message date is later than DateValue; LessThan and the
        /// OrEqualTo forms mirror this.
        /// </summary>
        public override bool Compare(string valueText)
        {
            if (valueText == null)
            {
                return (Comparer == DateMessageFilterComparers.InMessage && Helpers.Invert(false, Not));
            }
            if (Comparer == DateMessageFilterComparers.InMessage)
            {
                return Helpers.Invert(true, Not);
            }
            var value = valueText;
            // Only an exact empty string counts as empty here, whereas the text filter also counts
            // whitespace as empty.
            if (Comparer == DateMessageFilterComparers.Empty)
            {
                return Helpers.Invert(value.ToString() == "", Not);
            }
            // Blank or bare "" text fails every date comparer regardless of Not.
            if (value.ToString() == "" || value.ToString() == "\"\"")
            { return false; }
            switch (Comparer)
            {
                case DateMessageFilterComparers.Equals:
                    return Helpers.Invert(this.DateValue == Helpers.ParseISO8601String(value.ToString()), Not);
                case DateMessageFilterComparers.GreaterThan:
                    return Helpers.Invert(this.DateValue < Helpers.ParseISO8601String(value.ToString()), Not);
                case DateMessageFilterComparers.GreaterThanOrEqualTo:
                    return Helpers.Invert(this.DateValue <= Helpers.ParseISO8601String(value.ToString()), Not);
                case DateMessageFilterComparers.LessThan:
                    return Helpers.Invert(this.DateValue > Helpers.ParseISO8601String(value.ToString()), Not);
                case DateMessageFilterComparers.LessThanOrEqualTo:
                    return Helpers.Invert(this.DateValue >= Helpers.ParseISO8601String(value.ToString()), Not);
                // Counts as an invalid date when Helpers.ParseISO8601StringToString, given "x" as
                // its second argument, returns "x".
                case DateMessageFilterComparers.InvalidDate:
                    return Helpers.Invert(Helpers.ParseISO8601StringToString(value.ToString(), "x") == "x", Not);
                default:
                    return true;
            }
        }

        /// <summary>
        /// Same rules as Compare(string), applied to part.Text.
        /// </summary>
        public override bool Compare(BasePart part)
        {
            if (part == null)
            {
                return (Comparer == DateMessageFilterComparers.InMessage && Helpers.Invert(false, Not));
            }
            if (Comparer == DateMessageFilterComparers.InMessage)
            {
                return Helpers.Invert(true, Not);
            }
            var value = part.Text;
            if (Comparer == DateMessageFilterComparers.Empty)
            {
                return Helpers.Invert(value.ToString() == "", Not);
            }
            if (value.ToString() == "" || value.ToString() == "\"\"")
            { return false; }
            switch (Comparer)
            {
                case DateMessageFilterComparers.Equals:
                    return Helpers.Invert(this.DateValue == Helpers.ParseISO8601String(value.ToString()), Not);
                case DateMessageFilterComparers.GreaterThan:
                    return Helpers.Invert(this.DateValue < Helpers.ParseISO8601String(value.ToString()), Not);
                case DateMessageFilterComparers.GreaterThanOrEqualTo:
                    return Helpers.Invert(this.DateValue <= Helpers.ParseISO8601String(value.ToString()), Not);
                case DateMessageFilterComparers.LessThan:
                    return Helpers.Invert(this.DateValue > Helpers.ParseISO8601String(value.ToString()), Not);
                case DateMessageFilterComparers.LessThanOrEqualTo:
                    return Helpers.Invert(this.DateValue >= Helpers.ParseISO8601String(value.ToString()), Not);
                case DateMessageFilterComparers.InvalidDate:
                    return Helpers.Invert(Helpers.ParseISO8601StringToString(value.ToString(), "x") == "x", Not);
                default:
                    return true;
            }
        }

        /// <summary>
        /// A null Value reads as DateTime.MinValue; the setter stores the date in Value as an ISO
        /// 8601 string.
        /// </summary>
        public DateTime DateValue
        {
            get 
            {
                if (Value == null)
                { return DateTime.MinValue; }
                return Helpers.ParseISO8601String(Value != null ? Value.ToString(): "");
            }
            set {
                Value = Helpers.GetIso8601String(value);
            }
        }

        /// <summary>
        /// Comparers other than Empty, InMessage and InvalidDate need a date, so a DateValue of
        /// MinValue, as when Value is null, marks the filter invalid.
        /// </summary>
        public override void Validate()
        {
            base.Validate();
            if (this.IsValid && Comparer != DateMessageFilterComparers.InvalidDate)
            { 
                if(Comparer != DateMessageFilterComparers.Empty&& Comparer != DateMessageFilterComparers.InMessage)
                {
                    if (DateValue == DateTime.MinValue)
                    { IsValid = false; }
                }
            }
                
        }
    }

    [Serializable]
    public partial class ValidMessageFilter : MessageFilter
    {
        public override string CriteriaText
        { get {
                if (Comparer == ValidMessageFilterComparers.Valid)
                { return "valid message"; }
                return "invalid message"; } }

        public override string ToString()
        {
            return Path + " " + CriteriaText;
        }

        public ValidMessageFilterComparers Comparer { get; set; }

        /// <summary>
        /// A missing part counts as an invalid message; otherwise the answer comes from the part's
        /// Message.IsValid. Not plays no part in this filter's comparisons.
        /// </summary>
        public override bool Compare(BasePart part)
        {
            if (part == null)
            {
                if (Comparer == ValidMessageFilterComparers.Invalid)
                {
                    return true;
                }
                return false;
            }
            else
            {
                if (Comparer == ValidMessageFilterComparers.Invalid)
                {
                    return !part.Message.IsValid;
                }
                return part.Message.IsValid;
            }
        }

        /// <summary>
        /// A text carries no validation results, so a value found at the path counts as a valid
        /// message and a missing one as invalid, as in Compare(BasePart).
        /// </summary>
        public override bool Compare(string valueText)
        {
            if (valueText == null)
            {
                return Comparer == ValidMessageFilterComparers.Invalid;
            }
            return Comparer == ValidMessageFilterComparers.Valid;
        }

        /// <summary>
        /// Left empty, so the base path check is skipped and IsValid stays as it is.
        /// </summary>
        public override void Validate()
        {
             
        }
    }
}
