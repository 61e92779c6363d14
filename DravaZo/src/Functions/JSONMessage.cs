/*
 * Holds a JSON message as a Newtonsoft JToken parsed from its text, and reads or replaces nodes by
 * slash-separated paths. In GetNodeByPath, a "newtonsoft:" prefix hands the rest of the path to
 * SelectToken. Otherwise each segment matches a property name case-insensitively, and an optional
 * [n] picks an array item counting from 1. Text is serialized from the token tree, so edits show
 * there. The reply generators all return null.
 */
using DravaZo.Functions.Settings;
using DravaZo.Integrations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DravaZo.Workflow.MessageTypeOptions;
using System;
using System.Linq;

namespace DravaZo.Functions
{
    public class JSONMessage : FunctionMessage, IJsonMessage
    {
        private JToken doc;

        public JSONMessage(string text, IMessageTypeOptions messageTypeOptions) : base(text, messageTypeOptions)
        {
            // Parsing happens during construction, so text that is not valid JSON makes the
            // constructor throw.
            SetText(text);
        }

        protected override void SetText(string text)
        {
            // Null or empty text becomes an empty object, which Text turns back into an empty
            // string.
            if (string.IsNullOrEmpty(text))
            {
                doc = new JObject();
                return;
            }
            try
            {
                doc = JToken.Parse(text);
            }
            catch (JsonReaderException ex)
            {
                // Text containing "${" gets a wrapping exception that explains where variables may
                // go, with the parse error as its inner exception. Other parse errors are rethrown
                // unchanged.
                if (text.Contains("${") == true)
                {
                    // There's a possibility that the user might be trying to use variables to cause segments of json to be added to a message.  This won't work, so I'm checking for it and if found
                    // then I'm asking if that's their intent.
                    throw new Exception("Either your json message structure is corrupt or the json parser is upset by the variables you've put into the message.  " +
                        "You can put variables inside double quotes as values, but not into the json message structure.  " +
                        "If you need to add entire sections of json via a variable then use the 'Text' message type to construct your json as it doesn't validate the message. " +
                        ex.Message,
                        ex);
                }
                throw;
            }
        }

        public override bool IsWellFormed
        {
            // Always true, because unparsable text already failed in SetText and so every instance
            // holds a parsed token.
            get { return true; }
        }

