/*
 * Exposes alert read, list, delete and store operations over HTTP routes under "Alert", and hands
 * every operation to the shared WorkflowHost singleton after a license check. Each action passes
 * any exception to the log and then rethrows it unchanged, so the web framework still produces the
 * error response.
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
    public class AlertController : ApiController
    {
        [Route("Alert/{alertId}")]
        [HttpGet]
        public IntegrationHost.Types.Alert Get(Guid alertId)
        {
            // The license check is inside the try, so a license failure is logged before it
            // propagates.
            try
            {
                WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

                return WorkflowHost.Instance.GetAlert(alertId);
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }

        [Route("Alert")]
        [HttpGet]
        public List<Types.Alert> GetAll()
        {
            try
            {
                WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

                return WorkflowHost.Instance.GetAllAlerts();
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }

        [HttpDelete]
        [Route("Alert/{alertId}")]
        public void Delete(Guid alertId)
        {
            try
            {
                WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

                WorkflowHost.Instance.RemoveAlert(alertId);
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }

        [HttpPut]
        [Route("Alert/{alertId}")]
        public async Task Put(Guid alertId)
        {
            // The license check sits outside the try here, so a license exception reaches the
            // caller without going through the log call below.
            WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

            try
            {
                // The body is read as raw text and deserialized by hand rather than bound by the
                // framework. The alert id used for storage comes from the route, not from the
                // JSON.
                string content = await Request.Content.ReadAsStringAsync();
                var alert = JsonConvert.DeserializeObject<Types.Alert>(content);
                WorkflowHost.Instance.AddAlert(alertId, alert);
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }
    }
}
