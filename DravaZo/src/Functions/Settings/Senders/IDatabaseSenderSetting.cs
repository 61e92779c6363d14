/*
 * Database sender with a connection string, a data provider choice and a get-only list of
 * parameters.
 */
using System.Collections.Generic;

namespace DravaZo.Functions.Settings.Senders
{
    public interface IDatabaseSenderSetting : ISenderWithResponseSetting, ISenderSetting, IActivitySetting, ISetting, ISettingWithFilters, ISettingWithTransformers, ISettingCanBeDisabled, IFunctionWithMessageSetting
    {
        string ConnectionString { get; set; }

        DataProviders DataProvider { get; set; }
        List<DatabaseSettingParameter> Parameters { get; }
    }

    /// <summary>
    /// Four .NET data provider families. Members take the implicit values 0 to 3, so SqlClient is
    /// the unset default.
    /// </summary>
    public enum DataProviders
    {
        SqlClient,
        OracleClient,
        OleDb,
        Odbc,
    }
}
