/*
 * Base type for one filter condition. It resolves a "from" value, and for comparers that need one
 * a "to" value, either from workflow variables or from a workflow message; subclasses decide the
 * match in Compare. Process fetches the from value, resolves the to value into Value when
 * ComparerUsesValue is true, and returns the inverse of Compare. EvaluateConditions walks a flat
 * list in which FilterGroup entries split the filters into clauses joined by And or Or. Setters
 * raise PropertyChanged for data binding, and the parsed PathSplitter is cached until Path, ToPath
 * or Validate clears it.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using DravaZo.Functions;
using DravaZo.Functions.Settings;

namespace DravaZo.MessageFilters
{
    [Serializable]
    public abstract class MessageFilter : System.ComponentModel.INotifyPropertyChanged
    {
        private string path;
        private string toPath;
        private bool isConjunctionVisible;
        private PathSplitter pathSplitter;
        private Guid fromSetting;
        private Guid toSetting;
        private MessageTypes toType;
        private bool includesRepeatFields = true;
        /// <summary>
        /// The UI host is left out of binary serialization, as are the PropertyChanged subscribers
        /// below, so a deserialized filter starts with neither.
        /// </summary>
        [NonSerialized]
        public DravaZo.Dialogs.IActivityHost ActivityHost;

        [field: NonSerialized]
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Subclasses decide a match from a message part or from plain text; the subclasses shown
        /// treat a null argument as a value that was not found.
        /// </summary>
        public abstract bool Compare(BasePart part);
        public abstract bool Compare(string valueText);

        /// <summary>
        /// Changing Path or ToPath drops the cached PathSplitter so that it is rebuilt from the new
        /// text.
        /// </summary>
        public string Path { get => path;
            set
            {
                path = value;
                pathSplitter = null;
            }
        }

        public string ToPath
        {
            get => toPath;
            set
            {
                toPath = value;
                pathSplitter = null;
            }
        }

        public Conjunctions Conjunction { get; set; }

        /// <summary>
        /// Raises PropertyChanged only when the value actually changes.
        /// </summary>
        public bool IsConjunctionVisible
        {
            get { return isConjunctionVisible; }
            set
            {
                if (isConjunctionVisible != value)
                {
                    isConjunctionVisible = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsConjunctionVisible"));
                }
            }
        }

        public abstract string CriteriaText { get;}

        /// <summary>
        /// Shallow copy: the namespace dictionaries, Value, the cached PathSplitter and the
        /// PropertyChanged subscribers are shared with the original.
        /// </summary>
        public MessageFilter Clone()
        {
            return (MessageFilter)this.MemberwiseClone();
        }

        /// <summary>
        /// Hides the conjunction on the first filter and on each filter right after a FilterGroup,
        /// because EvaluateConditions ignores it there; groups always show theirs. Example: [f1,
        /// f2, group, f3] shows only f2's and the group's.
        /// </summary>
        public static void ShowHideConditionalConjunctions(IList<MessageFilter> messageFilters)
         {
            bool lastRowAnd = true;
            for (int i = 0; i < messageFilters.Count; i++)
            {
                if (lastRowAnd && !(messageFilters[i] is FilterGroup))
                { messageFilters[i].IsConjunctionVisible = false; }
                else
                {
                    messageFilters[i].IsConjunctionVisible = true;
                }
                if (messageFilters[i] is FilterGroup)
                { lastRowAnd = true; }
                else
                {
                    lastRowAnd = false;
                }
            }
        }

        /// <summary>
        /// Built lazily from Path and left out of JSON.
        /// </summary>
        [JsonIgnore]
        public PathSplitter PathSplitter
        {
            get
            {
                if (pathSplitter == null)
                {
                    pathSplitter = new PathSplitter(this.Path);
                }
                return pathSplitter;
            }
        }

        [System.ComponentModel.DefaultValue(true)]
        public bool IncludesRepeatFields
        { get => includesRepeatFields;
            set => includesRepeatFields = value;
        }

        public object Value { get; set; }
        public bool JustReceived { get; set; }
        public bool Not { get; set; }

        /// <summary>
        /// used for some serialization
        /// </summary>
        public string NotString
        {
            get
            {
                if (Not)
                {
                    return "not";
                }
                return "is";
            }
            // Only the exact text "not" sets Not; any other text, such as "is", clears it.
            set { Not = value.ToString() == "not"; }
        }

        bool isValid = true;
        [System.ComponentModel.DefaultValue(true)]
        public bool IsValid
        {
            get { return this.isValid; }
            // Raises PropertyChanged on every set, even when the value is unchanged.
            set
            {
                this.isValid = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsValid"));
            }
        }

        /// <summary>
        /// Drops the cached splitter so it re-parses the current Path. Only the Unknown and HL7
        /// types take IsValid from it; other types leave IsValid as it was.
        /// </summary>
        public virtual void Validate()
        {
            pathSplitter = null;
            if (this.FromType == MessageTypes.Unknown || this.FromType == MessageTypes.HL7V2Path || this.FromType == MessageTypes.HL7V2)
            {
                this.IsValid = PathSplitter.IsValid;
            }
        }

        public virtual bool ComparerUsesValue()
        {
            return false;
        }
        /// <summary>
        /// Prefixes "not" or "is", e.g. "not empty" for a negated filter whose CriteriaText is
        /// "empty".
        /// </summary>
        internal string GetResultText()
        {
            return NotString + " " + CriteriaText;
        }

        ///<summary>
        /// <param name="filters">The filters to evaluate</param>
        /// <returns>Whether or not all filters evaluate to true</returns>
        public static bool EvaluateConditions(WorkflowInstance workflowInstance, List<MessageFilter> filters)
        {
            if (filters == null || filters.Count == 0)
            {
                return false;
            }
            bool? conditionResult = null; //resets the subclause each time a conditions
            bool conditionMet = true; //resets for the overall clause each time a conditions
            bool skipNextCompare = false; //Used when or conditions are confirmed to be true
            // Filters are read left to right with no precedence. Within a clause, an Or after a
            // true result skips the rest of the clause, an Or after a false result lets the next
            // filter decide, and an And stops evaluating once the clause is false.
            foreach (MessageFilter messageFilter in filters)
            {
                if (messageFilter is FilterGroup)
                {
                    var group = messageFilter as FilterGroup;
                    // An Or group closes the clause: if every earlier And-joined clause held and
                    // this one is true, the whole list is true at once; otherwise the next clause
                    // starts afresh with conditionMet reset.
                    if (group.Conjunction == Conjunctions.Or)
                    {
                        if (conditionMet)
                        {//short circuit
                            if (conditionResult == true)
                            {
                                return true;
                            }
                            else
                            {
                                conditionMet = true;
                            }
                        }
                        else
                        {
                            conditionMet = true;
                        }
                    }
                    else
                    {
                        // An And group marks the conditions as failed when the clause it closes is
                        // false; a clause with no result leaves conditionMet alone.
                        if (conditionResult == false)
                        {
                            //short circuit
                            conditionMet = false;
                        }
                    }
                    conditionResult = null;
                    skipNextCompare = false;
                }
                else
                {
                    if (!skipNextCompare)
                    {
                        // The first filter of a clause has no earlier result, so its Or is
                        // ignored.
                        if (messageFilter.Conjunction == Conjunctions.Or && conditionResult != null)
                        {
                            if (conditionResult == true)
                            {//short circuit
                                skipNextCompare = true;
                                continue;
                            }
                            else
                            {
                                // False Or X equals X, so the false result is cleared to let this
                                // filter be evaluated below.
                                conditionResult = true;
                            }
                        }
                        // Once an And-joined clause has failed, later filters are not evaluated
                        // until an Or group resets conditionMet.
                        if (conditionMet)
                        {
                            if (conditionResult != false)
                            {//short circuit
                                // Process returns the inverse of Compare, so this negation stores
                                // Compare's own result.
                                conditionResult = !messageFilter.Process(workflowInstance);
                            }
                        }
                    }
                }
            }
            // Example: [f1 false, And group, f2 true] sets conditionMet to false at the group, so
            // the list is false; [f1 false, Or group, f2 true] resets at the group and returns
            // f2's true.
            if (conditionMet)
            {
                // A group with no comparison counts as not met, as an empty list does.
                return conditionResult ?? false;
            }
            else
            {
                return false;
            }
        }


        public Guid FromSetting
        {
            get => fromSetting;
            set
            {
                fromSetting = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("FromSetting"));
            }
        }

        MessageTypes fromType = MessageTypes.TextWithVariables;
        [System.ComponentModel.DefaultValue(MessageTypes.TextWithVariables)]
        public MessageTypes FromType
        {
            get => fromType;
            set
            {
                fromType = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("FromType"));
            }
        }

        MessageSourceDirection fromDirection = MessageSourceDirection.variable;
        [System.ComponentModel.DefaultValue(MessageSourceDirection.variable)]
        public MessageSourceDirection FromDirection
        {
            get => fromDirection;
            set
            {
                fromDirection = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("FromDirection"));
            }
        }
        public Dictionary<string, string> FromNamespaces { get; set; }
        public Dictionary<string, string> ToNamespaces { get; set; }
        public Guid ToSetting { get => toSetting;
            set
            {
                toSetting = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("ToSetting"));
            }
        }
        public MessageTypes ToType
        {
            get { return toType; }
            set
            {
                toType = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("ToType"));
            }
        }

        MessageSourceDirection toDirection = MessageSourceDirection.variable;
        [System.ComponentModel.DefaultValue(MessageSourceDirection.variable)]
        public MessageSourceDirection ToDirection
        {
            get => toDirection;
            set
            {
                toDirection = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("ToDirection"));
            }
        }

        /// <summary>
        /// When the comparer needs a second value, a literal Value with no ToPath is moved once
        /// into ToPath as variable text. After that, Value is overwritten on each call with the
        /// resolved to value, which subclasses read as the expected value. This changes the
        /// filter's state and raises PropertyChanged.
        /// </summary>
        public virtual bool Process(WorkflowInstance workflowInstance)
        {
            var value = GetTheFromValue(workflowInstance);
            if (this.ComparerUsesValue())
            {
                if (this.ToPath == null && Value != null)
                {
                    this.ToPath = Value.ToString();
                    this.ToDirection = MessageSourceDirection.variable;
                    this.ToType = MessageTypes.TextWithVariables;
                    this.Value = null;
                }
                // From here on Value holds resolved text, not what the user entered.
                Value = GetTheToValue(workflowInstance);
            }
            return !Compare(value);

        }

        public virtual string GetTheFromValue(WorkflowInstance workflowInstance)
        {
            return GetTheValue(workflowInstance, this.Path, this.FromSetting, this.FromDirection, this.FromNamespaces);
        }

        public virtual string GetTheToValue(WorkflowInstance workflowInstance)
        {
            return GetTheValue(workflowInstance, this.ToPath, this.ToSetting, this.ToDirection, this.ToNamespaces);
        }

        /// <summary>
        /// Gets the actual value (checks the variables and the messages)
        /// </summary>
        /// <returns></returns>
        public static string GetTheValue(WorkflowInstance workflowInstance, string path, Guid setting, MessageSourceDirection direction, Dictionary<string, string> namespaces)
        {
            string result = "";
            // In variable mode, path is text with ${name} tokens, and each one is replaced by that
            // workflow variable: "Hi ${x}" with x = Bob gives "Hi Bob". Otherwise path is looked
            // up in the message selected by setting and direction, and a missing message gives an
            // empty string.
            if (direction == MessageSourceDirection.variable)
            {//this is specifically the old school variable filters
                foreach (var variableName in FunctionHelpers.GetListOfVariablesInText(path))
                {
                    path = path.Replace("${" + variableName + "}", workflowInstance.GetVariable(variableName));
                }
                result = path;
            }
            else
            {
                var message = workflowInstance.GetMessage(setting, direction);
                if (message != null)
                {
                    // XML messages get the namespace prefixes bound before the path is evaluated.
                    var xMessage = message as Functions.XMLMessage;
                    if (xMessage != null)
                    {
                        xMessage.CreateNamespaceManager(namespaces);
                    }
                    result = message.GetValueAtPath(path);
                }
            }
            return result;
        }
    }

    ///<summary>
    ///Filters used to group conditions
    ///</summary>
    [Serializable]
    public class FilterGroup : MessageFilter
    {

        /// <summary>
        /// Shows the group's Conjunction through its enum description.
        /// </summary>
        public override string CriteriaText

        {
            get
            {
                return Helpers.GetEnumDescription(Conjunction);
            }
        }

        /// <summary>
        /// EvaluateConditions handles groups as clause separators and never compares them; both
        /// overloads simply report a match.
        /// </summary>
        public override bool Compare(BasePart part)
        {
            return true;
        }

        public override bool Compare(string valueText)
        {
            return true;
        }
    }
}
