using DravaZo.HL7Descriptions;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace DravaZo
{
    /// <summary>
    /// A part of an HL7 message: the message, a segment, field, component or sub component.
    /// Each part keeps its own text; its child parts are built from that text when first needed.
    /// </summary>
    public abstract class BasePart : INotifyPropertyChanged
    {
        private string text;
        private BasePart currentChildPart;

        /// <summary>
        /// creates a part with no text, which is filled in later by Initialize
        /// </summary>
        protected BasePart()
        {
        }

        /// <summary>
        /// creates a part
        /// </summary>
        /// <param name="text">text of the whole part including its children</param>
        /// <param name="parent">the part this lives in</param>
        /// <param name="locationCode">what part of the parent it is</param>
        /// <param name="index">where it lives in the parent list</param>
        /// <param name="documentLocation">where it starts in the parent's text</param>
        /// <param name="xPart">message desription that relates to this part</param>
        protected BasePart(string text, BasePart parent, string locationCode, int index, int documentLocation, XBasePart xPart)
        {
            Initialize(text, parent, locationCode, index, documentLocation, xPart);
        }

        /// <summary>
        /// Sets up the part. A null description keeps the one the part already holds.
        /// </summary>
        public void Initialize(string text, BasePart parent, string locationCode, int index, int documentLocation, XBasePart xPart)
        {
            this.text = text;
            Parent = parent;
            LocationCode = locationCode;
            Index = index;
            LocationOfFirstCharacter = documentLocation;
            if (xPart != null)
                XPart = xPart;
        }

        /// <summary>
        /// builds the child parts from the text
        /// </summary>
        protected abstract void LoadChildParts();

        /// <summary>
        /// Builds the child parts if they have not been built since the text was last set
        /// </summary>
        public void Load()
        {
            if (!IsLoaded)
                Reload();
        }

        /// <summary>
        /// Rebuilds the child parts from the text
        /// </summary>
        public virtual void Reload()
        {
            LoadChildParts();
            IsLoaded = true;
        }

        /// <summary>
        /// true once the child parts have been built from the current text
        /// </summary>
        public bool IsLoaded { get; set; }

        /// <summary>
        /// The text of the part, including all its children. Setting it updates the parents' text as well.
        /// </summary>
        public string Text
        {
            get { return text; }
            set { SetText(value); }
        }

        /// <summary>
        /// Sets the text, rebuilds the parents' text from it and tells the message that the text has changed
        /// </summary>
        public void SetText(string value)
        {
            int oldLength = text == null ? 0 : text.Length;
            SetTextQuietly(value);
            RebuildParentTextQuietly();
            Message?.RaiseTextUpdated(this, oldLength);
            RaisePropertyChanged("Text");
        }

        /// <summary>
        /// Sets the text without telling anyone; the child parts are rebuilt when next needed
        /// </summary>
        public void SetTextQuietly(string value)
        {
            text = value;
            IsLoaded = false;
        }

        /// <summary>
        /// Rebuilds the text of each parent, up to the message, from its child parts
        /// </summary>
        public void RebuildParentTextQuietly()
        {
            if (Parent != null)
            {
                Parent.SetTextQuietly(Parent.ToString());
                Parent.RebuildParentTextQuietly();
            }
        }

        /// <summary>
        /// splits the text on the separator. A separator of one character is taken as it is, a longer one as a regular expression, e.g. "\r\n|\r|\n"
        /// </summary>
        public string[] Split(string text, string separator)
        {
            if (separator.Length == 1)
                return text.Split(separator[0]);
            return Regex.Split(text, separator);
        }

        /// <summary>
        /// the part this lives in, null for the message
        /// </summary>
        public BasePart Parent { get; private set; }

        /// <summary>
        /// the message this part belongs to
        /// </summary>
        public Message Message
        {
            get { return this as Message ?? Parent?.Message; }
        }

        /// <summary>
        /// the parts this is made of
        /// </summary>
        public List<BasePart> ChildParts { get; set; }

        /// <summary>
        /// The child part currently selected
        /// </summary>
        public BasePart CurrentChildPart
        {
            get { return currentChildPart; }
            set
            {
                currentChildPart = value;
                RaisePropertyChanged("CurrentChildPart");
            }
        }

        /// <summary>
        /// true when the text was split into child parts
        /// </summary>
        public bool HasChildren { get; set; }

        /// <summary>
        /// true when the parent has other parts besides this one
        /// </summary>
        public bool HasSiblings()
        {
            return Parent != null && Parent.ChildParts != null && Parent.ChildParts.Count > 1;
        }

        /// <summary>
        /// what part of the parent it is, e.g. "3" or "3[2]" for a field, "OBX[2]" for a segment
        /// </summary>
        public string LocationCode { get; private set; }

        /// <summary>
        /// the whole path of the part, e.g. "MSH-9.1"
        /// </summary>
        public string FullLocationCode
        {
            get { return GetPath(); }
        }

        /// <summary>
        /// where it lives in the parent list, counted from 0; -1 for the name at the start of a segment
        /// </summary>
        public int Index { get; private set; }

        /// <summary>
        /// where the part starts in its parent's text; for a segment, in the message text
        /// </summary>
        public int LocationOfFirstCharacter { get; set; }

        /// <summary>
        /// where the part is in the message text
        /// </summary>
        public PositionInTheDocument PositionInTheDocument
        {
            get
            {
                int start = LocationOfFirstCharacter;
                for (var part = Parent; part != null; part = part.Parent)
                    start += part.LocationOfFirstCharacter;
                return new PositionInTheDocument(start, Text.Length);
            }
        }

        /// <summary>
        /// where the cursor is in the document
        /// </summary>
        public int CursorLocation { get; set; }

        /// <summary>
        /// the message description of this part
        /// </summary>
        public XBasePart XPart { get; set; }

        /// <summary>
        /// the description of the child part at the index, or null when there is none
        /// </summary>
        public XBasePart GetDefinitionByIndex(int index)
        {
            if (XPart != null)
            {
                var childParts = XPart.GetChildParts();
                if (childParts != null && index >= 0 && index < childParts.Count)
                    return childParts[index];
            }
            return null;
        }

        /// <summary>
        /// the description of the part, empty when it is not described
        /// </summary>
        public string Description
        {
            get { return XPart != null ? XPart.Description : ""; }
        }

        /// <summary>
        /// the id of the table of values for this part, e.g. HL70001; empty when it has none
        /// </summary>
        public string DataTableId
        {
            get { return XPart != null ? XPart.DataTableId : ""; }
        }

        /// <summary>
        /// true if the part's values come from a table
        /// </summary>
        public bool HasDataTable
        {
            get { return !string.IsNullOrEmpty(DataTableId); }
        }

        /// <summary>
        /// the table of values for this part
        /// </summary>
        public XDataTable GetCurrentDataTable
        {
            get { return Message.DescriptionManager.GetDataTable(DataTableId); }
        }

        /// <summary>
        /// Returns the path through the selected child parts
        /// </summary>
        public abstract string GetCurrentPath();

        /// <summary>
        /// Returns the path of this part, e.g. "PID-3[2].1"
        /// </summary>
        public virtual string GetPath()
        {
            return LocationCode;
        }

        /// <summary>
        /// the name that the message description knows the part by, e.g. "PID.5"
        /// </summary>
        public abstract string GetDescriptionName();

        /// <summary>
        /// Gets the part at the path, or null if it is not there
        /// </summary>
        public abstract BasePart GetPart(PathSplitter path);

        /// <summary>
        /// Selects the part at the path and returns where it is relative to this part
        /// </summary>
        public abstract PositionInTheDocument SetCurrentPath(PathSplitter path);

        /// <summary>
        /// Selects the child part at the location (relative to this part) and the child parts within it
        /// </summary>
        /// <returns>the child part selected, null if there is none at the location</returns>
        public virtual BasePart SetCurrentLocation(int location)
        {
            Load();
            BasePart found = null;
            if (ChildParts != null)
            {
                foreach (var part in ChildParts)
                {
                    // the character just after a part, its separator, still counts as the part
                    if (location >= part.LocationOfFirstCharacter && location <= part.LocationOfFirstCharacter + part.Text.Length)
                    {
                        found = part;
                        part.SetCurrentLocation(location - part.LocationOfFirstCharacter);
                        break;
                    }
                }
            }
            CurrentChildPart = found;
            return found;
        }

        /// <summary>
        /// Makes this part the current one in each of its parents
        /// </summary>
        public virtual void SetAsCurrentItem()
        {
            if (Parent != null)
            {
                Parent.CurrentChildPart = this;
                Parent.SetAsCurrentItem();
            }
        }

        /// <summary>
        /// Occurs when a property value changes
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the PropertyChanged event
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// tells the view that the list of segments has changed
        /// </summary>
        protected void RaiseAllSegmentsChanged()
        {
            RaisePropertyChanged("AllSegments");
        }

        /// <summary>
        /// tells the view that the selected part has changed
        /// </summary>
        protected void RaiseCurrentPartChanged()
        {
            RaisePropertyChanged("CurrentPart");
        }

        /// <summary>
        /// tells the view that the message descriptions have changed
        /// </summary>
        protected void RaiseDescriptionManagerChanged()
        {
            RaisePropertyChanged("DescriptionManager");
        }
    }
}
