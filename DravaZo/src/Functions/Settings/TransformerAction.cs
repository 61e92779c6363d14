/*
 * Shared base for transformer actions, the steps that read a value from a source and do something
 * with it. By default Process reads the value at FromPath from a workflow variable text or a
 * message, then hands it to the subclass's SetTheToValue. Property setters raise PropertyChanged
 * so bound views refresh. Highlight marks actions whose source matches searched text.
 * SetIndentDepth walks an ordered list to indent conditional and For Each blocks and pair their
 * openers with their closers.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DravaZo.Functions.Settings
{
    [Serializable]

   
    public abstract class TransformerAction : ITransformerAction
    {
        protected TransformerAction()
        {
        }

        private string fromPath;

        /// <summary>
        /// The handler list is kept out of binary serialization, so listeners are not persisted
        /// with the action.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
        public abstract void SetTheToValue(WorkflowInstance workflowInstance, string fromValue);

       

        /// <summary>
        /// Subclasses with their own flow, such as custom or For Each actions, override this and do
        /// not go through SetTheToValue.
        /// </summary>
        public virtual void Process(WorkflowInstance workflowInstance)
        {
            var fromValue = GetTheFromValue(workflowInstance);
            SetTheToValue(workflowInstance, fromValue);
        }
        public void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// MemberwiseClone is shallow, so reference fields such as FromNamespaces stay shared
        /// unless an override replaces them.
        /// </summary>
        public virtual ITransformerAction Clone()
        {
            return (TransformerAction)MemberwiseClone();
        }
       
        public string FromPath
        {
            get { return fromPath; }
            set { fromPath = value; NotifyPropertyChanged("FromPath"); }
        }

        public Dictionary<string, string> FromNamespaces { get; set; }

        private Guid fromSetting;
        public Guid FromSetting { get { return fromSetting; } set { fromSetting = value; NotifyPropertyChanged("FromSetting"); } }

        /// <summary>
        /// New actions default to reading text with variables from the variable direction rather
        /// than from a message.
        /// </summary>
        private MessageTypes fromType = MessageTypes.TextWithVariables;
        [DefaultValue(MessageTypes.TextWithVariables)]
        public MessageTypes FromType { get { return fromType; } set { fromType = value; NotifyPropertyChanged("FromType"); } }

        private MessageSourceDirection fromDirection = MessageSourceDirection.variable;
        [DefaultValue(MessageSourceDirection.variable)]
        public MessageSourceDirection FromDirection { get { return fromDirection; } set { fromDirection = value; NotifyPropertyChanged("FromDirection"); } }

        [Newtonsoft.Json.JsonIgnore]
        public string Description { get { return this.ToString(); } }

        public abstract string TransformerName { get; }
        public virtual void PrepareIteration(WorkflowInstance workflowInstance)
        {
        }
        public virtual void Prepare(WorkflowInstance workflowInstance)
        {
        }

        public virtual string GetTheFromValue(WorkflowInstance workflowInstance)
        {

            return GetTheValue(workflowInstance, FromPath, FromSetting, FromDirection, FromNamespaces);

        }

        /// <summary>
        /// With the variable direction the path is literal text: "Total ${count}" with count = "3"
        /// gives "Total 3". Any other direction looks up the message for that setting and direction
        /// and reads the value at the path. When no message is found the result is an empty string.
        /// </summary>
        public static string GetTheValue(WorkflowInstance workflowInstance, string path, Guid setting, MessageSourceDirection direction, Dictionary<string, string> namespaces)
        {
            //If a direct Value mode probably need to map the variable in the path.
            string fromValue = "";
            if (direction == MessageSourceDirection.variable)
            {
                var variables = FunctionHelpers.GetListOfVariablesInText(path);

                foreach (var variableName in variables)
                {
                    path = path.Replace("${" + variableName + "}", workflowInstance.GetVariable(variableName));
                }
                fromValue = path;
            }
            else
            {
                var message = workflowInstance.GetMessage(setting, direction);

                if (message != null)
                {

                    var xml = message as XMLMessage;
                    // XML needs the namespace prefixes registered before GetValueAtPath can
                    // resolve prefixed paths.
                    xml?.CreateNamespaceManager(namespaces);

                    fromValue = message.GetValueAtPath(path);
                }
            }

            return fromValue;
        }

        [NonSerialized]
        private bool isHighlighted;
        public bool IsHighlighted { get { return isHighlighted; } set { isHighlighted = value; NotifyPropertyChanged("IsHighlighted"); } }

        public virtual void Highlight(string text, MessageSourceDirection direction, Guid setting)
        {
            if (string.IsNullOrEmpty(text))
            {
                IsHighlighted = false;
                return;
            }

            IsHighlighted = HighlightTextValue(FromPath, fromSetting, FromDirection, text, direction, setting);
        }


        /// <summary>
        /// A variable-direction search is a case-insensitive substring test on the path. For a
        /// message search, direction and setting must both match. The path must then equal the text
        /// or contain it as a whole word: "PID" matches "PID-3.1" because '-' ends a word, but it
        /// does not match "PIDX". A null path never matches.
        /// </summary>
        protected virtual bool HighlightTextValue(string path, Guid pathSetting, MessageSourceDirection pathDirection, string text, MessageSourceDirection direction, Guid setting)
        {

            if (path != null)
            {
                if (direction == MessageSourceDirection.variable)
                {
                    if (path.IndexOf(text, StringComparison.InvariantCultureIgnoreCase) > -1)
                    {
                        return true;
                    }
                }
                else
                {

                    if (direction == pathDirection && setting == pathSetting)
                    {
                        // Regex.Escape makes characters such as '.' or '[' in the searched text
                        // match literally.
                        if (path.Equals(text, StringComparison.InvariantCultureIgnoreCase) || Regex.Match(path, "\\b" + Regex.Escape(text) + "\\b", RegexOptions.IgnoreCase).Success)
                        {
                            return true;
                        }
                    }

                }

            }

            return false;
        }

        int indentDepth;

        /// <summary>
        /// Left out of JSON because SetIndentDepth recomputes it from the list order.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public int IndentDepth { get { return indentDepth; } set { indentDepth = value; NotifyPropertyChanged("IndentDepth"); } }

        /// <summary>
        /// Indents by 5 for each open block. A closer first drops back a step, never below 0, so it
        /// lines up with its opener. An opener is drawn at the current depth and then deepens the
        /// indent. Conditional and For Each openers are paired on separate stacks. For example [For
        /// Each, A, Next] gives depths 0, 5, 0, and the For Each and Next share PairId 1. A closer
        /// with no opener gets PairId 0.
        /// </summary>
        public static void SetIndentDepth(IList<ITransformerAction> transformers)
        {
            int indentStep = 5;
            int indent = 0;
            int pairId = 0;
            Stack<int> nextIds = new Stack<int>();
            Stack<int> conditionalIds = new Stack<int>();
            foreach (var transformer in transformers)
            {
                // PairId values are 1-based positions in the list, so each opener gets a distinct
                // id.
                pairId++;
                if (transformer is EndConditionalTransformerAction)
                {
                    indent -= indentStep;
                    if (indent < 0)
                    {
                        indent = 0;
                    }

                    if (conditionalIds.Count > 0)
                    {
                        ((EndConditionalTransformerAction)transformer).PairId = conditionalIds.Pop();
                    }
                    else
                    {
                        ((EndConditionalTransformerAction)transformer).PairId = 0;
                    }
                }
                else if (transformer is NextTransformerAction)
                {
                    indent -= indentStep;
                    if (indent < 0)
                    {
                        indent = 0;
                    }

                    if (nextIds.Count > 0)
                    {
                        ((NextTransformerAction)transformer).PairId = nextIds.Pop();
                    }
                    else
                    {
                        ((NextTransformerAction)transformer).PairId = 0;
                    }

                }

                // Assigned after any closer has stepped back and before any opener steps in.
                transformer.IndentDepth = indent;

                if (transformer is BeginConditionalTransformerAction)
                {
                    indent += indentStep;
                    ((BeginConditionalTransformerAction)transformer).PairId = pairId;
                    conditionalIds.Push(pairId);
                    
                }
                else if (transformer is ForEachTransformerAction)
                {
                    indent += indentStep;
                    ((ForEachTransformerAction)transformer).PairId = pairId;
                    nextIds.Push(pairId);
                    
                }
            }
        }
    }

    [Serializable]
    public abstract class TransformerActionWithFormatting : TransformerAction, IValueCanBeFormatted
    {
        /// <summary>
        /// The attribute records the default, and the initializer sets it.
        /// </summary>
        [DefaultValue(50)]
        public int TruncationLength { get; set; }=50;
        public int Start { get; set; }
        public int End { get; set; }
        public Encodings Encoding { get; set; }


        public string Format { get; set; }

        /// <summary>
        /// True whenever Format holds any non-empty text.
        /// </summary>
        public bool hasFormat { get { return !string.IsNullOrEmpty(Format); } }

        public bool IsActivityBinding { get; set; }

        
        public TextFormats TextFormat { get; set; }
        public Truncation Truncation { get; set; }
        public int PaddingLength { get; set; }
        public string Replace { get; set; }
        public string ReplaceWith { get; set; }
        public string Remove { get; set; }

        public string Lookup { get; set; }
    }
}
