using DravaZo.HL7Descriptions;
using DravaZo.Integrations;
using System.Collections.Generic;
using System.Linq;

namespace DravaZo
{
    /// <summary>
    /// Component of a field, which has sub components
    /// </summary>
    public class Component : BasePart, IHL7Component
    {
        /// <summary>
        /// creates a Component
        /// </summary>
        /// <param name="text">text of the whole component including sub components</param>
        /// <param name="parent">the field</param>
        /// <param name="locationCode">what part of the field it is</param>
        /// <param name="index">where it lives in the parent list</param>
        /// <param name="documentLocation">where it starts in the field text</param>
        /// <param name="xPart">message desription that relates to this component</param>
        public Component(string text, BasePart parent, string locationCode, int index, int documentLocation, XBasePart xPart)
            : base(text, parent, locationCode, index, documentLocation, xPart)
        {
        }

        /// <summary>
        /// Dictionary of sub components, indexed by location code
        /// </summary>
        public Dictionary<string, SubComponent> SubComponents { get; set; }

        /// <summary>
        /// The sub component currently selected
        /// </summary>
        public SubComponent CurrentSubComponent { get { return (SubComponent)CurrentChildPart; } }

        /// <summary>
        /// builds the sub components, split on the &amp; character. Plain text has none.
        /// </summary>
        protected override void LoadChildParts()
        {
            SubComponents = new Dictionary<string, SubComponent>();
            string[] subComponentTexts = Split(Text, Message.SubComponentSeperator);
            if (subComponentTexts.Length > 1)
            {
                int location = 0;
                for (int i = 0; i < subComponentTexts.Length; i++)
                {
                    string locationCode = (i + 1).ToString();
                    SubComponents.Add(locationCode, new SubComponent(subComponentTexts[i], this, locationCode, i, location, GetDefinitionByIndex(i)));
                    location += subComponentTexts[i].Length + 1;
                }
            }
            HasChildren = SubComponents.Count > 0;
            ChildParts = SubComponents.Values.Cast<BasePart>().ToList();
        }

        /// <inheritdoc/>
        public IHL7SubComponents GetSubComponents()
        {
            Load();
            return new SubComponents(SubComponents.Values.ToList<IHL7SubComponent>());
        }

        /// <inheritdoc/>
        public IHL7SubComponent GetSubComponent(int subComponentLocation)
        {
            return GetSubComponent(subComponentLocation.ToString());
        }

        /// <inheritdoc/>
        public IHL7SubComponent GetSubComponent(string locationCode)
        {
            Load();
            if (SubComponents.ContainsKey(locationCode))
                return SubComponents[locationCode];
            return null;
        }

        ///<inheritdoc/>
        public override BasePart GetPart(PathSplitter path)
        {
            Load();
            if (!string.IsNullOrEmpty(path.SubComponent) && SubComponents.ContainsKey(path.SubComponent))
                return SubComponents[path.SubComponent];
            return null;
        }

        /// <inheritdoc/>
        public override PositionInTheDocument SetCurrentPath(PathSplitter path)
        {
            Load();
            if (!string.IsNullOrEmpty(path.SubComponent))
            {
                CurrentChildPart = GetPart(path);
                if (CurrentChildPart != null)
                    return new PositionInTheDocument(CurrentSubComponent.LocationOfFirstCharacter, CurrentSubComponent.Text.Length);
            }
            return null;
        }

        /// <inheritdoc/>
        public override string GetCurrentPath()
        {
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
            return path + "." + LocationCode;
        }

        ///<inheritdoc/>
        public override string GetDescriptionName()
        {
            if (Parent == null)
                return Index.ToString();
            else
                return Parent.GetDescriptionName() + "." + (Index + 1);
        }

        /// <summary>
        /// Builds the component text from its sub components
        /// </summary>
        public override string ToString()
        {
            if (!IsLoaded || !HasChildren)
                return Text;
            return string.Join(Message.SubComponentSeperator, SubComponents.Values.Select(s => s.Text));
        }

        /// <inheritdoc/>
        public void SetTextEncoded(string text)
        {
            SetText(Helpers.HL7Encode(text));
        }
    }
}
