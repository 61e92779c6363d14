using DravaZo.Functions.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Newtonsoft.Json;

namespace DravaZo.Workflow;
public class WorkflowFile
{
    public WorkflowFile() { }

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
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        var bytes = ms.ToArray();
        if (bytes.Length > 0 && bytes[0] == 0) // Check if the file is BinarySerialised. 
        {
            // Binary workflows start with a NULL value.
            ms.Position = 0; // Reset to the start becuase we have already read some bytes when checking the first byte.
            return GetWorkflowFileFromBinaryStream(ms);
        }

        return GetWorkflowFileFromJsonString(Encoding.UTF8.GetString(bytes));
    }

    public static WorkflowFile GetWorkflowFileFromJsonString(string workflowText)
    {
        return JsonConvert.DeserializeObject<WorkflowFile>(workflowText, new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Objects,
            SerializationBinder = new NetCoreSerializationBinder()
        });
    }

    public static WorkflowFile GetWorkflowFileFromBinaryFile(string filename)
    {
        return new WorkflowFile((List<ISetting>)Helpers.Deserialize(filename), "Imported from binary");
    }

    public static WorkflowFile GetWorkflowFileFromBinaryStream(Stream stream)
    {
        return new WorkflowFile((List<ISetting>)Helpers.Deserialize(stream), "Imported from binary");
    }

    // method to work out which type of workflow it is and deserialise appropriately 
    public static WorkflowFile GetWorkflowFile(byte[] stream)
    {
        var s = Encoding.UTF8.GetString(stream);
        WorkflowFile workflowFile;
        if (s.StartsWith("{", StringComparison.Ordinal)) // JSON starts with a { character
        {
            workflowFile = WorkflowFile.GetWorkflowFileFromJsonString(s);
        }
        // binary workflows start with a NULL value
        else // Note: xml startswith "<?xml version="1.0"?>"
        {

            workflowFile = WorkflowFile.GetWorkflowFileFromBinaryStream(new MemoryStream(stream));
        }

        return workflowFile;
    }

    public static Stream CreateWorkflowFileBinaryStream(List<ISetting> workflowPattern)
    {
        var outputWorkFlowStream = new MemoryStream();
        var binForm = new BinaryFormatter();
        try
        {
            binForm.Serialize(outputWorkFlowStream, workflowPattern);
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

    public static Stream CreateWorkflowFileJSONStream(List<ISetting> workflowPattern, string comments)
    {
        return CreateWorkflowFileJSONStream(new WorkflowFile(workflowPattern, comments));
    }

    public static Stream CreateWorkflowFileJSONStream(WorkflowFile workflowFile)
    {
        var json = WorkflowFileToJson(workflowFile);
        var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
        stream.Position = 0;
        return stream;
    }

    public static string WorkflowFileToJson(WorkflowFile workflowFile)
    {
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
}
