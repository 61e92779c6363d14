/*
 * Exposes the hosted workflows over HTTP: list and read them, import one from an uploaded workflow
 * file, export its pattern as a stream, remove it, start or stop it, and reset its received and
 * failed message counts. Every action asks the WorkflowHost singleton to refuse an invalid licence
 * before any other call, then delegates to that host. The host holds all workflow state shared
 * between requests. Failures are logged and rethrown with their stack kept, so the caller gets Web
 * API's error response rather than a partial result.
 */
using DravaZo;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace IntegrationHost.Server
{
    public class WorkflowController : ApiController
    {
        [Route("Workflow/{workflowId}")]
        [HttpGet]
        public Types.Workflow Get(Guid workflowId)
        {
            try
            {
                WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

                return WorkflowHost.Instance.GetWorkflow(workflowId);
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }

        [Route("Workflow")]
        [HttpGet]
        public List<Types.Workflow> GetAll()
        {
            try
            {
                WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

                return WorkflowHost.Instance.GetWorkflows();
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }

        /// <summary>
        /// The body is a workflow file.
        /// </summary>
        [HttpPost]
        [Route("Workflow")]
        public async Task<Types.Workflow> Post()
        {
            // Checked before the try, so a licence refusal is not logged, unlike failures in
            // reading or importing the body.
            WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

            try
            {
                // The whole body is buffered as bytes, because ImportWorkflow takes the file in
                // one piece; the workflow it returns is the answer.
                byte[] workflowBytes = await Request.Content.ReadAsByteArrayAsync();
                return WorkflowHost.Instance.ImportWorkflow(workflowBytes);
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }

        /// <summary>
        /// Answers with the workflow file.
        /// </summary>
        [Route("Workflow/{workflowId}/GetWorkflowPattern")]
        [HttpGet]
        public HttpResponseMessage GetWorkflowPattern(Guid workflowId)
        {
            try
            {
                WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

                // StreamContent takes the exported stream and disposes it with the response, so
                // the stream stays open until the body has been sent.
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StreamContent(WorkflowHost.Instance.ExportWorkflowPattern(workflowId))
                };
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }

        /// <summary>
        /// Removal goes through the host, which drops both the workflow and its receiver setting,
        /// as the host tests check.
        /// </summary>
        [HttpDelete]
        [Route("Workflow/{workflowId}")]
        public void Delete(Guid workflowId)
        {
            try
            {
                WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

                WorkflowHost.Instance.RemoveWorkflow(workflowId);
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }

        /// <summary>
        /// Start and Stop are GET routes that change state. Each answers with the workflow as the
        /// host returns it after the change, carrying its new IsRunning flag.
        /// </summary>
        [Route("Workflow/{workflowId}/Start")]
        [HttpGet]
        public Types.Workflow Start(Guid workflowId)
        {
            try
            {
                WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

                return WorkflowHost.Instance.Start(workflowId);
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }

        [Route("Workflow/{workflowId}/Stop")]
        [HttpGet]
        public Types.Workflow Stop(Guid workflowId)
        {
            try
            {
                WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

                return WorkflowHost.Instance.Stop(workflowId);
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }

        /// <summary>
        /// Only this counter is reset; ClearFailedCount below resets the failed count the same way.
        /// Both are GET routes and answer with no content.
        /// </summary>
        [Route("Workflow/{workflowId}/ClearReceivedCount")]
        [HttpGet]
        public void ClearReceivedCount(Guid workflowId)
        {
            try
            {
                WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

                WorkflowHost.Instance.ClearReceivedCount(workflowId);
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }

        [Route("Workflow/{workflowId}/ClearFailedCount")]
        [HttpGet]
        public void ClearFailedCount(Guid workflowId)
        {
            try
            {
                WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

                WorkflowHost.Instance.ClearFailedCount(workflowId);
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }
    }
}
