/*
 * Reads and writes workflow definitions. A WorkflowFile wraps the list of settings with a name,
 * id, comments and dates, and it is written as indented JSON that carries type names. Readers tell
 * JSON from the older binary form by the first bytes. Binary content is read through a binder that
 * admits only the listed assemblies and types, and the result is wrapped in a new WorkflowFile.
 */
using DravaZo.Functions.Settings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Newtonsoft.Json;

namespace DravaZo.Workflow;
public class WorkflowFile
{
    public WorkflowFile() { }

    /// <summary>
    /// The name comes from the first setting, preferring its WorkflowPatternName when it is a
    /// workflow pattern, and the id is that setting's Id. A null or empty list leaves both null.
    /// </summary>
    public WorkflowFile(List<ISetting> workflowPattern, string comments)
    {
        if (workflowPattern != null)
        {
            if (workflowPattern.Count > 0 && workflowPattern[0] is IWorkflowPattern pattern)
            {
                Name = pattern.WorkflowPatternName;
            }
            else if (workflowPattern.Count > 0)
            {
                Name = workflowPattern[0].Name;
            }
        }

        if (workflowPattern != null && workflowPattern.Count > 0)
        {
            WorkflowId = workflowPattern[0].Id.ToString();
        }
        Modified = DateTime.UtcNow;
        WorkflowPattern = workflowPattern;
        Comments = comments;
    }

    public static WorkflowFile GetWorkflowFileFromJsonStream(Stream stream)
    {
        // The whole stream is buffered so that its first byte can be checked and the same bytes
        // read again by either reader.
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        var bytes = ms.ToArray();
        if (bytes.Length > 0 && bytes[0] == 0) // Check if the file is BinarySerialised. 
        {
            // Binary workflows start with a NULL value.
            ms.Position = 0; // Reset to the start becuase we have already read some bytes when checking the first byte.
            return GetWorkflowFileFromBinaryStream(ms);
        }

        // Despite the name, this method handles both forms: anything that does not start with a
        // zero byte is decoded as UTF-8, with any leading byte order mark removed.
        return GetWorkflowFileFromJsonString(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
    }

    public static WorkflowFile GetWorkflowFileFromJsonString(string workflowText)
    {
        // TypeNameHandling.Objects reads the $type names written by WorkflowFileToJson, and
        // NetCoreSerializationBinder decides which type each name maps to.
        return JsonConvert.DeserializeObject<WorkflowFile>(workflowText, new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Objects,
            SerializationBinder = new NetCoreSerializationBinder()
        });
    }

    public static WorkflowFile GetWorkflowFileFromBinaryFile(string filename)
    {
        // Binary files hold only the settings list, so the constructor rebuilds name, id and
        // comment, and Modified becomes the import time.
        return new WorkflowFile((List<ISetting>)Helpers.Deserialize(filename, new BinaryWorkflowSerializationBinder()), "Imported from binary");
    }

    public static WorkflowFile GetWorkflowFileFromBinaryStream(Stream stream)
    {
        return new WorkflowFile((List<ISetting>)Helpers.Deserialize(stream, new BinaryWorkflowSerializationBinder()), "Imported from binary");
    }

    // method to work out which type of workflow it is and deserialise appropriately 
    public static WorkflowFile GetWorkflowFile(byte[] bytes)
    {
        var text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
        WorkflowFile workflowFile;
        // This check differs from GetWorkflowFileFromJsonStream: all input not beginning with {
        // goes to the binary reader, not only input that starts with a zero byte.
        if (text.TrimStart().StartsWith("{", StringComparison.Ordinal)) // JSON starts with a { character, after any byte order mark or white space
        {
            workflowFile = WorkflowFile.GetWorkflowFileFromJsonString(text);
        }
        // binary workflows start with a NULL value
        else // Note: xml startswith "<?xml version="1.0"?>"
        {

            workflowFile = WorkflowFile.GetWorkflowFileFromBinaryStream(new MemoryStream(bytes));
        }

        return workflowFile;
    }

    public static Stream CreateWorkflowFileBinaryStream(List<ISetting> workflowPattern)
    {
        // The caller owns the returned stream. On a serialization failure the reason goes to the
        // console and the exception is rethrown.
        var outputWorkFlowStream = new MemoryStream();
        var formatter = new BinaryFormatter();
        try
        {
            formatter.Serialize(outputWorkFlowStream, workflowPattern);
            //rewind the stream position to beginning
            outputWorkFlowStream.Position = 0;
            return outputWorkFlowStream;
        }
        catch (SerializationException e)
        {
            Console.WriteLine("Failed to serialize. Reason: " + e.Message);
            throw;
        }
    }

