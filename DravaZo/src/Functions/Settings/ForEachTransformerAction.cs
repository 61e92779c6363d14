/*
 * Loops over the repeats found at FromPath, one repeat for each call to Process. On the first call
 * of a run it collects the repeats, either HL7 v2 field repeats or segments, or numbered XML or
 * JSON instances. Each call then copies the next repeat into a working path and stores the 1-based
 * count in the "ForEachIterator" variable. When the repeats run out, the first repeat is written
 * back, the list is discarded and Iterator becomes -1. The next call then starts a fresh run.
 * PrepareIteration must reset the state before a workflow run.
 */
using DravaZo.Dialogs;
using DravaZo.Functions.Settings;
using DravaZo.Integrations;
using DravaZo.MessageFilters;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DravaZo.Functions.Settings
{
    [Serializable]
    public class ForEachTransformerAction : TransformerAction, ITransformerActionWithPair
    {
        /// <summary>
        /// The path each repeat is written into. For HL7 v2 this is FromPath itself. For XML and
        /// JSON it is the first instance, FromPath + "[1]".
        /// </summary>
        string tempPath = "";
        [Newtonsoft.Json.JsonIgnore]
        public int NextLocation { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public int Iterator { get; set; }
        
        /// <summary>
        /// Repeats of the current run, in order. It is emptied at the end of a run so that the next
        /// run gathers them again.
        /// </summary>
        private List<string> SiblingValues = new List<string>();
        /// <summary>
        /// Returns the loop to its first-run state: Iterator 0, no gathered repeats and the
        /// variable set to "0".
        /// </summary>
        public override void PrepareIteration(WorkflowInstance workflowInstance)
        {
            Iterator = 0;
            workflowInstance.SetVariable("ForEachIterator", "0");
            SiblingValues = new List<string>();
            NextLocation = 0;
            tempPath = "";
        }
        public override string ToString()
        {
            return "For Each";
        }

        public int PairId { get; set; }

        public List<MessageFilter> NewArrangedFilters { get; internal set; }
        private bool isPairSelected;
        [Newtonsoft.Json.JsonIgnore]
        public bool IsPairSelected
        {
            get
            {
                return isPairSelected;
            }
            set
            {
                isPairSelected = value;

                NotifyPropertyChanged("IsPairSelected");
            }
        }
        public override void Process(WorkflowInstance workflowInstance)
        {

            // Repeats are gathered when a run of the loop starts: the iterator is zero on the
            // first run and -1 when an outer loop comes back to this one.
            if (Iterator <= 0)
            {

                var message = workflowInstance.GetMessage(FromSetting, FromDirection);

                if (message != null)
                {

                    var xml = message as XMLMessage;
                    if(xml != null)
                    {
                        // XML paths can use prefixes, so the namespace manager is built from
                        // FromNamespaces before any path is read.
                        xml.CreateNamespaceManager(FromNamespaces);
                    }

                    tempPath = FromPath;

                    switch (FromType)
                    {
                        case DravaZo.Functions.MessageTypes.HL7V2:
                            var hl7Message = message as IHL7Message;
                            if (hl7Message != null)
                            {
                                // When the path resolves to nothing, no repeats are gathered and
                                // the loop ends on this same call.
                                var part = hl7Message.GetPart(FromPath);
                                if (part != null)
                                {
                                    var field = part as IHL7Field;
                                    if (field != null)
                                    {
                                        // A field path gathers every repeat of that field, for
                                        // example each home phone number in PID-13.
                                        foreach (var repeatField in field.GetRelatedRepeatFields())
                                        {
                                            SiblingValues.Add(repeatField.Text);
                                        }
                                    }
                                    else
                                    {
                                        var segment = part as IHL7Segment;
                                        if (segment != null)
                                        {

                                            // A segment path gathers the text of every segment
                                            // with the same header, for example all OBX segments.
                                            foreach (var seg in hl7Message.GetSegments(segment.Header))
                                            {
                                                SiblingValues.Add(seg.Text);
                                            }

                                        }
                                        else
                                        {
                                            throw new Exception("The 'For each' transformer is bound to the path '" + FromPath + "' which is not a repeatable value.  You must bind either to a Field or a Segment Value.  E.g. PID-13 is all the patients home phone numbers.  OBX is all the OBX segments.");
                                        }
                                    }

                                }
                            }

                            break;
                        case Functions.MessageTypes.HL7V3:
                        case Functions.MessageTypes.XML:
                            // An explicit index at the end would pin the loop to one instance, so
                            // it is rejected. The same check is made for JSON below.
                            if (FromPath.EndsWith("]"))
                            {
                                throw new Exception("The path in a for each transformer should not end with an explicit instance.  For instance the path Customer/phonenumber[1] implies that you want to loop over every instance of the first phone number rather than ever phone number.  The path should have been Customer/phonenumber. You need to remove the instance [x] from end of this path: " + FromPath);
                            }
                            // Each repeat is copied into instance [1], so later transformers that
                            // read the first instance see the current repeat.
                            tempPath = FromPath + "[1]";
                            // Reads [1], [2], ... until the first empty result, with an upper
                            // limit of 99999 instances. A gap or an empty instance therefore ends
                            // the list early.
                            for (int count=1; count < 100000;count++)
                            {
                                var value = ((IXmlMessage)message).GetStructureAtPath(FromPath + string.Format("[{0}]", count));
                                if(string.IsNullOrEmpty(value))                                {
                                    break;
                                }

                                SiblingValues.Add(value);
                            }

                            break;
                        case DravaZo.Functions.MessageTypes.FHIR:
                        case DravaZo.Functions.MessageTypes.JSON:
                            if (FromPath.EndsWith("]"))
                            {
                                throw new Exception("The path in a for each transformer should not end with an explicit instance.  For instance the path Customer/phonenumber[1] implies that you want to loop over every instance of the first phone number rather than ever phone number.  The path should have been Customer/phonenumber. You need to remove the instance [x] from end of this path: " + FromPath);
                            }
                            tempPath = FromPath + "[1]";
                            for (int count = 1; count < 100000; count++)
                            {
                                var value = ((IJsonMessage)message).GetStructureAtPath(FromPath + string.Format("[{0}]", count));
                                if (string.IsNullOrEmpty(value))
                                {
                                    break;
                                }

                                SiblingValues.Add(value);
                            }

                            break;

                        default:
                            throw new Exception("The message type " + Helpers.GetEnumDescription(FromType) + " does not support iteration, so cannot be the reference of a ForEach transformer.");

                    }
                }
            }

            // After a run of the loop ends the iterator is -1, and the next run starts at 1.
            Iterator = Iterator == -1 ? 1 : Iterator + 1;
            // Exposes the 1-based position of the current repeat, so ${ForEachIterator} reads "2"
            // while the second repeat is processed.
            workflowInstance.SetVariable("ForEachIterator", Iterator.ToString());

            // With 3 repeats, calls 1 to 3 use repeats 1 to 3. On call 4 Iterator is 4, which is
            // more than 3, so the run ends, the variable is set back to "3" and Iterator becomes
            // -1. With no repeats the first call ends at once and sets the variable to "0".
            if (SiblingValues.Count < Iterator)
            {
                //set the first 1
                if (Iterator > 0 && SiblingValues.Count > 0)
                {
                    // Puts the original first repeat back into the working path, which every
                    // iteration overwrote. For XML and JSON this restores instance [1].
                    SetTheFromValue(workflowInstance, SiblingValues[0], tempPath);
                }

                SiblingValues = new List<string>();  //flag to say it is no longer valid
                workflowInstance.SetVariable("ForEachIterator", (Iterator - 1).ToString());
                Iterator = -1;
                return;
            }

            // Iterator is 1-based while the list is 0-based.
            var fromValue = SiblingValues[Iterator - 1];
            SetTheFromValue(workflowInstance, fromValue, tempPath);

        }

        /// <summary>
        /// Writes a value into the message at the given path. Nothing is written when the message
        /// cannot be found. Unsupported message types throw in the same way as when gathering.
        /// </summary>
        public void SetTheFromValue(WorkflowInstance workflowInstance, string fromValue, string path)
        {
            var message = workflowInstance.GetMessage(FromSetting, FromDirection);

            if (message != null)
            {

                switch (FromType)
                {
                    case DravaZo.Functions.MessageTypes.HL7V2:
                        {
                            message.SetStructureAtPath(path, fromValue);
                            break;
                        }
                case Functions.MessageTypes.JSON:
                case DravaZo.Functions.MessageTypes.XML:
                    case DravaZo.Functions.MessageTypes.FHIR:
                    case DravaZo.Functions.MessageTypes.HL7V3:
                        message.SetStructureAtPath(path, fromValue);
                        break;
                    default:
                        throw new Exception("The message type " + Helpers.GetEnumDescription(FromType) + " does not support iteration, so cannot be the reference of a ForEach transformer.");

                }
            }
        }

        public override void SetTheToValue(WorkflowInstance workflowInstance, string fromValue)
        {
            
        }

        [Newtonsoft.Json.JsonIgnore]
        public override string TransformerName { get { return "For Each"; } }
    }
}
