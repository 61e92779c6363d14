using DravaZo.Functions.Settings;
using DravaZo.Integrations;
using DravaZo.Workflow.MessageTypeOptions;
using System;
using System.Collections.Generic;
using System.Xml;

namespace DravaZo.Functions
{
    public class XMLMessage : FunctionMessage, IDisposable, IXmlMessage
    {
        public XMLMessage(string text, IMessageTypeOptions messageTypeOptions) : base(text, messageTypeOptions)
        {
            SetText(text);
        }

        public XmlNamespaceManager NamespaceManager { get; set; }

        private XmlDocument doc;

        private XmlNode root;



        protected override void SetText(string text)
        {
            // A new document is created on every call, so any NamespaceManager built from the old
            // document's name table no longer shares it.
            doc = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while loading.
            doc.XmlResolver = null;
            // Empty or null text leaves an empty document, so root is null and every path lookup
            // will fail.
            if (!string.IsNullOrEmpty(text))
            {
                try
                {
                    doc.LoadXml(text);
                }
                catch (XmlException e)
                {
                    throw new XmlException("Couldn't load invalid XML message due to '" + e.Message + ". This is often caused because a value has not been encoded for XML.  E.G. an & in XML should be converted to &amp;.  Consider right-clicking on the variable or binding and selecting to Encode for XML.  It's also possible that your XML isn't valid due to missing angle brackets or similar.  Consider checking your XML with an online XML validator.", e);
                }
            }

            // Root must be refreshed whenever the document is reloaded, since all path lookups
            // start from it.
            root = doc.DocumentElement;
        }

        public override bool IsWellFormed
        {
            get
            {
                // Reports well-formed unconditionally because SetText already threw on invalid
                // XML.
                return true; //we parse the text in SetText() already
            }
        }

        public override string Text
        {
            get
            {
                return doc.OuterXml;
            }
        }

        public override void Dispose()
        {
            base.Dispose();
        }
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

        private XmlNode GetNodeByPath(string path)
        {
            return GetNodeByPath(path, root, NamespaceManager);
        }

        public static XmlNode GetNodeByPath(string path, XmlNode rootNode, XmlNamespaceManager NamespaceManager)
        {
            if (path.StartsWith("xpath:", StringComparison.Ordinal))
            {
                //Use xpath path
                return rootNode.SelectSingleNode(path.Substring(6), NamespaceManager);
            }
            // When the ForceXPath setting is on, every path is read as XPath and the simple path
            // syntax is never used.
            if (Workflow.Properties.Settings.Default.ForceXPath)
            {
                //Use xpath path
                return rootNode.SelectSingleNode(path, NamespaceManager);
            }

            XmlNode targetNode = null;

            string[] pathSegments = path.Split('/');

            for (int p = 0; p < pathSegments.Length; p++)
            {
                if (p == 0 && pathSegments[p] == "")
                {
                    //ignore first '/' which will give us a blank path item
                    continue;
                }

                if (targetNode == null)
                {
                    // The first one the name in the path must match the name of the root element.
                    string nodeName = null;
                    // A prefixed segment is compared with the prefixed name, e.g. "ns:Root/Child",
                    // otherwise the local name is used.
                    if (pathSegments[p].Contains(":"))
                    {
                        nodeName = rootNode.Name;
                    }
                    else
                    {
                        nodeName = rootNode.LocalName;
                    }
                    // The first non-empty segment must name the root element, case-insensitively;
                    // otherwise the lookup returns null.
                    if (string.Equals(nodeName, pathSegments[p], StringComparison.InvariantCultureIgnoreCase))
                    {
                        targetNode = rootNode;
                    }
                }
                else
                {
                    //Get the child node from the previous target node using the part of the path that we are processing
                    targetNode = GetChildNodeByPathSegment(pathSegments[p], targetNode);
                }

                if (targetNode == null) //we didn't find a matching node
                {
                    return null;
                }
            }

            return targetNode;
        }

