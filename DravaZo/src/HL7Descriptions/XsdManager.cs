using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace DravaZo.HL7Descriptions
{
    /// <summary>
    /// Reads one version of the HL7 v2 XML schemas from the embedded resources: messages.xsd and the files
    /// it includes (one file per message structure, segments.xsd, fields.xsd and datatypes.xsd). Segments,
    /// fields and components are built from them the first time they are asked for.
    /// </summary>
    public class XsdManager
    {
        private static readonly XNamespace xsd = "http://www.w3.org/2001/XMLSchema";

        private readonly object syncRoot = new object();
        private readonly string resourcePrefix;
        private readonly Dictionary<string, List<string>> elementNamesByFile = new Dictionary<string, List<string>>();
        private readonly Dictionary<string, string> elementTypes = new Dictionary<string, string>();
        private readonly Dictionary<string, XElement> complexTypes = new Dictionary<string, XElement>();
        private readonly Dictionary<string, XSegment> segments = new Dictionary<string, XSegment>();
        private readonly Dictionary<string, XField> fields = new Dictionary<string, XField>();
        private readonly Dictionary<string, XComponent> components = new Dictionary<string, XComponent>();
        private readonly Dictionary<string, XMessageType> messageTypes = new Dictionary<string, XMessageType>();

        /// <param name="resourcePrefix">the resource name of the version's folder, e.g. "DravaZo.Workflow.HL7Descriptions.Xsd._2._5._1."</param>
        public XsdManager(string resourcePrefix)
        {
            this.resourcePrefix = resourcePrefix;
            LoadSchema("messages.xsd");
        }

        /// <summary>
        /// Use the UK ITK data tables instead of the HL7 ones.
        /// </summary>
        public bool UseITKTables { get; set; }

        private void LoadSchema(string fileName)
        {
            if (elementNamesByFile.ContainsKey(fileName))
                return;

            XDocument document;
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePrefix + fileName))
            {
                document = XDocument.Load(stream);
            }

            var names = new List<string>();
            elementNamesByFile[fileName] = names;
            foreach (var element in document.Root.Elements(xsd + "element"))
            {
                names.Add((string)element.Attribute("name"));
                elementTypes[(string)element.Attribute("name")] = (string)element.Attribute("type");
            }
            foreach (var complexType in document.Root.Elements(xsd + "complexType"))
            {
                complexTypes[(string)complexType.Attribute("name")] = complexType;
            }
            foreach (var include in document.Root.Elements(xsd + "include"))
            {
                LoadSchema((string)include.Attribute("schemaLocation"));
            }
        }

        /// <summary>
        /// The names of all the segments in segments.xsd.
        /// </summary>
        internal List<string> SegmentNames
        {
            get { return elementNamesByFile["segments.xsd"]; }
        }

        internal List<XSegment> LoadedSegments
        {
            get
            {
                lock (syncRoot)
                {
                    return segments.Values.ToList();
                }
            }
        }

        /// <summary>
        /// The message structure with this name, e.g. ADT_A01, which has a file of its own; null if there is none.
        /// </summary>
        internal XMessageType GetMessageType(string name)
        {
            lock (syncRoot)
            {
                XMessageType messageType;
                if (!messageTypes.TryGetValue(name, out messageType) && elementNamesByFile.ContainsKey(name + ".xsd") && elementTypes.ContainsKey(name))
                {
                    messageType = new XMessageType(this, name, GetDocumentation(GetContent(name)));
                    messageTypes[name] = messageType;
                }
                return messageType;
            }
        }

        internal XSegment GetSegment(string name)
        {
            lock (syncRoot)
            {
                XSegment segment;
                if (!segments.TryGetValue(name, out segment) && SegmentNames.Contains(name))
                {
                    var content = GetContent(name);
                    segment = new XSegment(this, name, GetAppInfo(content, "LongName"), GetDocumentation(content));
                    segments[name] = segment;
                }
                return segment;
            }
        }

        internal XField GetField(string name)
        {
            lock (syncRoot)
            {
                XField field;
                if (!fields.TryGetValue(name, out field) && elementNamesByFile["fields.xsd"].Contains(name))
                {
                    var content = GetContent(name);
                    field = new XField(this, name, GetAppInfo(content, "LongName"), GetAppInfo(content, "Type"), GetAppInfo(content, "Table"));
                    fields[name] = field;
                }
                return field;
            }
        }

        internal XComponent GetComponent(string name)
        {
            lock (syncRoot)
            {
                XComponent component;
                if (!components.TryGetValue(name, out component) && elementNamesByFile["datatypes.xsd"].Contains(name))
                {
                    var content = GetContent(name);
                    component = new XComponent(this, name, GetAppInfo(content, "LongName"), GetAppInfo(content, "Type"), GetAppInfo(content, "Table"));
                    components[name] = component;
                }
                return component;
            }
        }

        /// <summary>
        /// The components of a composite data type, in order; none for a primitive one.
        /// </summary>
        internal List<XBasePart> GetComponents(string dataType)
        {
            return GetReferences(dataType).Select(r => (XBasePart)GetComponent(r)).ToList();
        }

        /// <summary>
        /// The names of the elements that a complex type holds in its sequence, in order: a segment's fields,
        /// a data type's components, or a message's segments and groups.
        /// </summary>
        internal List<string> GetReferences(string complexTypeName)
        {
            XElement complexType;
            if (complexTypeName == null || !complexTypes.TryGetValue(complexTypeName, out complexType) || complexType.Element(xsd + "sequence") == null)
                return new List<string>();
            return complexType.Element(xsd + "sequence").Elements(xsd + "element").Select(e => (string)e.Attribute("ref")).ToList();
        }

        /// <summary>
        /// The name of the complex type of an element, e.g. PID.5.CONTENT for PID.5.
        /// </summary>
        internal string GetContentName(string elementName)
        {
            string typeName;
            elementTypes.TryGetValue(elementName, out typeName);
            return typeName;
        }

        private XElement GetContent(string elementName)
        {
            XElement complexType;
            complexTypes.TryGetValue(GetContentName(elementName) ?? "", out complexType);
            return complexType;
        }

        private static string GetAppInfo(XElement complexType, string name)
        {
            var value = complexType?.Element(xsd + "annotation")?.Element(xsd + "appinfo")?.Elements().FirstOrDefault(e => e.Name.LocalName == name);
            return value == null ? "" : value.Value;
        }

        private static string GetDocumentation(XElement complexType)
        {
            var documentation = complexType?.Element(xsd + "annotation")?.Element(xsd + "documentation");
            return documentation == null ? "" : documentation.Value;
        }
    }
}
