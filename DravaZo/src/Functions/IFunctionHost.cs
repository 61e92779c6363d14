/*
 * Host that owns the function providers and settings of a workflow, both keyed by Guid. It keeps
 * the list of functions processed for the current message, records which function and setting
 * errored, and flags whether the workflow has started. ISendReceiveManager extends it.
 */
using System;
using System.Collections.Generic;
using DravaZo.Functions.Settings;

namespace DravaZo.Functions
{
    public interface IFunctionHost : IDisposable
    {
        Dictionary<Guid, IFunctionProvider> DictionaryOfFunctions { get; }
        Dictionary<Guid, ISetting> DictionaryOfSettings { get; }
        List<IFunctionProvider> FunctionsProcessedForCurrentMessage { get; }
        void Errored(IFunctionProvider erroredFunction, ISetting erroredFunctionSetting);
        IFunctionProvider ErroredFunction { get; }
        ISetting ErroredFunctionSetting { get; }
        bool hasErrored { get; }
        bool hasWorkflowStarted { get; }
        void WorkflowStarted();
    }
}
