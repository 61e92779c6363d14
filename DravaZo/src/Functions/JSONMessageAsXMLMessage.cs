/*
 * Holds a JSON message by converting it to an XmlDocument with Newtonsoft.Json, so parts can be
 * read and replaced through the node paths resolved by XMLMessage.GetNodeByPath; Text converts the
 * document back to JSON on every read. The constructor builds the document through SetText, and an
 * optional namespace manager built from a prefix map is used in every path lookup. The accept,
 * error and reject generators return null, so this type produces no response messages.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Newtonsoft.Json;
using DravaZo;
using DravaZo.Integrations;
using DravaZo.Functions.Settings;
using DravaZo.Workflow.MessageTypeOptions;

namespace DravaZo.Functions
{
    public class JSONMessageAsXMLMessage : FunctionMessage, IDisposable, IJsonMessage
    {
        /// <summary>
        /// Replaced together with root by SetText and by a whole-document SetStructureAtPath; root
        /// has to stay this document's DocumentElement for path lookups to see current content.
        /// </summary>
        private System.Xml.XmlDocument doc;

        public override MessageTypes MessageType => MessageTypes.JSON;

        public override IMessageTypeOptions MessageTypeOptions => _messageTypeOptions;

        /// <summary>
        /// SetText runs after the base constructor so that doc and root exist before any path
        /// method is called.
        /// </summary>
        public JSONMessageAsXMLMessage(string text, IMessageTypeOptions messageTypeOptions) : base(text, messageTypeOptions)
        {
            SetText(text);
        }
        /// <summary>
        /// Manages the namespaces used in the message, so you can build the correct paths to traverse the xml with.
        /// </summary>
        public XmlNamespaceManager NamespaceManager { get; set; }

        private System.Xml.XmlNode root;

        protected override void SetText(string text)
        {
            // Empty or null text gives a document with no element, so root is null and path
            // lookups have no tree to search.
            if(string.IsNullOrEmpty(text))
            {
                doc = new System.Xml.XmlDocument();
                doc.XmlResolver = null; // prevent an XXE vunerability: https://www.owasp.org/index.php/XML_External_Entity_(XXE)_Processing
                root = doc.DocumentElement;
                return;
            }
            XmlNode node = null;
            try
            {
                // Only JsonReaderException is caught below; any other exception from the
                // conversion propagates unchanged.
                node = JsonConvert.DeserializeXmlNode(text);
            }
            catch (JsonReaderException jre)
            {
                // With "${" present the error is wrapped with guidance and the original kept as
                // the inner exception; otherwise "throw;" rethrows it with its stack trace intact.
                if(text.Contains("${")) //there are variables in here somewhere. This is probably the root cause.
                {
                    throw new Exception("Either your json message structure is corrupt or the json parser is upset by the variables you've put into the message.  " +
                        "You can put variables inside double quotes as values, but not into the json message structure." +
                        "  If you need to add entire sections of json via a variable then use the 'Text' message type to construct your json as it doesn't validate the message. " +
                        jre.Message, jre);
                }
                else
                {
                    throw;
                }
            }
            //convert to XML and manage as if it was XML.
            //need to use Xml as it is managed with node paths (we use Json Paths for Json Messages)
            doc = new System.Xml.XmlDocument();
            doc.XmlResolver = null; // prevent an XXE vunerability: https://www.owasp.org/index.php/XML_External_Entity_(XXE)_Processing
            doc.LoadXml(node.OuterXml);
            root = doc.DocumentElement;
        }

        public override bool IsWellFormed
        {
            // Malformed JSON already throws while the message is constructed, so an existing
            // instance is reported as well formed.
            get { return true; }
        }

        public override string Text
        {
            get
            {
                // Serializing on each read means edits made through the path setters show up in
                // Text.
                string text = JsonConvert.SerializeXmlNode(doc);
                // An empty document serializing to "{}" is mapped to empty text, so a message
                // built from empty text reads back empty.
                if(text == "{}")
                    return "";
                return text;
            }
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// Every generator in this type returns null.
        /// </summary>
        public override IMessage GenerateAcceptMessage(IReceiverWithResponseSetting setting)
        {
            return null;
        }

        public override IMessage GenerateErrorMessage(string errorMessage)
        {
            return null;
        }

        public override IMessage GenerateErrorMessage(IReceiverWithResponseSetting setting)
        {
            return null;
        }

        public override IMessage GenerateRejectMessage(string rejectMessage)
        {
            return null;
        }

        public override IMessage GenerateRejectMessage(IReceiverWithResponseSetting setting)
        {
            return null;
        }

        /// <summary>
        /// NamespaceManager stays null unless CreateNamespaceManager was called with at least one
        /// prefix.
        /// </summary>
        private System.Xml.XmlNode GetNodeByPath(string path)
        {
            return XMLMessage.GetNodeByPath(path, root, NamespaceManager);
        }
        /// <summary>
        /// A missing node and a lookup that throws both return "", so callers cannot tell them
        /// apart; InnerText joins the text of every descendant node.
        /// </summary>
        public override string GetValueAtPath(string path)
        {
            try
            {
                XmlNode node = GetNodeByPath(path);
                if(node != null)
                    return node.InnerText;
            }
            catch(Exception ex)
            {
                Log.Instance.Error(ex);
            }
            return "";
        }
        /// <summary>
        /// Returns the node serialized with its own element name as the JSON property, not just its
        /// value.
        /// </summary>
        public string GetStructureAtPath(string path)
        {
            try
            {
                XmlNode node = GetNodeByPath(path);
                if(node != null)
                    return JsonConvert.SerializeXmlNode(node);
            }
            catch(Exception ex)
            {
                Log.Instance.Error(ex);
            }
            return "";
        }

        /// <summary>
        /// Unlike the getters there is no catch here, so lookup errors reach the caller; setting
        /// InnerText replaces every child node with a single text node.
        /// </summary>
        public override void SetValueAtPath(string toPath, string fromValue)
        {
            XmlNode node = GetNodeByPath(toPath);
            if(node != null)
                node.InnerText = fromValue;
        }

        public override void SetStructureAtPath(string path, string value)
        {
            XmlNode node = GetNodeByPath(path);
            if (node != null)
            {
                // A node whose parent is the document is the root element, so the incoming JSON
                // replaces the whole document.
                if (node.ParentNode is XmlDocument)//set the whole document to what's coming in.
                {
                    doc = JsonConvert.DeserializeXmlNode(value);
                    root = doc.DocumentElement;
                }
                else
                {
                    //needs a top level to deserialize so push it in and take it off with First child.
                    XmlNode newNode = JsonConvert.DeserializeXmlNode(value, "DocTopLevel").FirstChild;
                    // Nodes from the wrapper document belong to another XmlDocument, so each is
                    // imported before insertion; inserting before the target keeps their order.
                    // For {"x":1,"y":2} the target becomes the sibling elements x and y.
                    foreach(XmlNode subnode in newNode.ChildNodes)
                    {
                        XmlNode importedNode = node.OwnerDocument.ImportNode(subnode, true);
                        node.ParentNode.InsertBefore(importedNode, node);
                    }
                    node.ParentNode.RemoveChild(node);
                }
            }
        }
        /// <summary>
        /// A null or empty map leaves any earlier NamespaceManager in place; the manager uses
        /// doc.NameTable, so doc must already exist.
        /// </summary>
        internal void CreateNamespaceManager(Dictionary<string, string> namespaces)
        {
            if(namespaces != null && namespaces.Count > 0)
            {
                XmlNamespaceManager namespaceManager = new XmlNamespaceManager(doc.NameTable);
                foreach(var kvp in namespaces)
                {
                    namespaceManager.AddNamespace(kvp.Key, kvp.Value);
                }
                NamespaceManager = namespaceManager;
            }
        }
    }
}
