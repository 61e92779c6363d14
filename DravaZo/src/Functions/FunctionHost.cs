/*
 * Keeps a host's function providers and their settings in two Guid-keyed dictionaries. It also
 * tracks whether a workflow has started and which provider and setting last reported an error.
 * ClearDictionaries, which Dispose also runs, resets every flag, closes each provider and swaps in
 * new empty dictionaries.
 */
using DravaZo;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.MessageLog;
using System;
using System.Collections.Generic;

namespace DravaZo.Functions
{
    public class FunctionHost : IFunctionHost
    {
        public FunctionHost()
        {
            DictionaryOfFunctions = new Dictionary<Guid, IFunctionProvider>();
            DictionaryOfSettings = new Dictionary<Guid, ISetting>();
        }

        public List<IFunctionProvider> FunctionsProcessedForCurrentMessage { get; protected set; }
        public Dictionary<Guid, IFunctionProvider> DictionaryOfFunctions { get; private set; }
        public Dictionary<Guid, ISetting> DictionaryOfSettings { get; private set; }

        /// <summary>
        /// Only the latest report is kept: a second error overwrites the first provider and
        /// setting, and hasErrored stays true until ClearDictionaries runs.
        /// </summary>
        public void Errored(IFunctionProvider erroredFunction, ISetting erroredFunctionSetting)
        {
            hasErrored = true;
            ErroredFunction = erroredFunction;
            ErroredFunctionSetting = erroredFunctionSetting;
        }

        public virtual void WorkflowStarted()
        {
            hasWorkflowStarted = true;
        }

        public bool hasErrored { get; private set; }
        public bool hasWorkflowStarted { get; private set; }


        public IFunctionProvider ErroredFunction { get; private set; }
        public ISetting ErroredFunctionSetting { get; private set; }

        public void Dispose()
        {
            ClearDictionaries();
        }

        protected void ClearDictionaries()
        {
            hasWorkflowStarted = false;
            hasErrored = false;
            ErroredFunction = null;
            ErroredFunctionSetting = null;
            // Providers are closed before the dictionaries are replaced. New instances are
            // assigned, so anyone still holding the old dictionaries keeps their entries.
            foreach (KeyValuePair<Guid, IFunctionProvider> currentPair in DictionaryOfFunctions)
            {
                currentPair.Value.Close();
            }
            DictionaryOfFunctions = new Dictionary<Guid, IFunctionProvider>();
            DictionaryOfSettings = new Dictionary<Guid, ISetting>();
        }
    }
}
