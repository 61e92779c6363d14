/*
 * Database receiver: a connection string, a provider and a parameterized query, polled at an
 * interval. It also has an optional second query, with its own parameters, run after processing.
 */
using DravaZo.Functions.Settings.Senders;
using System;
using System.Collections.Generic;

namespace DravaZo.Functions.Settings.Receivers
{
    public interface IDatabaseReceiverSetting : IReceiverSetting, ISetting, IFunctionWithMessageSetting, ISettingWithActivities, ISettingWithFilters, ISettingCanBeDisabled, IWorkflowPattern, ISettingWithTransformers, IReceiverExecutesPostProcessSetting
    {
        string ConnectionString { get; set; }
        string SqlQuery { get; set; }
        string PostExecutionSqlQuery { get; set; }
        DataProviders DataProvider { get; set; }
        /// <summary>
        /// Both parameter lists are get-only, so callers change their contents rather than
        /// replacing the lists.
        /// </summary>
        List<DatabaseSettingParameter> Parameters { get; }
        List<DatabaseSettingParameter> PostExecutionParameters { get; }
        bool EndAfterProcessing { get; set; }
        TimeSpan PollingInterval { get; set; }
        bool ExecutePostProcessQuery { get; set; }
    }
}