        static private XmlNode GetChildNodeByPathSegment(string pathSegment, XmlNode parentNode)
        {
            try
            {
                if (pathSegment.StartsWith("@", StringComparison.Ordinal))
                {
                    //We are looking for an attribute

                    if (pathSegment == "@")
                    {
                        throw new Exception("Could not find attribute name in the path.  The @ symbol must be followed by the name of the attribute.");
                    }

                    //Get the value of the attribute and return it as a node
                    pathSegment = pathSegment.Substring(1);

                    // Returns the attribute node, or null if the element has no such attribute.
                    return parentNode.Attributes[pathSegment];

                }

                int matchWithThisOccurrence = 0;

                string nodeNameToMatch = null;

                //Get the array index out the path segment
                int openArrayIndex = pathSegment.IndexOf("[", StringComparison.Ordinal);
                if (openArrayIndex >= 0)
                {
                    openArrayIndex++;
                    int closeArrayIndex = pathSegment.IndexOf("]", openArrayIndex);
                    // Indices are 1-based, e.g. "OBX[3]" gives name "OBX" and occurrence 3; a
                    // missing "]" or a non-number throws and is rewrapped below.
                    matchWithThisOccurrence = int.Parse(pathSegment.Substring(openArrayIndex, closeArrayIndex - openArrayIndex));

                    nodeNameToMatch = pathSegment.Substring(0, openArrayIndex - 1);
                }
                else
                {
                    nodeNameToMatch = pathSegment;
                }

                // An index of 0 or 1, or no index, returns the first match because the counter
                // starts at 1.
                int matches = 1;//its 1 based instead of 0 based

                foreach (XmlNode childNode in parentNode.ChildNodes)
                {
                    // Compare with the prefixed name when the segment has a prefix, otherwise with the local name.
                    string nodeName = null;
                    if (nodeNameToMatch.Contains(":"))
                    {
                        nodeName = childNode.Name;
                    }
                    else
                    {
                        nodeName = childNode.LocalName;
                    }
                    // "*" matches any child node, including text and comment nodes, not only
                    // elements.
                    if (string.Equals(nodeName, nodeNameToMatch, StringComparison.InvariantCultureIgnoreCase) || nodeNameToMatch == "*")
                    {
                        if (matches >= matchWithThisOccurrence)
                        {
                            return childNode;
                        }
                        matches++;
                    }

                }
            }
            catch (Exception e)
            {
                // Every failure in a segment, including the bare "@" case, is rethrown with the
                // segment text for the caller.
                throw new Exception("Could not get value from path segment '" + pathSegment + "' due to " + e.Message + ".  Path segments should look like 'ElementName[index]'.", e);
            }

            //We didn't find the node based on the path
            return null;
        }
        /// <summary>
        /// Returns a value from the XML message based on the provided path.  Returns empty if value not found.
        /// </summary>
        /// <param name="path">The path to the element or attribute (i.e. Root/Element[1]/@Attribute), or an XPath prefixed with xpath:</param>
        /// <returns></returns>
        public override string GetValueAtPath(string path)
        {
            try
            {
                XmlNode targetNode = GetNodeByPath(path);

                if (targetNode != null)
                {
                    // A failed lookup or an exception both give an empty string, so a missing node
                    // cannot be told apart from an empty one.
                    return targetNode.InnerText;
                }
            }
            catch (Exception e)
            {
                Log.Instance.Error(e);
            }

            return "";
        }

        /// <summary>
        /// Returns the XML of the node in the XML message at the provided path.  Returns empty if node not found.
        /// </summary>
        /// <param name="path">The path to the element or attribute (i.e. Root/Element[1]/@Attribute), or an XPath prefixed with xpath:</param>
        /// <returns></returns>
        public string GetStructureAtPath(string path)
        {
            try
            {
                XmlNode targetNode = GetNodeByPath(path);

                if (targetNode != null)
                {
                    return targetNode.OuterXml;
                }
            }
            catch (Exception e)
            {
                Log.Instance.Error(e);
            }

            return "";
        }

        public override void SetValueAtPath(string toPath, string fromValue)
        {
            // Unlike the getters, exceptions from a bad path propagate, and a path that matches
            // nothing is a silent no-op.
            XmlNode targetNode = GetNodeByPath(toPath);

            if (targetNode != null)
            {
                // Setting InnerText replaces all child elements of the target with a single text
                // node.
                targetNode.InnerText = fromValue;
            }
        }

        public override void SetStructureAtPath(string path, string value)
        {
            XmlNode targetNode = GetNodeByPath(path);

            if (targetNode != null)
            {
                //Replace the source node with this XML
                if (targetNode.ParentNode is XmlDocument)
                {
                    //Replace the document we are replacing is the document itself
                    ((XmlDocument)targetNode.ParentNode).LoadXml(value);
                    root = doc.DocumentElement;
                }
                else
                {
                    //Replace a node within a document
                    XmlDocument tempDoc = new XmlDocument();
                    // The wrapper lets several sibling elements or plain text parse as one
                    // document; value must be well-formed inside it.
                    string wrappedXML = "<Wrapper>" + value + "</Wrapper>";//we've got to wrap this up to get this multiline string to parse into xmlnodes
                    tempDoc.LoadXml(wrappedXML);

                    foreach (XmlNode childNode in tempDoc.FirstChild.ChildNodes)
                    {
                        // Nodes must be imported into the owning document before they can be
                        // inserted there.
                        XmlNode newChild = targetNode.OwnerDocument.ImportNode(childNode, true);
                        targetNode.ParentNode.InsertBefore(newChild, targetNode);
                    }
                    targetNode.ParentNode.RemoveChild(targetNode);
                }
            }
        }
        internal void CreateNamespaceManager(Dictionary<string, string> namespaces)
        {
            // A null or empty dictionary leaves any existing NamespaceManager as it was.
            if (namespaces != null && namespaces.Count > 0)
            {
                // The manager is tied to the current document's name table and should be recreated
                // after SetText.
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                foreach (KeyValuePair<string, string> kvp in namespaces)
                {
                    nsmgr.AddNamespace(kvp.Key, kvp.Value);
                }
                this.NamespaceManager = nsmgr;
            }
        }

        public override MessageTypes MessageType
        {
            get
            {
                return MessageTypes.XML;
            }
        }

        public override IMessageTypeOptions MessageTypeOptions
        {
            get
            {
                return _messageTypeOptions;
            }
        }
    }
}
