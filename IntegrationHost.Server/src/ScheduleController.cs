/*
 * Serves workflow schedules over HTTP: read one by workflow id, list all, delete one, and replace
 * one from a JSON body. Each action first has the WorkflowHost singleton refuse an invalid
 * licence, then hands the work to that same host. Any exception is logged and rethrown unchanged
 * with `throw;`, so Web API answers the caller with an error response.
 */
using DravaZo;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;

namespace IntegrationHost.Server
{
    public class ScheduleController : ApiController
    {
        [Route("Schedule/{workflowId}")]
        [HttpGet]
        public Types.Schedule Get(Guid workflowId)
        {
            try
            {
                WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

                return WorkflowHost.Instance.GetSchedule(workflowId);
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }

        [Route("Schedule")]
        [HttpGet]
        public List<Types.Schedule> GetAll()
        {
            try
            {
                WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

                return WorkflowHost.Instance.GetAllSchedules();
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }

        [HttpDelete]
        [Route("Schedule/{workflowId}")]
        public void Delete(Guid workflowId)
        {
            try
            {
                WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

                WorkflowHost.Instance.RemoveSchedule(workflowId);
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }

        [HttpPut]
        [Route("Schedule/{workflowId}")]
        public async Task Put(Guid workflowId)
        {
            // The licence check sits outside the try, so a refusal from it reaches the caller
            // without being logged.
            WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

            try
            {
                string content = await Request.Content.ReadAsStringAsync();
                // Json.NET builds the schedule from the raw body text. The id from the route, not
                // any WorkflowId inside the body, is what is passed to AddSchedule.
                var schedule = JsonConvert.DeserializeObject<Types.Schedule>(content);
                WorkflowHost.Instance.AddSchedule(workflowId, schedule);
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }
    }
}
