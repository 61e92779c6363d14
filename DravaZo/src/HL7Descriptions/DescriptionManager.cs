/*
 * Provides HL7 schema knowledge for one version. Segment, field and message-type definitions come
 * from embedded XSD resources, and code tables come from a binary data file. UpdateCurrent walks
 * from a message's selected segment down to its subcomponent, fills the Current properties and
 * their descriptions, and picks the code table to show; the description setters raise
 * PropertyChanged so bound views refresh. GetDescriptionManager caches one instance per version.
 * Edits to code tables are saved to a per-user file and announced through DataTableUpdated.
 */
using System;
using DravaZo.Functions;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Data;
using System.Runtime.Serialization.Formatters.Binary;
using System.Linq;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using System.ServiceModel.Security;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Serialization.Formatters;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace DravaZo.HL7Descriptions
{
    public class DescriptionManager : INotifyPropertyChanged
    {
        /// <summary>
        /// The CurrentMessageType setter compares against this by name to decide whether the
        /// segment list must be rebuilt.
        /// </summary>
        private XMessageType currentMessageType = null;

        private List<XSegment> segmentsForCurrentMessageTypeProperty;

        /// <summary>
        /// Holds the code table for the current selection; only the CurrentDataTable setter writes
        /// it.
        /// </summary>
        private XDataTable currentDataTableProperty;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged only when something is subscribed; every notifying property in
        /// this class goes through here.
        /// </summary>
        public void RaisePropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        } //RaisePropertyChanged



        /// <summary>
        /// Chooses the XSD resource folder for the version and falls back to the 2.5.1 folder when
        /// version is null or empty, or when its folder has no schema.
        /// </summary>
        public DescriptionManager(string version)
        {
            var versionPath = "DravaZo.Workflow.HL7Descriptions.Xsd.";
            var resourcePrefix = versionPath + "_2._5._1.";
            if (!string.IsNullOrEmpty(version))
            {
                // Example: version "2.3" becomes "_2._3.", so the candidate resource is the
                // version path followed by "_2._3.messages.xsd".
                var versionFolder = "_" + version.Replace(".", "._") + ".";
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // The folder is used only if its messages.xsd resource exists, so an unknown
                // version quietly gets the default schemas.
                if (assembly.GetManifestResourceInfo(versionPath + versionFolder + "messages.xsd") != null)
                {
                    resourcePrefix = versionPath + versionFolder;
                }
            }

            // All three lookups share this one XsdManager, so they all read the same version's
            // resources.
            var xsdManager = new XsdManager(resourcePrefix);
            this.Segments = new XSegments(xsdManager);
            this.Fields = new XFields(xsdManager);
            this.MessageTypes = new XMessageTypes(xsdManager);
            try
            {
                // UseITKTables on the XsdManager decides whether LoadDataTables tries the embedded
                // UK tables first.
                LoadDataTables(xsdManager.UseITKTables);
            }
            catch (SerializationException ex)
            {
                // A SerializationException is logged with guidance and then rethrown, so
                // construction fails instead of leaving DataTables unset.
                Log.Instance.Error("An error occured loading the datatables.  This can likely be resolved by removing the CustomDataTypes.dat file at %programdata%\\dravazo.  Please contact support@dravazo.com for assistance.", ex);
                throw;
            }
        }
        public XsdManager XsdManager
        {
            get; set;
        }
        public XSegments Segments
        {
            get; set;
        }
        /// <summary>
        /// Fields and MessageTypes are private and are reached only through the lookup methods in
        /// this class.
        /// </summary>
        XFields Fields
        {
            get; set;
        }
        XMessageTypes MessageTypes
        {
            get; set;
        }
        public XMessageType CurrentMessageType
        {
            get
            {
                return currentMessageType;
            }
            // The first non-null type, or a type whose name differs from the current one, rebuilds
            // SegmentsForCurrentMessageType. Setting null clears the type but keeps the old
            // segment list.
            set
            {
                if (value != null)
                {
                    if (currentMessageType == null || currentMessageType.Name != value.Name)
                        SegmentsForCurrentMessageType = value.GetAllSegments();
                }
                currentMessageType = value;
            }
        }
        public List<XSegment> SegmentsForCurrentMessageType
        {
            get { return segmentsForCurrentMessageTypeProperty; }
            // PropertyChanged is raised on every set, even when the same list is assigned again.
            set { segmentsForCurrentMessageTypeProperty = value; RaisePropertyChanged("SegmentsForCurrentMessageType"); }
        }
        public XSegment CurrentSegment
        {
            get;set;
        }
        public XField CurrentField
        {
            get; set;
        }
        public XComponent CurrentComponent
        {
            get; set;
        }
        public XComponent CurrentSubComponent
        {
            get; set;
        }
        /// <summary>
        /// Holds the deepest of segment, field, component and subcomponent that resolved;
        /// PopulateCurrentPart fills it.
        /// </summary>
        public XBasePart CurrentPart
        {
            get; set;
        }
        /// <summary>
        /// Resolves the message's selection against the schema in a fixed order: message type
        /// first, then a reset of every Current property, then segment, field, component and
        /// subcomponent. Each level is tried only when the level above resolved and the index is
        /// inside that schema part's child count. The deepest resolved level supplies the code
        /// table id, even when that id is empty.
        /// </summary>
        public void UpdateCurrent(Message message)
        {
            // Both outputs start empty, so an empty MessageType gives a null type and an empty
            // description.
            var xMessageType = (XMessageType)null;
            var messageTypeDescription = "";

            GetMessageTypeAndDescription(message, ref xMessageType, ref messageTypeDescription);
            CurrentMessageType = xMessageType;
            CurrentMessageTypeDescription = messageTypeDescription;

            // Clearing before the walk means a selection that stops resolving part-way leaves the
            // deeper levels null instead of stale.
            this.CurrentSegment = null;
            this.CurrentField = null;
            this.CurrentComponent = null;
            this.CurrentSubComponent = null;
            this.CurrentPart = null;

            // The setter turns this empty string into "Unknown Segment", which is what stays when
            // no segment resolves.
            CurrentSegmentDescription = "";
            message.CurrentSegmentDescription = "";
            message.CurrentSegmentDocumentation = "";
            CurrentFieldDescription = "";
            CurrentComponentDescription = "";
            CurrentSubComponentDescription = "";

            string dataTableId = "";
            // With no current segment, every level stays cleared and the data table is cleared as
            // well.
            if (message.CurrentSegment != null)
            {
                CurrentSegment = Segments.GetByName(message.CurrentSegment.Header);
                if (CurrentSegment != null)
                {
                    CurrentSegmentDescription = CurrentSegment.Description;
                    message.CurrentSegmentDescription =  CurrentSegment.Description;
                    // The message gets its own copies of the description and documentation,
                    // separate from this manager's properties.
                    message.CurrentSegmentDocumentation = DocumentationManager.Instance.GetDocumentationForSegment(CurrentSegment);
                    if (message.CurrentField != null && message.CurrentField.Index >= 0)
                    {
                        var fields = Segments.GetFieldsBelongingToSegment(CurrentSegment.Name);
                        // The count check guards the list access. Example: with 5 known fields,
                        // indexes 0 to 4 resolve, and index 5 leaves CurrentField null.
                        if (fields.Count > message.CurrentField.Index)
                        {
                            CurrentField = (XField)fields[message.CurrentField.Index];
                            if (CurrentField != null)
                            {
                                CurrentFieldDescription = CurrentField.Description;
                                // The field's table is provisional; a resolved component or
                                // subcomponent replaces it.
                                dataTableId = CurrentField.DataTableId;
                                if (CurrentField.DataTableId == "" && message.CurrentField.FullLocationCode == "MSH-12") // HL70104 can be used to determine the HL7 version
                                {
                                    dataTableId = "HL70104";
                                }

                                if (message.CurrentComponent != null)
                                {
                                    // Components are the children of the field schema and use the
                                    // same zero-based indexing.
                                    var components = CurrentField.GetChildParts();
                                    if (components.Count > message.CurrentComponent.Index)
                                    {
                                        CurrentComponent = (XComponent)components[message.CurrentComponent.Index];
                                        if (CurrentComponent != null)
                                        {
                                            CurrentComponentDescription = CurrentComponent.Description;
                                            dataTableId = CurrentComponent.DataTableId;

                                            // When the component schema names no table, the three
                                            // MSH-9 components get fixed tables instead. Any other
                                            // location keeps the empty id.
                                            if (CurrentComponent.DataTableId == "")
                                            {
                                                switch (message.CurrentComponent.FullLocationCode)
                                                {
                                                    case "MSH-9.1":
                                                        dataTableId = "HL70076";
                                                        break;
                                                    case "MSH-9.2":
                                                        dataTableId = "HL70003";
                                                        break;
                                                    case "MSH-9.3":
                                                        dataTableId = "HL70354";
                                                        break;
                                                }
                                            }

                                            // The subcomponent's table id replaces the component's
                                            // even when it is empty, because no fallback applies
                                            // at this level.
                                            if (message.CurrentSubComponent != null)
                                            {
                                                var subComponents = CurrentComponent.GetChildParts();
                                                if (subComponents.Count > message.CurrentSubComponent.Index)
                                                {
                                                    CurrentSubComponent = (XComponent)subComponents[message.CurrentSubComponent.Index];
                                                    if (CurrentSubComponent != null)
                                                    {
                                                        CurrentSubComponentDescription = CurrentSubComponent.Description;
                                                        dataTableId = CurrentSubComponent.DataTableId;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // These run even when nothing resolved. An empty id clears CurrentDataTable, and
            // CurrentPart stays null.
            SetCurrentDataTable(dataTableId);
            PopulateCurrentPart();
        }
        /// <summary>
        /// Runs the shared lookup for callers that only need the description, and leaves the
        /// Current properties untouched.
        /// </summary>
        public string GetMessageTypeDescription(Message message)
        {
            var xMessageType = (XMessageType)null;
            var messageTypeDescription = "";

            GetMessageTypeAndDescription(message, ref xMessageType, ref messageTypeDescription);
            return messageTypeDescription;
        }
        /// <summary>
        /// Tries MessageType as a schema name first. If that fails, it builds a key from MSH-9.1
        /// and MSH-9.2 and uses an explicit MSH-9.3 structure, or else maps the key through
        /// GetMessageStructure. Example: ADT^A04 with no third component gives ADT_A04, which maps
        /// to ADT_A01. If no schema has that name the type stays null, but a description is still
        /// set from the key.
        /// </summary>
        private void GetMessageTypeAndDescription(Message message, ref XMessageType xMessageType, ref string messageTypeDescription)
        {
            var messageType = message.MessageType;
            if (!String.IsNullOrEmpty(messageType))
            {
                xMessageType = MessageTypes.GetByName(messageType);
                if (xMessageType != null)
                {
                    messageTypeDescription = xMessageType.Description;
                    return;
                }

                var structureType = message.GetPartNiceText(new PathSplitter("MSH", 9, 1)) + "_" + message.GetPartNiceText(new PathSplitter("MSH", 9, 2));
                // When both MSH-9 parts are empty the key would be a bare underscore, so it is
                // treated as no key.
                if (structureType == "_")
                    structureType = "";

                // An explicit structure in MSH-9.3 takes priority over the built-in mapping.
                var xsdMessageType = message.GetPartNiceText(new PathSplitter("MSH", 9, 3));
                if (xsdMessageType != "")
                {
                    xMessageType = MessageTypes.GetByName(xsdMessageType);
                }
                else
                {
                    xsdMessageType = GetMessageStructure(structureType);
                    if (xsdMessageType != "")
                        xMessageType = MessageTypes.GetByName(xsdMessageType);
                }
                // The description always comes from the trigger key, whichever structure supplied
                // the type.
                messageTypeDescription = XMessageType.GetMessageTypeDescription(structureType);
                return;
            }
            messageTypeDescription = "";
        }

        public XSegment GetSegment(Segment segment)
        {
            
            // Looks the segment up by GetDescriptionName rather than by its raw header.
            return Segments.GetByName(segment.GetDescriptionName());
        }
        public XField GetField(Field field)
        {
            return Fields.GetByName(field.GetDescriptionName());
        }
        /// <summary>
        /// Resolves through the parent field's schema, using Index as a zero-based child position.
        /// A null component, an unknown field or an out-of-range index gives null.
        /// </summary>
        public XBasePart GetComponent(Component component)
        {
            if (component != null)
            {
                var field = GetField(component.Parent as Field);
                if (field != null)
                {
                    var fields = field.GetChildParts();
                    if (fields.Count > component.Index)
                    {
                        return fields[component.Index];
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Works the same way one level down, going through GetComponent on the parent component.
        /// </summary>
        public XBasePart GetSubComponent(SubComponent subComponent)
        {
            if (subComponent != null)
            {
                var component = GetComponent(subComponent.Parent as Component);
                if (component != null)
                {
                    var fields = component.GetChildParts();
                    if (fields.Count > subComponent.Index)
                    {
                        return fields[subComponent.Index];
                    }
                }
            }
            return null;
        }
        private string currentMessageTypeDescriptionProperty = "";
        public string CurrentMessageTypeDescription
        {
            get
            {
                return currentMessageTypeDescriptionProperty;
            }
            set
            {
                currentMessageTypeDescriptionProperty = value;
                RaisePropertyChanged("CurrentMessageTypeDescription");
            }
        }

        /// <summary>
        /// "No Segments" shows only until the first set. After that, an empty value becomes
        /// "Unknown Segment".
        /// </summary>
        private string currentSegmentDescriptionProperty = "No Segments";
        public string CurrentSegmentDescription
        {
            get
            {
                return currentSegmentDescriptionProperty;
            }
            set
            {
                if (value == "")
                    value = "Unknown Segment";
                currentSegmentDescriptionProperty = value;
                // Each set also refreshes the documentation from CurrentSegment, so CurrentSegment
                // must be assigned before this description for the two to match. UpdateCurrent
                // keeps that order.
                CurrentSegmentDocumentation = DocumentationManager.Instance.GetDocumentationForSegment(this.CurrentSegment);
                RaisePropertyChanged("CurrentSegmentDescription");
            }
        }

        private string currentFieldDescriptionProperty = "none";
        public string CurrentFieldDescription
        {
            get
            {
                return currentFieldDescriptionProperty;
            }
            set
            {
                currentFieldDescriptionProperty = value;
                RaisePropertyChanged("CurrentFieldDescription");
            }
        }

        private string currentComponentDescriptionProperty = "none";
        public string CurrentComponentDescription
        {
            get
            {
                return currentComponentDescriptionProperty;
            }
            set
            {
                currentComponentDescriptionProperty = value;
                RaisePropertyChanged("CurrentComponentDescription");
            }
        }

        private string currentSubComponentDescriptionProperty = "none";
        public string CurrentSubComponentDescription
        {
            get
            {
                return currentSubComponentDescriptionProperty;
            }
            set
            {
                currentSubComponentDescriptionProperty = value;
                RaisePropertyChanged("CurrentSubComponentDescription");
            }
        }

        private string currentSegmentDocumentationProperty = "";
        public string CurrentSegmentDocumentation
        {
            get
            {
                return currentSegmentDocumentationProperty;
            }
            set
            {
                currentSegmentDocumentationProperty = value;
                RaisePropertyChanged("CurrentSegmentDocumentation");
            }
        }

        private string currentPartDescriptionProperty = "";
        public string CurrentPartDescription
        {
            get
            {
                return currentPartDescriptionProperty;
            }
            set
            {
                currentPartDescriptionProperty = value;
                RaisePropertyChanged("CurrentPartDescription");
            }
        }
        /// <summary>
        /// Picks the deepest non-null level, from subcomponent up to segment. When nothing
        /// resolved, CurrentPart stays null and CurrentPartDescription keeps its previous text.
        /// </summary>
        private void PopulateCurrentPart()
        {
            if (CurrentSubComponent != null)
            {
                CurrentPart = CurrentSubComponent;
                CurrentPartDescription = CurrentSubComponentDescription;
            }
            else if (CurrentComponent != null)
            {
                CurrentPart = CurrentComponent;
                CurrentPartDescription = CurrentComponentDescription;
            }
            else if (CurrentField != null)
            {
                CurrentPart = CurrentField;
                CurrentPartDescription = CurrentFieldDescription;
            }
            else if (CurrentSegment != null)
            {
                CurrentPart = CurrentSegment;
                CurrentPartDescription = CurrentSegmentDescription;
            }
        }
        public XDataTable CurrentDataTable 
        {
            get
            {
                return currentDataTableProperty;
            }
            set
            {
                currentDataTableProperty = value;
                RaisePropertyChanged("CurrentDataTable");
            }
        }
        /// <summary>
        /// Assigns only when the table differs by reference, so the CurrentDataTable notification
        /// fires only on a real change.
        /// </summary>
        private void SetCurrentDataTable(string id) 
        {
            var dataTable = GetDataTable(id);
            if (dataTable != CurrentDataTable)
                CurrentDataTable = dataTable;
        }
        /// <summary>
        /// Keys in DataTables leave out the HL7 prefix. Example: "HL70076" is looked up as "0076",
        /// and "0076" is used as given. Empty or unknown ids give null.
        /// </summary>
        public XDataTable GetDataTable(string id)
        {
            if (id != "")
            {
                if (id.StartsWith("HL7", StringComparison.Ordinal))
                    id = id.Substring(3);
                if (DataTables.ContainsKey(id))
                    return DataTables[id];
            }
            return null;
        }

        /// <summary>
        /// Looks the part's current text up in its code table and escapes ampersands for markup
        /// display. A part with no schema, no table or no matching code gives an empty string.
        /// </summary>
        public string GetDataTableDescription(BasePart part)
        {
            if (part != null && part.XPart != null)
            {
                var dataTable = GetDataTable(part.DataTableId);
                var value = part.Text;
                if (dataTable != null && dataTable.Items != null && dataTable.Items.ContainsKey(value))
                {
                    return dataTable.Items[value].Description.Replace("&", "&amp;");
                }
            }
            return "";
        }

        /// <summary>
        /// Does the same lookup as GetDataTableDescription, but returns the item's DisplayText
        /// without escaping.
        /// </summary>
        public string GetDataTableDisplayText(BasePart part)
        {
            if (part != null && part.XPart != null)
            {
                var dataTable = GetDataTable(part.DataTableId);
                var value = part.Text;
                if (dataTable != null && dataTable.Items != null && dataTable.Items.ContainsKey(value))
                {
                    return dataTable.Items[value].DisplayText;
                }
            }
            return "";
        }

        public XDataTables DataTables
        {
            get; set;
        }
        /// <summary>
        /// Tries sources in priority order: the embedded UK tables when useITKTables is set, then
        /// the per-user CustomDataTypes.dat, then SystemDataTypes.dat in the application folder,
        /// then the resource embedded with Message. The first source found is deserialized into
        /// DataTables.
        /// </summary>
        public void LoadDataTables(bool useITKTables)
        {
            CreateAppdataDirectory();
            var fileName = customDataTypesFileName;
            Stream stream = null;
            // If the embedded resource is missing, the stream stays null and the file sources
            // below are tried.
            if (useITKTables)
            {
                var assembly = Assembly.GetExecutingAssembly();
                stream = assembly.GetManifestResourceStream("DravaZo.Workflow.HL7Descriptions.Xsd.DataTables.UK.CustomDataTypes.dat");
            }

            if (stream == null)
            {
                if (!File.Exists(customDataTypesFileName))
                {// If a CustomDataType.dat file doesn't exist, a System one is used and cannot be saved
                    // The copy in the application folder is only read here; SaveDataTables never
                    // writes to it.
                    fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, systemDataTypesFileName);
                    if (!File.Exists(fileName))
                    {
                        // Last resort: the resource embedded in the assembly that defines Message.
                        stream = System.Reflection.Assembly.GetAssembly(typeof(Message)).GetManifestResourceStream("DravaZo.Workflow.SystemDataTypes.dat");
                    }
                    else
                    {
                        stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                    }
                }
                else
                {
                    stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
            }

            System.Runtime.Serialization.IFormatter formatter = new BinaryFormatter();
            // The using block disposes the stream even when deserializing throws, and the
            // exception still reaches the caller.
            using (stream)
            {
                DataTables = (XDataTables)formatter.Deserialize(stream);
                stream.Close();
            }
        }
        /// <summary>
        /// Always writes the per-user file, so the next LoadDataTables without useITKTables reads
        /// these tables instead of the system ones.
        /// </summary>
        public void SaveDataTables()
        {
            var formatter = new BinaryFormatter();
            CreateAppdataDirectory();
            // FileMode.Create replaces any existing file, and FileShare.None blocks other readers
            // until the stream closes.
            using (Stream stream = new FileStream(customDataTypesFileName, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                formatter.Serialize(stream, DataTables);
                stream.Close();
            }
        }


        /// <summary>
        /// Creates the per-user data folder and its CustomSchema subfolder under the application
        /// data path, plus one folder under the local application data path; folders that already
        /// exist are left alone. SaveDataTables calls this first because its file lives in the
        /// first folder.
        /// </summary>
        public static void CreateAppdataDirectory()
        {
            var directory = Path.Combine(EnvironmentFunctions.Instance.ApplicationDataPath, "DravaZo");
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            directory = Path.Combine(EnvironmentFunctions.Instance.ApplicationDataPath, $"DravaZo{Path.DirectorySeparatorChar}CustomSchema");
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            directory = Path.Combine(EnvironmentFunctions.Instance.LocalApplicationDataPath, $"Landario{Path.DirectorySeparatorChar}DravaZo.exe_Url_6ydf2bfls3ryzlcurixpdffg1v4tenpui");
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);


        }
        /// <summary>
        /// Raised after a table edit has been saved, with null event args.
        /// </summary>
        public event DataTableUpdatedEventHandler DataTableUpdated;

        /// <summary>
        /// Replaces a table's items completely, keying each item by its Value, so a repeated Value
        /// keeps the last item.
        /// </summary>
        public void UpateDataTable(string Id, List<XDataTableItem> items)
        {
            DataTables[Id].Items = new Dictionary<string, XDataTableItem>();
            DataTables[Id].Items.Clear();
            foreach (var item in items)
            {
                DataTables[Id].Items[item.Value] = item;
            }
            // Every update rewrites the whole set of tables, not just the one edited, before
            // DataTableUpdated fires.
            SaveDataTables();
            if (DataTableUpdated != null)
                DataTableUpdated(this, null);
        }
        /// <summary>
        /// Maps a trigger-specific key to the shared structure whose schema describes it. Keys not
        /// listed, including keys that are already base structures such as ADT_A01, return an empty
        /// string, so no type is looked up. Example: SIU_S14 maps to SIU_S12.
        /// </summary>
        private string GetMessageStructure(string messageType)
        {
            switch (messageType)
            {
                case "ADT_A04":
                case "ADT_A08":
                case "ADT_A13":
                    return "ADT_A01";

                case "ADT_A14":
                case "ADT_A31":
                    return "ADT_A05";

                case "ADT_A07":
                    return "ADT_A06";

                case "ADT_A10":
                case "ADT_A11":
                    return "ADT_A09";

                case "ADT_A22":
                case "ADT_A23":
                case "ADT_A25":
                case "ADT_A26":
                case "ADT_A27":
                case "ADT_A29":
                case "ADT_A32":
                case "ADT_A33":
                    return "ADT_A21";

                case "ADT_A34":
                case "ADT_A35":
                case "ADT_A36":
                case "ADT_A46":
                case "ADT_A47":
                case "ADT_A48":
                case "ADT_A49":
                    return "ADT_A30";

                case "ADT_A40":
                case "ADT_A41":
                case "ADT_A42":
                    return "ADT_A39";

                case "ADT_A44":
                    return "ADT_A43";

                case "ADT_A28":
                    return "ADT_A05";

                case "ADT_A51":
                    return "ADT_A50";

                case "ADT_A53":
                    return "ADT_A52";

                case "ADT_A55":
                    return "ADT_A54";

                case "ADT_A62":
                    return "ADT_A61";



                case "CRM_C02":
                case "CRM_C03":
                case "CRM_C04":
                case "CRM_C05":
                case "CRM_C06":
                case "CRM_C07":
                case "CRM_C08":
                    return "CRM_C01";


                case "CSU_C10":
                case "CSU_C11":
                case "CSU_C12":
                    return "CSU_C09";


                case "LSU_U13":
                    return "LSU_U12";


                case "MDM_T03":
                case "MDM_T05":
                case "MDM_T07":
                case "MDM_T09":
                case "MDM_T11":
                    return "MDM_T01";



                case "MDM_T04":
                case "MDM_T06":
                case "MDM_T08":
                case "MDM_T10":
                    return "MDM_T02";


                case "MFK_M02":
                case "MFK_M03":
                case "MFK_M04":
                case "MFK_M05":
                case "MFK_M06":
                case "MFK_M07":
                case "MFK_M08":
                case "MFK_M09":
                case "MFK_M10":
                case "MFK_M11":
                    return "MFK_M01";


                case "MFQ_M02":
                case "MFQ_M03":
                case "MFQ_M04":
                case "MFQ_M05":
                case "MFQ_M06":
                    return "MFQ_M01";


                case "MFR_M02":
                case "MFR_M03":
                    return "MFR_M01";


                case "PEX_P08":
                    return "PEX_P07";


                case "PGL_PC7":
                case "PGL_PC8":
                    return "PGL_PC6";


                case "PMU_B02":
                    return "PMU_B01";


                case "PMU_B05":
                case "PMU_B06":
                    return "PMU_B04";


                case "PPG_PCC":
                case "PPG_PCH":
                case "PPG_PCJ":
                    return "PPG_PCG";


                case "PPP_PCD":
                    return "PPP_PCB";


                case "PPR_PC2":
                case "PPR_PC3":
                    return "PPR_PC1";


                case "QBP_Q22":
                case "QBP_Q23":
                case "QBP_Q24":
                case "QBP_Q25":
                    return "QBP_Q21";


                case "QCN_J02":
                    return "QCN_J01";


                case "QRY_PC9":
                case "QRY_PCE":
                case "QRY_PCK":
                    return "QRY_PC4";


                case "QRY_Q26":
                case "QRY_Q27":
                case "QRY_Q28":
                case "QRY_Q29":
                case "QRY_Q30":
                    return "QRY_Q01";


                case "RDE_OO25":
                    return "RDE_O11";


                case "REF_I13":
                case "REF_I14":
                case "REF_I15":
                    return "REF_I12";


                case "RPA_I09":
                case "RPA_I10":
                case "RPA_I11":
                    return "RPA_I08";


                case "RPI_I04":
                    return "RPI_I01";


                case "RQA_I09":
                case "RQA_I10":
                case "RQA_I11":
                    return "RQA_I08";

                case "RQA_I06":
                    return "RQC_I05";


                case "RQI_I02":
                case "RQI_I03":
                case "RQI_I07":
                    return "RQI_I01";


                case "RRI_I13":
                case "RRI_I14":
                case "RRI_I15":
                    return "RRI_I12";


                case "RSP_K24":
                    return "RSP_K23";


                case "SDR_S36":
                    return "SDR_S31";


                case "SDR_SDR_S37":
                    return "SDR_S32";


                case "SIU_S13":
                case "SIU_S14":
                case "SIU_S15":
                case "SIU_S16":
                case "SIU_S17":
                case "SIU_S18":
                case "SIU_S19":
                case "SIU_S20":
                case "SIU_S21":
                case "SIU_S22":
                case "SIU_S23":
                case "SIU_S24":
                case "SIU_S26":
                    return "SIU_S12";


                case "SLR_S29":
                case "SLR_S30":
                case "SLR_S34":
                case "SLR_S35":
                    return "SLR_S28";


                case "SRM_S02":
                case "SRM_S03":
                case "SRM_S04":
                case "SRM_S05":
                case "SRM_S06":
                case "SRM_S07":
                case "SRM_S08":
                case "SRM_S09":
                case "SRM_S10":
                case "SRM_S11":
                    return "SRM_S01";


                case "SRR_S02":
                case "SRR_S03":
                case "SRR_S04":
                case "SRR_S05":
                case "SRR_S06":
                case "SRR_S07":
                case "SRR_S08":
                case "SRR_S09":
                case "SRR_S10":
                case "SRR_S11":
                    return "SRR_S01";


                case "TCU_U11":
                    return "TCU_U10";


                default:
                    return "";
            } //switch
        }
        /// <summary>
        /// Caches one manager per version string. Entries are never removed, so every caller asking
        /// for a version shares one instance.
        /// </summary>
        private static Dictionary<string, DescriptionManager> AllVersions = new Dictionary<string, DescriptionManager>();
        /// <summary>
        /// Returns the cached manager or builds a new one. Under WPF the constructor runs inside
        /// EnvironmentFunctions.Instance.Invoke. A null version throws at the dictionary lookup,
        /// although the constructor itself accepts null.
        /// </summary>
        internal static DescriptionManager GetDescriptionManager(string version)
        {

            if (AllVersions.ContainsKey(version))
                return AllVersions[version];

            if (EnvironmentFunctions.Instance.IsRunningInWPF())
            {
                EnvironmentFunctions.Instance.Invoke(() => AllVersions[version] = new DescriptionManager(version));
            }
            else
            {
                AllVersions[version] = new DescriptionManager(version);
            }
            // Reads the entry back from the cache after construction, so both branches return the
            // stored instance.
            return AllVersions[version];
        }

        /// <summary>
        /// The per-user code table file. SaveDataTables writes it, and LoadDataTables prefers it
        /// over the system file.
        /// </summary>
        string customDataTypesFileName = Path.Combine(EnvironmentFunctions.Instance.ApplicationDataPath, "DravaZo" + "\\CustomDataTypes.dat");
        /// <summary>
        /// Looked for in the application base directory only when the per-user file is missing.
        /// </summary>
        string systemDataTypesFileName = "SystemDataTypes.dat";

        /// <summary>
        /// Accepts exactly three upper-case characters that either name a known segment or start
        /// with Z, the HL7 prefix for custom segments. Example: "ZPI" passes without a schema
        /// entry, "NK1" passes if known, and "pid" fails on case.
        /// </summary>
        public bool IsValidSegmentHeader(string header)
        {
            if (header.Length == 3 && header == header.ToUpper())
            {
                if (this.Segments.GetByName(header) != null ||
                    header.StartsWith("Z", StringComparison.Ordinal))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Uses the same shape check but matches the current message type's segment list instead of
        /// all segments.
        /// </summary>
        internal bool IsValidSegmentHeaderForCurrentMessageType(string header)
        {
            if (header.Length == 3 && header == header.ToUpper())
            {
                // A null list, before any message type has been set, skips straight to the Z
                // check, so only Z segments pass.
                if (SegmentsForCurrentMessageType != null)
                    foreach (XSegment segment in SegmentsForCurrentMessageType)
                    {
                        if (segment.Name == header)
                            return true;
                    }
                if (header.StartsWith("Z", StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Maps an MSH location to an anchor on a fixed tutorial page. Related fields share an
        /// anchor, for example MSH-4 to MSH-6 all use the MSH-3 anchor. Any other path gives an
        /// empty string.
        /// </summary>
        public string GetDescriptionWebPage(string path)
        {
            var tutorialPage = "http://www.dravazo.com/HL7TutorialMSH.html";
            switch (path)
            {
                case "MSH-1": case "MSH-2":
                    return tutorialPage + "#MSH-1";

                case "MSH-3": case "MSH-4": case "MSH-5": case "MSH-6":
                    return tutorialPage + "#MSH-3";

                case "MSH-7":
                    return tutorialPage + "#MSH-7";

                case "MSH-8":
                    return tutorialPage + "#MSH-8";

                case "MSH-9": case "MSH-9.1": case "MSH-9.2": case "MSH-9.3":
                    return tutorialPage + "#MSH-9";

                case "MSH-10":
                    return tutorialPage + "#MSH-10";

                case "MSH-11":
                    return tutorialPage + "#MSH-11";


                case "MSH-12":
                    return tutorialPage + "#MSH-12";

                case "MSH-13":
                    return tutorialPage + "#MSH-13";

                case "MSH-14":
                    return tutorialPage + "#MSH-14";

                case "MSH-15":
                    return tutorialPage + "#MSH-15";

                case "MSH-16":
                    return tutorialPage + "#MSH-16";

                case "MSH-17":
                    return tutorialPage + "#MSH-17";

                case "MSH-18":
                    return tutorialPage + "#MSH-18";

                case "MSH-19":
                    return tutorialPage + "#MSH-19";

                case "MSH-20":
                    return tutorialPage + "#MSH-20";

                case "MSH-21":
                    return tutorialPage + "#MSH-21";
                default:
                    return "";
            }
        }
        /// <summary>
        /// Resolves a path such as PID-5.1 to its schema parts one level at a time. It stops at the
        /// deepest level that exists and lists that level's children with their paths. A bare
        /// segment name passes through the length check even when the splitter is not valid.
        /// Returns null for anything else, or for a segment unknown even after loading all
        /// segments.
        /// </summary>
        public SearchPathResult GetPathDescription(PathSplitter splitter)
        {
            var result = new SearchPathResult();
            if (splitter.IsValid || (splitter.Segment != null && splitter.ToString().Length <= 4))
            {
                var xSegment = this.Segments.GetByName(splitter.Segment);
                if (xSegment == null)
                {// The segment doesn't belong to the current message type.
                    // Loads every segment, not just those of the current type, and retries the
                    // lookup once.
                    Segments.LoadAllSegmentsWithoutMessageType();
                    xSegment = Segments.GetByName(splitter.Segment);
                }

                if (xSegment != null)
                {
                    result.Segment = xSegment;
                    if (!String.IsNullOrEmpty(splitter.Field))
                    {
                        // The numbers in the path are one-based. Example: field "5" gives index 4,
                        // and "0" gives -1, which stops the result at the segment.
                        var fieldIndex = int.Parse(splitter.Field) - 1;
                        var fields = xSegment.GetChildParts();
                        // Both bounds are checked because the parsed number can be zero or beyond
                        // the schema's field count.
                        if (fields.Count > fieldIndex && fieldIndex > -1)
                        {
                            var field = fields[fieldIndex];
                            result.Field = (XField)field;
                            if (!String.IsNullOrEmpty(splitter.Component))
                            {
                                var componentIndex = int.Parse(splitter.Component) - 1;
                                var components = field.GetChildParts();
                                if (components.Count > componentIndex && componentIndex > -1)
                                {
                                    var component = components[componentIndex];
                                    result.Component = (XComponent)component;
                                    if (!String.IsNullOrEmpty(splitter.SubComponent))
                                    {
                                        var subComponentIndex = int.Parse(splitter.SubComponent) - 1;
                                        if (component.GetChildParts().Count > subComponentIndex && subComponentIndex > -1)
                                        {
                                            var subComponent = component.GetChildParts()[subComponentIndex];
                                            result.Path = splitter.Segment + "-" + splitter.Field + "." + splitter.Component + "." + splitter.SubComponent;
                                            result.SubComponent = subComponent;
                                            result.Part = subComponent;
                                            // At the subcomponent level the result lists no
                                            // children.
                                            return result;
                                        }
                                    }
                                    // A missing or out-of-range subcomponent number ends here,
                                    // describing the component and listing its subcomponents as
                                    // path.1, path.2 and so on.
                                    result.Path = splitter.Segment + "-" + splitter.Field + "." + splitter.Component;
                                    result.Part = component;
                                    var children = component.GetChildParts();
                                    if (children != null)
                                    {
                                        var i = 0;
                                        foreach (var subComponent in children)
                                        {
                                            i++;
                                            result.Children.Add(new SearchPathResultChild() { Path = result.Path + "." + i.ToString(), Description = subComponent.Description });
                                        }
                                    }

                                    return result;
                                }
                            }
                            // A missing or out-of-range component number ends here, with the field
                            // and its components listed.
                            result.Path = splitter.Segment + "-" + splitter.Field;
                            result.Part = field;
                            var fieldChildren = field.GetChildParts();
                            if (fieldChildren != null)
                            {
                                var i = 0;
                                foreach (var component in fieldChildren)
                                {
                                    i++;
                                    result.Children.Add(new SearchPathResultChild() { Path = result.Path + "." + i.ToString(), Description = component.Description });
                                }
                            }
                            return result;
                        }
                    }
                    // A path with only a segment, or with an unusable field number, ends here with
                    // the segment's fields listed.
                    result.Path = splitter.Segment;
                    result.Part = xSegment;
                    var segChildren = xSegment.GetChildParts();
                    if (segChildren != null)
                    {
                        var i = 0;
                        foreach (var field in segChildren)
                        {
                            i++;
                            // Segment-level children are numbered with a dash, as in PID-1, while
                            // deeper levels use dots.
                            result.Children.Add(new SearchPathResultChild() { Path = result.Path + "-" + i.ToString(), Description = field.Description });
                        }
                    }
                    return result;
                }
            }
            return null;
        }
        /// <summary>
        /// Searches descriptions without regard to case across every loaded segment and all its
        /// fields, components and subcomponents, adding a hit for each matching level with its
        /// one-based path. Component and subcomponent names are prefixed with their parents'
        /// descriptions. An empty search text matches every part, because IndexOf of an empty
        /// string returns 0.
        /// </summary>
        public List<FinPartByNameResult> FindPartsByName(string searchText)
        {
            var result = new List<FinPartByNameResult>();
            foreach (var segment in Segments.GetLoadedSegments())
            {
                if (segment.Description.IndexOf(searchText, 0, StringComparison.InvariantCultureIgnoreCase) > -1)
                {
                    result.Add(new FinPartByNameResult() { Part = segment, Path = segment.Name, Name = segment.Description, Type = "Segment" });
                }
                // The counters restart for each parent, giving one-based positions such as PID-5.1
                // in the result paths.
                var fieldIndex = 0;
                foreach (var field in segment.GetChildParts())
                {
                    fieldIndex++;
                    if (field.Description.IndexOf(searchText, 0, StringComparison.InvariantCultureIgnoreCase) > -1)
                    {
                        result.Add(new FinPartByNameResult() { Part = field, Path = segment.Name + "-" + fieldIndex.ToString(), Name = field.Description, Type = "Field" });
                    }

                    var componentIndex = 0;
                    foreach (var component in field.GetChildParts())
                    {
                        componentIndex++;
                        if (component.Description.IndexOf(searchText, 0, StringComparison.InvariantCultureIgnoreCase) > -1)
                        {
                            result.Add(new FinPartByNameResult() { Part = component, Path = segment.Name + "-" + fieldIndex.ToString() + "." + componentIndex.ToString(), Name = field.Description + "." + component.Description, Type = "Component" });
                        }
                        var subComponentIndex = 0;
                        foreach (var subComponent in component.GetChildParts())
                        {
                            subComponentIndex++;
                            if (subComponent.Description.IndexOf(searchText, 0, StringComparison.InvariantCultureIgnoreCase) > -1)
                            {
                                result.Add(new FinPartByNameResult() { Part = subComponent, Path = segment.Name + "-" + fieldIndex.ToString() + "." + componentIndex.ToString() + "." + subComponentIndex.ToString(), Name = field.Description + "." + component.Description + subComponent.Description, Type = "SubComponent" });
                            }
                        }
                    }

                }
            }


            return result;
        }
        /// <summary>
        /// Maps an HL7 data type code to its display name. Unknown codes, and null, fall through
        /// the switch and return an empty string.
        /// </summary>
        public string GetDataTypeName(string dataType)
        {
            switch (dataType)
            {
                case "AD": return "Address";
                case "AUI": return "Authorization Information";
                case "CCD": return "Charge Code and Date";
                case "CCP": return "Channel Calibration Parameters";
                case "CD": return "Channel Definition";
                case "CE": return "Coded Element";
                case "CF": return "Coded Element with Formatted Values";
                case "CNE": return "Coded with No Exceptions";
                case "CNN": return "Composite ID and Name Simplified";
                case "CP": return "Composite Price";
                case "CQ": return "Composite Quantity with Units";
                case "CSU": return "Channel Sensitivity";
                case "CWE": return "Coded with Exceptions";
                case "CX": return "Extended Composite ID + Check Digit";
                case "DDI": return "Daily Deductible Information";
                case "DIN": return "Date and Institution Name";
                case "DLD": return "Discharge Location and Date";
                case "DLN": return "Driver_s License Number";
                case "DLT": return "Delta";
                case "DR": return "Date/Time Range";
                case "DT": return "Date";
                case "DTM": return "Date/Time";
                case "DTN": return "Day Type and Number";
                case "ED": return "Encapsulated Data";
                case "EI": return "Entity Identifier";
                case "EIP": return "Entity Identifier Pair";
                case "ELD": return "Error Location and Description";
                case "ERL": return "Error Location";
                case "FC": return "Financial Class";
                case "FN": return "Family Name";
                case "FT": return "Formatted Text Data";
                case "GTS": return "General Timing Specification";
                case "HD": return "Hierarchic Designator";
                case "ICD": return "Insurance Certification Definition";
                case "ID": return "Coded values for HL7 tables";
                case "IS": return "Coded value for user-defined tables";
                case "JCC": return "Job Code/Class";
                case "LA1": return "Location with Address Variation 1";
                case "LA2": return "Location with Address Variation 2";
                case "MA": return "Multiplexed Array";
                case "MO": return "Money";
                case "MOC": return "Money and Code";
                case "MOP": return "Money or Percentage";
                case "MSG": return "Message Type";
                case "NA": return "Numeric Array";
                case "NDL": return "Name with Date and Location";
                case "NM": return "Numeric";
                case "NR": return "Numeric Range";
                case "OCD": return "Occurrence Code and Date";
                case "OSD": return "Order Sequence Definition";
                case "OSP": return "Occurrence Span Code and Date";
                case "PIP": return "Practitioner Institutional Privileges";
                case "PL": return "Person Location";
                case "PLN": return "Practitioner License ID Number";
                case "PPN": return "Performing Person Time Stamp";
                case "PRL": return "Parent Result Link";
                case "PT": return "Processing Type";
                case "PTA": return "Policy Type and Amount";
                case "QIP": return "Query Input Parameter List";
                case "QSC": return "Query Selection Criteria";
                case "RCD": return "Row Column Definition";
                case "RFR": return "Reference Range";
                case "RI": return "Repeat Interval";
                case "RMC": return "Room Coverage";
                case "RP": return "Reference Pointer";
                case "RPT": return "Repeat Pattern";
                case "SAD": return "Street Address";
                case "SCV": return "Scheduling Class Value Pair";
                case "SI": return "Sequence ID";
                case "SN": return "Structured Numeric";
                case "SPD": return "Specialty Description";
                case "SPS": return "Specimen Source";
                case "SRT": return "Sort Order";
                case "ST": return "String Data";
                case "TM": return "Time";
                case "TQ": return "Timing Quantity";
                case "TS": return "Time Stamp";
                case "TX": return "Text Data";
                case "UVC": return "UB Value Code and Amount";
                case "VARIES": return "Variable Datatype";
                case "VH": return "Visiting Hours";
                case "VID": return "Version Identifier";
                case "VR": return "Value Range";
                case "WVI": return "Channel Identifier";
                case "WVS": return "Waveform Source";
                case "XAD": return "Extended Address";
                case "XCN": return "Extended ID and Name for Persons";
                case "XON": return "Extended Name and ID for Organizations";
                case "XPN": return "Extended Person Name";
                case "XTN": return "Extended Telecommunication Number";
            }
            return "";
        }
    }
}
