using DravaZo.HL7Descriptions;
using DravaZo.Integrations;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace DravaZo
{
    /// <summary>
    /// Field which has components
    /// </summary>
    [DebuggerDisplay("{DebuggerDisplay,nq}")]
    [DebuggerTypeProxy(typeof(FieldDebuggingProxy))]
    public class Field : BasePart, IHL7Field
    {
        /// <summary>
        /// creates an Field
        /// </summary>
        /// <param name="text">text of the whole field including components and sub components</param>
        /// <param name="parent">usually a segment</param>
        /// <param name="locationCode">what part of the parent it is</param>
        /// <param name="index">where it lives in the parent list</param>
        /// <param name="documentLocation">where it lives in the document</param>
        /// <param name="xPart">message desription that relates to this field</param>
        public Field(string text, BasePart parent, string locationCode, int index, int documentLocation, XBasePart xPart)
            : base(text, parent, locationCode, index, documentLocation, xPart)
        {
        }

        private string DebuggerDisplay
        {
            get
            {
                // The path is computed once here and again for the truncation width below; both
                // calls must give the same string for the padding maths to line up.
                string path = GetPath();
                string description = "";
                string padString = "                                                            ";
                if (XPart != null)
                    description = Helpers.TruncateString(XPart.Description, System.Math.Max(27 - GetPath().Length, 12));

                // Pads the path and description to roughly 60 columns so values line up in the
                // debugger. The 0.85 factor shrinks the pad less than the text grows; e.g. a path
                // of 10 and description of 12 give 60 - 18 = 42 characters of "(description) "
                // plus spaces. A path and description totalling more than about 70 characters
                // makes the length negative and Substring throws.
                return path + "(" + (description + ") " + padString).Substring(0, 60 - ((int)((path.Length + description.Length) * .85))) + "  =" + Text;
            }
        }

        /// <summary>
        /// this builds all the components, if they are present.
        /// Trys to fait components by location code, if it can't then it tries by index, and if it still can't it should just add it to the list.
        /// </summary>
        protected override void LoadChildParts()
        {
            // Components must be assigned before HasChildren and ChildParts, since both are
            // derived from it.
            Components = GetComponents(this);
            HasChildren = Components.Count > 0;
            // ChildParts follows the dictionary's insertion order, which is ascending component
            // number, so ToString rebuilds the text in the original order.
            ChildParts = Components.Values.Cast<BasePart>().ToList();
        }

        /// <summary>
        /// Dictionary of components, indexed by location code
        /// </summary>
        public Dictionary<string, Component> Components { get; set; }

        /// <summary>
        /// The component currently selected
        /// </summary>
        public Component CurrentComponent { get { return (Component)CurrentChildPart; } }

        /// <summary>
        /// Returns a cointaining the current path through the heierarcy
        /// </summary>
        /// <returns>Destination path</returns>
        public override string GetCurrentPath()
        {
            // Builds a dotted path down through the selected component, e.g. "3.2.1"; stops at
            // this field when nothing below it is selected.
            if (CurrentChildPart != null)
                return LocationCode + "." + CurrentChildPart.GetCurrentPath();
            else
                return LocationCode;
        }

        ///<inheritdoc/>
        public override string GetPath()
        {
            string path = "";
            if (Parent != null)
                path = Parent.GetPath();
            // The field is joined to its parent's path with a dash, e.g. a parent path "PID" and
            // location code "5" give "PID-5".
            return path + "-" + LocationCode;
        }

        /// <summary>
        /// Is this not the original version of the field, i.e. is it using []'s
        /// </summary>
        public bool IsRepeatField { get { return LocationCode.Contains("["); } }

        /// <summary>
        /// is this field repeated
        /// </summary>
        public bool IsFieldRepeated { get; set; }

        ///<inheritdoc/>
        public override string GetDescriptionName()
        {
            // Index is zero based, so it is shifted by one when shown under a parent; without a
            // parent the raw index is used.
            if (Parent == null)
                return Index.ToString();
            else
                return Parent.GetDescriptionName() + "." + (Index + 1);
        }

        /// <summary>
        /// split up the field into components, based on the ^ character
        /// </summary>
        /// <param name="field">The field containing subfields separated by ^</param>
        /// <returns>an array of fields</returns>
        public string[] SplitFieldsIntoComponents(string field)
        {
            return Split(field, Message.ComponentSeperator);
        }

        /// <summary>
        /// builds the components collection based on component seperator
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, Component> GetComponents(Field field)
        {
            // Builds from the field's current text, not from the existing Components, so a field
            // whose text has changed is reparsed.
            return GetComponents(field.Text);
        }

        /// <summary>
        /// builds the components collection based on component seperator
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, Component> GetComponents(string text)
        {
            //check if there are actually any components
            if(text == Message.SeperatorText)
            {
                // A field holding exactly the separator text is treated as having no components,
                // which also stops its encoding characters being split.
                return new Dictionary<string, Component>();
            }
            string[] comps = SplitFieldsIntoComponents(text);
            Dictionary<string, Component> components = new Dictionary<string, Component>();
            // Components are only created when there are at least two pieces or the single piece
            // contains a sub-component separator; plain text yields an empty dictionary, so
            // HasChildren stays false.
            if (comps.GetUpperBound(0) > 0 || (comps[0].Contains(Message.SubComponentSeperator)))
            {
                int i = 0;
                int componentOffset = 0;

                foreach (string component in comps)
                {
                    // Location codes are one based, so the first component is "1".
                    string locationTag = (i + 1).ToString();

                    // When the message is not being shown, existing Component objects are reused
                    // and reinitialised rather than rebuilt, keeping references held elsewhere
                    // valid.
                    if (!Message.GetIsShown() && Components != null && Components.ContainsKey(locationTag))
                    {
                        //this is to load the part on demand
                        Component existingComponent = Components[locationTag];
                        // Clearing IsLoaded makes the reused component reparse its children from
                        // the new text on next access.
                        existingComponent.IsLoaded = false; //forces this to be reloaded
                        // The definition is passed as null here, so a reused component relies on
                        // what it already holds.
                        existingComponent.Initialize(component, this, (i + 1).ToString(), i, componentOffset, null);

                        components.Add(locationTag, existingComponent);
                    }
                    else
                    {
                        Component newComponent = new Component(component, this, (i + 1).ToString(), i, componentOffset, GetDefinitionByIndex(i));
                        components.Add(locationTag, newComponent);
                    }

                    i += 1;
                    // Tracks each component's offset in the field text, adding one for the
                    // separator; e.g. "AB^CDE^F" gives offsets 0, 3 and 7.
                    componentOffset += (component.Length + 1);

                } //end foreach component
            } //end if components

            return components;
        }

        ///<inheritdoc/>
        public override BasePart GetPart(PathSplitter path)
        {
            // Components are built lazily, so Load must run before any lookup.
            Load();
            if (!string.IsNullOrEmpty(path.Component))
            {
                var com = GetComponent(path);
                // A path ending at the component returns it even when null, so a missing component
                // gives null.
                if (path.PathTerminationPoint == PathTypes.Component)
                    return com;
                else if (com != null)
                {
                    var subcom = com.GetPart(path);
                    if (subcom != null)
                        return subcom;
                    else
                    {
                        // A component without sub-components still answers a request for
                        // sub-component "1", since its whole text is that first sub-component.
                        if (path.SubComponent == "1")
                            return com;
                    }
                }
            }
            return null;

        }

        /// <summary>
        /// Gets a component based on the couple of parts of a path
        /// </summary>
        /// <param name="path">The path to a component</param>
        /// <returns></returns>
        public BasePart GetComponent(PathSplitter path)
        {
            // Does not call Load, so callers must have loaded the field first, as GetPart and
            // SetCurrentPath do.
            if (Components.ContainsKey(path.Component))
            {
                return Components[path.Component];
            }
            return null;
        }

        /// <inheritdoc/>
        public IHL7Component GetComponent(int componentLocation)
        {
            Load();
            string loc = componentLocation.ToString();
            return GetComponent(loc);
        }

        /// <inheritdoc/>
        public IHL7Component GetComponent(int componentLocation, int repeatIndex)
        {
            Load();
            string loc = componentLocation.ToString();
            // Repeat 1 is the unbracketed code; later repeats use the bracketed form, e.g.
            // component 4 repeat 2 is "4[2]".
            if (repeatIndex > 1)
                loc += "[" + repeatIndex.ToString() + "]";

            return GetComponent(loc);
        }

        /// <inheritdoc/>
        public IHL7Component GetComponent(string locationCode)
        {
            Load();
            if (Components.ContainsKey(locationCode))
            {
                return Components[locationCode];
            }
            return null;
        }

        /// <inheritdoc/>
        public override PositionInTheDocument SetCurrentPath(PathSplitter path)
        {
            Load();
            if (!string.IsNullOrEmpty(path.Component))
            {
                // Overwrites the selection even when the lookup fails, so a bad path clears the
                // current component.
                CurrentChildPart = GetComponent(path);
                if (CurrentChildPart != null)
                {
                    var pos = CurrentChildPart.SetCurrentPath(path);
                    if (pos != null)
                    {
                        // The child's position is relative to the component, so the component's
                        // offset is added to make it relative to this field.
                        pos.Start += CurrentComponent.LocationOfFirstCharacter;
                        return pos;
                    }
                    else
                        return new PositionInTheDocument(CurrentComponent.LocationOfFirstCharacter, CurrentComponent.Text.Length);
                }
            }
            return null;
        }

        /// <summary>
        /// if this is a header. Defined as not having a locationCode
        /// </summary>
        public bool IsHeader { get { return LocationCode == ""; } }

        /// <summary>
        /// if this is repeated, then it should have a repeated group marker, e.g. "zm111". This is used to associate other parts of the repeat if needed
        /// </summary>
        public string RepeatGroup { set; get; }

        /// <summary>
        /// get a list of fields which have the same repeat group, excluding the field in question
        /// </summary>
        /// <returns></returns>
        public List<Field> GetRelatedRepeatField()
        {
            // Excludes this field by default, unlike GetRelatedRepeatFields which includes it by
            // default.
            return GetRelatedRepeatField(true);
        }

        /// <summary>
        /// get a list of fields which have the same repeat group, excluding the field in question
        /// </summary>
        /// <returns></returns>
        public List<Field> GetRelatedRepeatField(bool excludeCurrent)
        {
            List<Field> fields = new List<Field>();
            if(Parent != null && !string.IsNullOrEmpty(RepeatGroup))
            {
                // The cast assumes every child of the parent is a Field; any other part type
                // throws.
                foreach (Field p in Parent.ChildParts)
                {
                    if (p.RepeatGroup == RepeatGroup)
                    {
                        // Fields are matched to this one by location code, not by reference.
                        if(!excludeCurrent || p.LocationCode != LocationCode)
                            fields.Add(p);

                    }
                }
            }
            return fields;
        }

        /// <inheritdoc/>
        public ICollection<IHL7Field> GetRelatedRepeatFields()
        {
            return GetRelatedRepeatFields(false);
        }

        /// <inheritdoc/>
        public ICollection<IHL7Field> GetRelatedRepeatFields(bool excludeCurrent)
        {
            return new System.Collections.ObjectModel.Collection<IHL7Field>(GetRelatedRepeatField(excludeCurrent).ToArray());
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            string text = "";
            // Without built components the stored text is returned unchanged.
            if (Components != null && Components.Count > 0) //text only fields wont have subfields
            {
                foreach (var part in ChildParts)
                {
                    // Parts with children are rebuilt recursively so their edits are reflected;
                    // leaf parts use their text directly.
                    if(part.HasChildren)
                        text += part.ToString() + Message.ComponentSeperator;
                    else
                        text += part.Text + Message.ComponentSeperator;
                }
            }
            else
                return Text;

            // Removes the trailing separator added after the last part; the check is ordinal so
            // culture rules cannot affect the match.
            if (text.EndsWith(Message.ComponentSeperator, System.StringComparison.Ordinal))
                text = text.Substring(0, text.Length - 1);
            return text;
        }

        ///<inheritdoc/>
        public IHL7Components GetComponents()
        {
            Load();
            return new Components(Components.Values.ToList<IHL7Component>());
        }

        /// <inheritdoc/>
        public void SetTextEncoded(string text)
        {
            ((IHL7Part)this).SetText(Helpers.HL7Encode(text));
        }

        /// <inheritdoc/>
        void IHL7Part.SetText(string text)
        {
            // The text is set first and then pushed up to the parent so the segment and message
            // text stay in step.
            SetTextQuietly(text);
            RebuildParentTextQuietly();
        }
    }
    /// <summary>
    /// This is a proxy class, which is used while debugging to extract some extra information which is useful during while debugging.
    /// </summary>
    public class FieldDebuggingProxy
    {
        /// <summary></summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public Field BaseType { get; set; }
        /// <summary></summary>
        /// <param name="basetype"></param>
        public FieldDebuggingProxy(Field basetype)
        {
            BaseType = basetype;
        }

        /// <summary></summary>
        public string Text { get { return BaseType.Text; } }
        /// <summary></summary>
        public string LocationCode { get { return BaseType.LocationCode; } }
        /// <summary></summary>
        public bool IsFieldRepeated { get { return BaseType.IsFieldRepeated; } }
        /// <summary></summary>
        public System.Collections.Generic.ICollection<IHL7Component> DebugHelperComponents { get { return BaseType.GetComponents(); } }

        /// <summary></summary>
        public string DebugHelperDescription
        {
            get
            {
                if (BaseType.XPart != null)
                    return BaseType.XPart.Description;
                else
                    return "Unavailable";
            }
        }
    }
    /// <summary>
    /// fields, i.e. all the things seperated by pipes,
    /// </summary>
    public class Fields : System.Collections.ObjectModel.Collection<IHL7Field>, IHL7Fields
    {
        /// <summary>
        /// Empty new instance of fields.
        /// </summary>
        public Fields()
        {
        }

        /// <summary>
        /// Initializes a new instance of the System.Collections.ObjectModel.Collection`1 class
        /// that contains elements copied from the specified list
        /// </summary>
        /// <param name="fields">The list whose elements are copied to the new list.</param>
        /// <exception cref="System.ArgumentNullException">list is null</exception>
        public Fields(IList<IHL7Field> fields) : base(fields)
        {
        }

        /// <summary>
        /// Initializes a new instance of the System.Collections.ObjectModel.Collection`1 class
        /// that contains elements copied from the specified list
        /// </summary>
        /// <param name="fields">The list whose elements are copied to the new list.</param>
        /// <exception cref="System.ArgumentNullException">list is null</exception>
        public Fields(IEnumerable<IHL7Field> fields) : base(fields.ToList())
        {
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return string.Join("|", this.Items);
        }
    }


}
