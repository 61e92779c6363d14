/*
 * Names the workflow pattern a setting belongs to and records its last change time.
 */
using DravaZo.Workflow;
using Newtonsoft.Json;
using System;
using DravaZo.Functions.Settings;
using DravaZo.Functions.SourceProviders;
using DravaZo.Functions.Transformers;

namespace DravaZo.Functions.Settings
{
    public interface IWorkflowPattern
    {
        string WorkflowPatternName { get; set; }
        DateTime LastModified { get; set; }
    }
}