        public override string Text
        {
            get
            {
                // Serialized with Newtonsoft's default indented formatting. An empty object yields
                // "{}", which is reported as an empty string to mirror SetText.
                var text = doc.ToString();
                if (text == "{}")
                {
                    return "";
                }
                return text;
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

        private JToken GetNodeByPath(string path)
        {
            return GetNodeByPath(path, this.doc);
        }

        public static JToken GetNodeByPath(string path, JToken rootNode)
        {
            //If path starts with newtonsoft:, then we should utilize the Newtonsoft SelectToken function
            //to get the requested value via simplified JPath.
            if (path.StartsWith("newtonsoft:", StringComparison.Ordinal))
            {
                // For example, "newtonsoft:$.orders[0].id" passes "$.orders[0].id" to SelectToken,
                // whose indexes count from 0, unlike the slash syntax.
                return rootNode.SelectToken(path.Substring("newtonsoft:".Length));
            }

            JToken current = null;

            // Trace of "/orders/items[2]/name": splitting gives "", "orders", "items[2]" and
            // "name". The leading empty segment is skipped, and "orders" is found among the root's
            // properties. "items[2]" takes the second element of that object's items array, and
            // "name" returns that element's name value. A segment that matches nothing ends the
            // walk with null.
            var segments = path.Split(new char[] { '/' });
            for (int i = 0; i < segments.Length; i++)
            {
                if (i == 0 && segments[i] == "")
                    continue; //the first path segment is an empty string if the path starts with a '/')
                if (current == null)
                {
                    if (rootNode is JObject)
                    {
                        // At the root, a segment such as "items[2]" is compared by its part before
                        // "[", and the whole segment is then resolved against the matching
                        // property.
                        int arrayIndexPos = segments[i].IndexOf("[", StringComparison.Ordinal);
                        foreach (var property in ((JObject)rootNode).Properties())
                        {
                            if (arrayIndexPos < 0)
                            {
                                //There is no array index, simple string comparison
                                if (String.Equals(property.Name, segments[i], StringComparison.InvariantCultureIgnoreCase))
                                {
                                    current = property.Value;
                                    break;
                                };
                            }
                            else
                            {
                                //Manage html array index request
                                if (String.Equals(property.Name, segments[i].Substring(0, arrayIndexPos), StringComparison.InvariantCultureIgnoreCase))
                                {
                                    current = GetChildNodeByPathSegment(segments[i], property);
                                    break;
                                };
                            }
                        }
                    }
                    else if (rootNode is JArray)
                    {
                        //If the root is an array, then just return the item by numeric position. The passed path should be something like '[1]'
                        JArray rootArray = ((JArray)rootNode);
                        // A root array is indexed only by a bracketed segment, so "[3]" gives
                        // rootArray[2]. Any other segment gives the first element. An index past
                        // the end leaves the result null, and a non-numeric index makes
                        // Int32.Parse throw.
                        int arrayIndex = 1;
                        if (segments[i].StartsWith("[", StringComparison.Ordinal) && segments[i].EndsWith("]", StringComparison.Ordinal))
                        {
                            arrayIndex = Int32.Parse(segments[i].Substring(1, segments[i].Length - 2));
                        }
                        if (rootArray != null && rootArray.Count >= arrayIndex)
                        {
                            current = rootArray[arrayIndex - 1];
                        }
                    }
                }
                else
                {
                    current = GetChildNodeByPathSegment(segments[i], current);
                }

                if (current == null)
                    break;
            }
            return current;
        }

        private static JToken GetChildNodeByPathSegment(string pathSegment, JToken parentNode)
        {
            try
            {
                // Without brackets the index is 1; "items[2]" gives the name "items" and the index
                // 2. A missing "]" or a non-numeric index throws, and the catch rethrows with the
                // offending segment in the message.
                int arrayIndex = 1;
                string pathSegmentName = null;
                int arrayIndexPos = pathSegment.IndexOf("[", StringComparison.Ordinal);
                if (arrayIndexPos >= 0)
                {
                    arrayIndexPos++;
                    int endPos = pathSegment.IndexOf("]", arrayIndexPos);
                    arrayIndex = Int32.Parse(pathSegment.Substring(arrayIndexPos, endPos - arrayIndexPos));
                    pathSegmentName = pathSegment.Substring(0, arrayIndexPos - 1);
                }
                else
                {
                    pathSegmentName = pathSegment;
                }

                foreach (var child in parentNode.Children())
                {
                    if (child == null)
                        return null;

                    //If the child is an object, then try to find the child object by name
                    if (child is JObject)
                    {
                        foreach (var property in ((JObject)child).Properties())
                        {
                            if (String.Equals(property.Name, pathSegmentName, StringComparison.InvariantCultureIgnoreCase))
                                return property.Value;
                        }
                    }
                    //If the child is a property and the name matches the path segment and the property has a single value, return that value, otherwise look for arrays
                    else if (child is JProperty)
                    {
                        JProperty childProperty = ((JProperty)child);
                        if (String.Equals(childProperty.Name, pathSegmentName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // For a matching property that holds an array, the 1-based index
                            // selects the item, and an index past the end moves on to the next
                            // child. For any other value, the value itself is returned and the
                            // index is ignored.
                            if (childProperty.Value is JArray)
                            {
                                JArray childArray = childProperty.Value as JArray;
                                if (childArray != null && childArray.Count >= arrayIndex)
                                {
                                    return childArray[arrayIndex - 1];
                                }
                            }
                            else
                            {
                                return childProperty.Value;
                            }
                        }
                    }
                    //Only support the array item search for an array type so return the value from the array index if available
                    else if (child is JArray)
                    {
                        JArray childArray = child as JArray;
                        if (childArray != null && childArray.Count >= arrayIndex)
                        {
                            return childArray[arrayIndex - 1];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not get value from path segment '" + pathSegment + "' due to " + ex.Message + ".  Path segments should look like 'ElementName[index]'.", ex);
            }
            return null;
        }

        public override string GetValueAtPath(string path)
        {
            try
            {
                var node = GetNodeByPath(path);
                if (node != null)
                {
                    // Nodes that Value<string> cannot convert throw. The exception is caught and
                    // logged, and an empty string is returned, the same result as a missing path.
                    return node.Value<string>();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
            }
            return "";
        }

        public string GetStructureAtPath(string path)
        {
            try
            {
                var node = GetNodeByPath(path);
                if (node == null)
                {
                    // Unlike GetValueAtPath, a missing path gives null here, while an exception
                    // still gives an empty string.
                    return null;
                }
                else
                {
                    // As JSON text, so a string value keeps its quotes and can be set back.
                    return node.ToString(Formatting.Indented);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
            }
            return "";
        }

        public override void SetValueAtPath(string toPath, string fromValue)
        {
            var node = GetNodeByPath(toPath);
            if (node != null)
            {
                // Only an existing node is replaced, with the value stored as a JSON string token;
                // a path that finds nothing leaves the document unchanged.
                node.Replace(JToken.FromObject(fromValue));
            }
        }

        public override void SetStructureAtPath(string path, string value)
        {
            if (doc == null || path == null)
            {
                throw new ArgumentNullException();
            }

            JToken node = GetNodeByPath(path);
            if (node != null)
            {
                // The value is inserted as raw JSON text, so an object literal becomes an object
                // rather than a quoted string. A missing path leaves the document as it is.
                node.Replace(new JRaw(value));
            }
            // Reparsing the serialized document turns the raw insert into ordinary tokens, so
            // later path lookups can descend into it. Invalid raw JSON throws here.
            doc = JToken.Parse(doc.ToString());

        }

        public override MessageTypes MessageType
        {
            get { return MessageTypes.JSON; }
        }

        public override IMessageTypeOptions MessageTypeOptions
        {
            get { return _messageTypeOptions; }
        }
    }
}
