/*
 * Base for filter settings that hold a list of message filters and a list of transformer actions;
 * the variables those actions create can be gathered from it.
 */
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.MessageFilters;
using DravaZo.Workflow.MessageTypeOptions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DravaZo.Functions.Settings
{
    [Serializable()]
    public abstract class FilterSetting : Setting, IFilterSetting
    {
        public override string ConnectionTypeName => "Filter";

        public List<MessageFilter> Filters { get; set; }
        public List<ITransformerAction> Transformers { get; set; }

        public FilterSetting()
        {
            Transformers = new List<ITransformerAction>();
        }

        public Dictionary<string, IVariableCreator> GetVariables()
        {
            // Transformers can be null after being assigned from outside, so it is rebuilt as an
            // empty list before the lookup rather than passing null on.
            if (Transformers == null)
                Transformers = new List<ITransformerAction>();
            return Functions.Settings.TransformerSetting.GetVariables(Transformers);
        }
    }
}
