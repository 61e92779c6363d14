/*
 * Exposes the host over Web API routes: a ping that reports the instance name and license state, a
 * connection-string tester, and setters for the license number and instance name. Every action
 * reads or changes the shared WorkflowHost.Instance, so a change made here is seen by the whole
 * host and by every later request.
 */
using System;
using System.Web.Http;

namespace IntegrationHost.Server
{
    public class WorkflowHostController : ApiController
    {
        [HttpGet]
        [Route("WorkflowHost/Ping")]
        public Types.PingResult Ping()
        {
            try
            {
                var validLicense = WorkflowHost.Instance.IsLicenseValid;

                // A blank instance name is filled with the machine name only while the license is
                // valid. The name is written back to the host, so later pings return it without
                // repeating this step.
                if (string.IsNullOrWhiteSpace(WorkflowHost.Instance.InstanceName) && WorkflowHost.Instance.IsLicenseValid)
                {
                    WorkflowHost.Instance.InstanceName = Environment.MachineName;
                }

                return new Types.PingResult()
                {
                    InstanceName = WorkflowHost.Instance.InstanceName,
                    IsLicenseValid = validLicense,
                    IsDevelopmentLicense = WorkflowHost.Instance.IsDevelopmentLicense,
                };
            }
            catch (Exception e)
            {
                DravaZo.Log.Instance.Error(e);
                // Logging and then rethrowing lets the failure reach the Web API pipeline as an
                // error, not as a partly filled result.
                throw;
            }
        }

        [HttpPut]
        [Route("WorkflowHost/TestConnectionString/{*connectionString}")]
        public string TestConnectionString(string connectionString)
        {
            try
            {
                if (string.IsNullOrEmpty(connectionString))
                {
                    return "Connection String not set.";
                }

                // The catch-all route carries the string as path text, so callers send slashes as
                // these tokens and they are turned back here before parsing. For example,
                // Server=a[BACKSLASH]b becomes Server=a\b.
                connectionString = connectionString
                                            .Replace("[FORWARDSLASH]", "/")
                                            .Replace("[BACKSLASH]", @"\");

                // check for valid connection string.
                var builder = new System.Data.Common.DbConnectionStringBuilder();
                try
                {
                    // This only checks the key=value syntax. A malformed string returns a message
                    // here and never reaches SqlConnection.
                    builder.ConnectionString = connectionString;
                }
                catch (Exception)
                {
                    return "Invalid connection string, please correct.";
                }

                using (var sqlConnection = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    sqlConnection.Open(); //This will throw an exception if can't connect
                }

                return "Success";
            }
            catch (Exception e)
            {
                DravaZo.Log.Instance.Error(e);
                // A connection failure comes back as the exception text in a normal response
                // rather than as an HTTP error, so the caller can show why the test failed.
                return e.Message;
            }
        }

        [HttpPost]
        [Route("WorkflowHost/LicenseNumber/{licenseNumber}")]
        public bool LicenseNumber(Guid licenseNumber)
        {
            // The host receives the GUID in its standard hyphenated string form. This action has
            // no try/catch, so any exception from SetLicenseNumber goes straight to the pipeline.
            return WorkflowHost.Instance.SetLicenseNumber(licenseNumber.ToString());
        }

        [HttpPut]
        [Route("WorkflowHost/InstanceName/{*instanceName}")]
        public string InstanceName(string instanceName)
        {
            try
            {
                // Runs first so that an invalid license aborts the request before the name
                // changes.
                WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

                if (string.IsNullOrWhiteSpace(instanceName))
                {
                    instanceName = Environment.MachineName;
                }

                WorkflowHost.Instance.InstanceName = instanceName;
                // Returns the name actually stored, which is the machine name when the input was
                // blank or whitespace.
                return instanceName;
            }
            catch (Exception e)
            {
                DravaZo.Log.Instance.Error(e);
                throw;
            }
        }
    }
}
