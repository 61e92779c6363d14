/*
 * Serves global variable definitions over HTTP. Each stored definition (name, storage location,
 * cache flag) is combined with its current live value into one setting object. Writes and deletes
 * go to GlobalVariables and then stamp SharedSettings.GlobalVariablesLastUpdated with local time,
 * so code reading that timestamp can tell the definitions changed. As in the other controllers, a
 * license check runs first, and every exception is logged and rethrown.
 */
using DravaZo;
using DravaZo.GlobalVariables;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;

namespace IntegrationHost.Server
{
    public class GlobalVariableSettingController : ApiController
    {
        [Route("GlobalVariableSetting/{name}")]
        [HttpGet]
        public IntegrationHost.Types.GlobalVariableSetting Get(string name)
        {
            try
            {
                WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

                // The definition is looked up first, and its Name, not the raw route value, is
                // then used to fetch the live value.
                var variable = GlobalVariables.Instance.GetVariableDefinition(name);
                string liveValue = GlobalVariables.Instance.GetValue(variable.Name);
                return new Types.GlobalVariableSetting(variable.Name, variable.StorageLocation, variable.Cache, liveValue);
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }

        }
        [Route("GlobalVariableSetting")]
        [HttpGet]
        public List<Types.GlobalVariableSetting> GetAll()
        {
            try
            {
                WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

                var settings = new List<Types.GlobalVariableSetting>();
                foreach (var variable in GlobalVariables.Instance.ListGlobalVariableDefinitions())
                {
                    // Live values are fetched one definition at a time during the request, so the
                    // list shows values as they are at that moment.
                    string liveValue = GlobalVariables.Instance.GetValue(variable.Name);
                    var setting = new Types.GlobalVariableSetting(variable.Name, variable.StorageLocation, variable.Cache, liveValue);
                    settings.Add(setting);
                }
                // Sorting uses string.CompareTo, which compares by the current culture rather than
                // ordinally. For example "alpha" sorts before "Beta" even though 'B' has the lower
                // character code.
                settings.Sort((w1, w2) => w1.Name.CompareTo(w2.Name));
                return settings;
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }

        [HttpDelete]
        [Route("GlobalVariableSetting/{name}")]
        public void Delete(string name)
        {
            try
            {
                WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

                GlobalVariables.Instance.RemoveGlobalVariableDefinition(name);
                // The timestamp is set only after the removal returns without throwing.
                SharedSettings.GlobalVariablesLastUpdated = DateTime.Now;
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }

        [HttpPut]
        [Route("GlobalVariableSetting/{name}")]
        public async Task Put(string name)
        {
            WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

            try
            {
                string content = await Request.Content.ReadAsStringAsync();
                // Only StorageLocation, Cache and Value are taken from the body. The name comes
                // from the route, so any Name in the JSON has no effect.
                var setting = JsonConvert.DeserializeObject<Types.GlobalVariableSetting>(content);
                GlobalVariables.Instance.AddOrEditGlobalVariableDefinition(name, setting.StorageLocation, setting.Cache, setting.Value);
                SharedSettings.GlobalVariablesLastUpdated = DateTime.Now;
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }
    }

}
