/*
 * A filter setting that is also a transformer setting and a setting with variables, exposing its
 * MessageFilter list through a getter only.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System.ServiceModel;
using DravaZo.Dialogs;
using DravaZo.MessageFilters;

namespace DravaZo.Functions.Settings
{
    public interface IFilterSetting : ISetting, ITransformerSetting, ISettingWithVariables
    {
        List<MessageFilter> Filters { get; }
    }
}
