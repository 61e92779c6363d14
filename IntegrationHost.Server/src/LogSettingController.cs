/*
 * Exposes per-workflow log settings over HTTP routes under "LogSetting", keyed by workflow id, and
 * leaves storage and lookup to WorkflowHost. Each action checks the license, then logs and
 * rethrows any exception, so failures are both recorded and reported to the caller.
 */
using DravaZo;
using IntegrationHost.Types;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;

namespace IntegrationHost.Server
{
    public class LogSettingController : ApiController
    {
        [Route("LogSetting/{workflowId}")]
        [HttpGet]
        public Types.LogSetting Get(Guid workflowId)
        {
            try
            {
                // The license check runs inside the try, so a license failure here is logged as
                // well as rethrown.
                WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

                return WorkflowHost.Instance.GetLogSetting(workflowId);
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }

        [Route("LogSetting")]
        [HttpGet]
        public List<Types.LogSetting> GetAll()
        {
            try
            {
                WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

                return WorkflowHost.Instance.GetAllLogSetting();
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }

        [HttpDelete]
        [Route("LogSetting/{workflowId}")]
        public void Delete(Guid workflowId)
        {
            try
            {
                WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

                WorkflowHost.Instance.RemoveLogSetting(workflowId);
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }

        [HttpPut]
        [Route("LogSetting/{workflowId}")]
        public async Task Put(Guid workflowId)
        {
            // As in the other Put actions, this license check sits outside the try, so its
            // exception is not passed to the log call.
            WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

            try
            {
                // The body is deserialized by hand, and the workflow id used for storage is the
                // route value rather than anything in the JSON.
                string content = await Request.Content.ReadAsStringAsync();
                var logSetting = JsonConvert.DeserializeObject<Types.LogSetting>(content);
                WorkflowHost.Instance.AddLogSetting(workflowId, logSetting);
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }
    }
}