    public static Stream CreateWorkflowFileJSONStream(List<ISetting> workflowPattern)
    {
        return CreateWorkflowFileJSONStream(workflowPattern, "");
    }

    /// <summary>
    /// The constructor stamps Modified with the current UTC time, so each export records when it
    /// was written.
    /// </summary>
    public static Stream CreateWorkflowFileJSONStream(List<ISetting> workflowPattern, string comments)
    {
        return CreateWorkflowFileJSONStream(new WorkflowFile(workflowPattern, comments));
    }

    public static Stream CreateWorkflowFileJSONStream(WorkflowFile workflowFile)
    {
        var json = WorkflowFileToJson(workflowFile);
        // Encoding.UTF8.GetBytes writes no byte order mark, so the stream starts directly with the
        // JSON.
        var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
        stream.Position = 0;
        return stream;
    }

    public static string WorkflowFileToJson(WorkflowFile workflowFile)
    {
        // Auto writes $type only where a value's type differs from the declared one, such as each
        // entry of the List<ISetting>. Ignore drops default values, so an unset ImportedDate or a
        // false flag does not appear in the file.
        var settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            DefaultValueHandling = DefaultValueHandling.Ignore,
            SerializationBinder = new NetCoreSerializationBinder() // Newtonsoft.Json.Serialization.ISerializationBinder
        };

        return JsonConvert.SerializeObject(workflowFile, Newtonsoft.Json.Formatting.Indented, settings);
    }
    public string Comments { get; set; }
    public DateTime Modified { get; set; }
    public DateTime ImportedDate { get; set; }
    public string Name { get; set; }
    public string WorkflowId { get; set; }

    public List<ISetting> WorkflowPattern { get; set; }

    /// <summary>
    /// Binary workflow files hold a list of settings: the engine's and the SDK's own types, enums,
    /// plain values and the collections they are kept in. Any other type, or a type of any other
    /// assembly, stops the read.
    /// </summary>
    private sealed class BinaryWorkflowSerializationBinder : SerializationBinder
    {
        private static readonly Assembly engineAssembly = typeof(WorkflowFile).Assembly;
        private static readonly Assembly sdkAssembly = typeof(DravaZo.Integrations.IMessage).Assembly;
        private static readonly Assembly[] assemblies = { typeof(object).Assembly, typeof(ObservableCollection<>).Assembly, engineAssembly, sdkAssembly };
        private static readonly HashSet<Type> frameworkTypes = new HashSet<Type>
        {
            typeof(string), typeof(bool), typeof(char), typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
            typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal), typeof(DateTime), typeof(TimeSpan), typeof(Guid),
            typeof(Nullable<>), typeof(List<>), typeof(Dictionary<,>), typeof(KeyValuePair<,>), typeof(Collection<>), typeof(ObservableCollection<>),
            typeof(ObservableCollection<>).GetNestedType("SimpleMonitor", BindingFlags.NonPublic),
            EqualityComparer<string>.Default.GetType().GetGenericTypeDefinition() // the comparer a Dictionary with string keys keeps
        };

        /// <summary>
        /// Every assembly in the name, including those of generic arguments, goes through
        /// ResolveAssembly. throwOnError makes an unknown type fail the read rather than return
        /// null.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            var type = Type.GetType(typeName + ", " + assemblyName, ResolveAssembly, null, true);
            if (!IsAdmitted(type))
            {
                throw new SerializationException("A workflow file cannot hold the type " + type.FullName + ".");
            }
            return type;
        }

        private static Assembly ResolveAssembly(AssemblyName assemblyName)
        {
            // Matches on simple name only, so any version of an admitted assembly binds to the one
            // already loaded.
            return assemblies.FirstOrDefault(a => a.GetName().Name == assemblyName.Name)
                ?? throw new SerializationException("A workflow file cannot hold types of the assembly " + assemblyName.Name + ".");
        }

        /// <summary>
        /// Checks compound types piece by piece. For example, List&lt;Dictionary&lt;string,
        /// Guid&gt;&gt; is admitted because List&lt;&gt;, Dictionary&lt;,&gt;, string and Guid each
        /// are. Arrays are judged by their element type.
        /// </summary>
        private static bool IsAdmitted(Type type)
        {
            if (type.IsArray)
            {
                return IsAdmitted(type.GetElementType());
            }
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
            {
                return IsAdmitted(type.GetGenericTypeDefinition()) && type.GetGenericArguments().All(IsAdmitted);
            }
            // Enums pass on their own, but they can only come from the four assemblies the
            // resolver accepts.
            return type.Assembly == engineAssembly || type.Assembly == sdkAssembly || type.IsEnum || frameworkTypes.Contains(type);
        }
    }
}
