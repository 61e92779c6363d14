/*
 * Tests the workflow host client library and the message log source against the unlicensed host at
 * TestHost.Url, and against a bare HttpListener where only the outgoing request matters. The
 * unlicensed host answers the ping, licence and connection-string calls, but every other call
 * fails with the text "Invalid License", which AssertRefused checks one call at a time. The
 * certificate tests put throwaway self-signed certificates into the current user's personal store,
 * with private keys in key containers where Mono's store looks for them, and remove both in
 * finally blocks. The server-history test also saves the client's settings and restores them
 * afterwards. The last test checks that the host's log results, serialized as JSON, read into the
 * client's own types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web.Http;
using IntegrationHost.Client.MessageLog;
using IntegrationHost.Types;
using IntegrationHost.Types.LookupTable;
using Mono.Security.X509.Extensions;
using Newtonsoft.Json;
using WorkflowHost.Client;
using Xunit;

namespace DravaZo.Tests
{
    /// <summary>
    /// The client library (C1, C2) and the message log viewer's data source (C3) against the host
    /// that TestHost started, which is unlicensed.
    /// </summary>
    public class ClientTests
    {
        /// <summary>
        /// An HL7 v2 message used as message text wherever a call needs one; the log round-trip
        /// test compares it whole.
        /// </summary>
        private const string Adt = "MSH|^~\\&|SENDAPP|SENDFAC|RECVAPP|RECVFAC|20240101120000||ADT^A01^ADT_A01|MSG00001|P|2.5.1\rPID|1||12345^^^HOSP^MR||Smith^John";

        /// <summary>
        /// The extended key usage purpose for client authentication; AddCertificate writes it into
        /// the certificate, and the listing test expects certificates that carry it to be listed.
        /// </summary>
        private const string ClientAuthentication = "1.3.6.1.5.5.7.3.2";

        /// <summary>
        /// Runs each call in turn, never in parallel. Each must throw an HttpRequestException whose
        /// message is exactly error, so a call that succeeds, or fails with other text, fails the
        /// test.
        /// </summary>
        private static async Task AssertRefused(string error, params Func<Task>[] calls)
        {
            foreach (var call in calls)
            {
                Assert.Equal(error, (await Assert.ThrowsAsync<HttpRequestException>(call)).Message);
            }
        }

        /// <summary>
        /// Where Mono's store looks for a certificate's private key: a key container named by the
        /// hash of the certificate's signed part.
        /// </summary>
        private static CspParameters KeyContainer(X509Certificate2 certificate)
        {
            // The hash bytes become upper-case hex with the dashes removed, so bytes 0A-1B give
            // the name "0A1B". AddCertificate stores the private key under this name and
            // RemoveCertificate deletes it from there.
            return new CspParameters { KeyContainerName = BitConverter.ToString(new Mono.Security.X509.X509Certificate(certificate.RawData).Hash).Replace("-", "") };
        }

        /// <summary>
        /// A self-signed certificate in the current user's personal store, with its private key if
        /// asked for.
        /// </summary>
        private static X509Certificate2 AddCertificate(string keyPurpose, DateTime notAfter, bool withPrivateKey)
        {
            // A key whose D, DP, DQ or InverseQ starts with a zero byte is drawn again: Mono keeps that
            // byte when it hands the key to the certificate, which may then refuse it and list the
            // certificate without its private key.
            RSACryptoServiceProvider key;
            RSAParameters parameters;
            do
            {
                key = new RSACryptoServiceProvider(1024);
                parameters = key.ExportParameters(true);
            }
            while (new[] { parameters.D, parameters.DP, parameters.DQ, parameters.InverseQ }.Any(p => p[0] == 0));
            // Issuer and subject are the same and the certificate is signed with its own key, so
            // it is self-signed. It is valid for the 30 days up to notAfter, so a notAfter of
            // yesterday gives a certificate that has already expired. A new Guid as the serial
            // number keeps each certificate distinct.
            var builder = new Mono.Security.X509.X509CertificateBuilder(3)
            {
                SerialNumber = Guid.NewGuid().ToByteArray(),
                IssuerName = "CN=DravaZo client test",
                SubjectName = "CN=DravaZo client test",
                NotBefore = notAfter.AddDays(-30),
                NotAfter = notAfter,
                SubjectPublicKey = key,
            };
            // With no purpose, the certificate has no extended key usage extension at all; the
            // listing test expects such a certificate to count as usable for client
            // authentication.
            if (keyPurpose != null)
            {
                var usage = new ExtendedKeyUsageExtension();
                usage.KeyPurpose.Add(keyPurpose);
                builder.Extensions.Add(usage);
            }
            // This certificate holds only the public key; the private key reaches it, if at all,
            // through the key container below.
            var certificate = new X509Certificate2(builder.Sign(key));
            if (withPrivateKey)
            {
                // Persisting the key in the container named by KeyContainer lets Mono's store pair
                // the key with the certificate when the store is read. Without this step, the
                // stored certificate has no private key.
                var stored = new RSACryptoServiceProvider(KeyContainer(certificate));
                stored.ImportParameters(parameters);
                stored.PersistKeyInCsp = true;
            }
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
            }
            return certificate;
        }

        /// <summary>
        /// Undoes AddCertificate: it removes the certificate from the store and deletes its key
        /// container. It is called in finally blocks, also for certificates added without a key or
        /// already removed.
        /// </summary>
        private static void RemoveCertificate(X509Certificate2 certificate)
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(certificate);
            }
            // Calling Clear with PersistKeyInCsp set to false deletes the persisted key from its
            // container instead of leaving it behind.
            new RSACryptoServiceProvider(KeyContainer(certificate)) { PersistKeyInCsp = false }.Clear();
        }

        [Fact]
        public async Task C1_TheClientsCallsReachTheHostWhichRefusesThemUnlicensed()
        {
            // The id names no workflow on the host; the calls still come back with the licence
            // error, not a not-found error.
            var client = new WorkflowHostClient(TestHost.Url);
            var id = Guid.NewGuid();

            // Ping, SetLicenseNumber and TestConnectionString are the calls the unlicensed host
            // answers. Ping reports no valid licence, a random licence number is rejected with
            // false, and the connection test returns its error text instead of throwing. The
            // connection string points at port 1 of the local address with a two-second timeout,
            // so the failure comes quickly.
            var ping = await client.Ping();
            Assert.False(ping.IsLicenseValid);
            Assert.False(ping.IsDevelopmentLicense);
            Assert.False(await client.SetLicenseNumber(Guid.NewGuid()));
            // Enlist=false: Mono's WCF can leave a completed TransactionScope on pool threads, which SqlClient would enlist in.
            Assert.Contains("error", await client.TestConnectionString("Server=127.0.0.1,1;Database=HostLog;User Id=sa;Password=secret;Connect Timeout=2;Enlist=false"));

            // Every other call of the client, whether it reads or changes settings, must fail with
            // the host's exact "Invalid License" text. That shows each call reached the host.
            await AssertRefused("Invalid License",
                () => client.SetInstanceName("Ward 7"),
                () => client.GetWorkflows(), () => client.GetWorkflow(id), () => client.AddWorkflow(new MemoryStream(new byte[] { 1 })),
                () => client.GetWorkflowPattern(id), () => client.StartWorkflow(id), () => client.StopWorkflow(id),
                () => client.ClearReceivedCount(id), () => client.ClearFailedCount(id), () => client.RemoveWorkflow(id),
                () => client.GetSchedules(), () => client.GetSchedule(id), () => client.AddSchedule(id, new Schedule { WorkflowId = id }), () => client.RemoveSchedule(id),
                () => client.GetAlerts(), () => client.GetAlert(id), () => client.AddAlert(id, new Alert { WorkflowId = id }), () => client.RemoveAlert(id),
                () => client.GetLogSetting(), () => client.GetLogSetting(id), () => client.AddLogSetting(id, new LogSetting { WorkflowId = id }), () => client.RemoveLogSetting(id),
                () => client.GetGlobalVariableSetting(), () => client.GetGlobalVariableSetting("Ward"),
                () => client.AddGlobalVariableSetting("Ward", new GlobalVariableSetting("Ward", DravaZo.GlobalVariables.StorageLocations.File, false, "7")), () => client.RemoveGlobalVariableSetting("Ward"),
                () => client.GetLookupTableSetting(), () => client.GetLookupTableSetting("Sexes"),
                () => client.AddLookupTableSetting("Sexes", new LookupTableSetting("Sexes", new List<Row> { new Row("M", "Male") })), () => client.RemoveLookupTableSetting("Sexes"),
                () => client.GetLogs(id, 0), () => client.ClearLogs(id), () => client.ReprocessMessage(id, Adt));

            // Other errors reach the caller with their own text: the database's, and Web API's where no route serves a call.
            Assert.Contains("error", (await Assert.ThrowsAsync<HttpRequestException>(() => client.CreateLoggingDatabase("Server=127.0.0.1,1;Database=HostLog;User Id=sa;Password=secret;Connect Timeout=2;Enlist=false"))).Message);
            // The host has no notifications route, so Web API's own not-found message comes back
            // as the exception text.
            Assert.StartsWith("No HTTP resource was found", (await Assert.ThrowsAsync<HttpRequestException>(() => client.GetNotifications())).Message);
        }

        [Fact]
        public async Task C1_TheSearchTextReachesTheHostWhole()
        {
            // A bare HttpListener on a free port stands in for the host, so the test sees the raw
            // query string the client sends.
            var url = "http://localhost:" + TestHost.FreePort() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            try
            {
                // The search text holds &, # and =, which would split or cut the query if they
                // were not encoded. The listener must decode it back whole as searchText. The call
                // is started before the listener accepts the request, and awaited only after the
                // response is closed, because it waits for that response.
                var search = new WorkflowHostClient(url).GetLogs(Guid.NewGuid(), 0, 20, null, null, null, null, null, null, true, 0, "Smith & Co #7 = A");
                var context = await listener.GetContextAsync();
                Assert.Equal("Smith & Co #7 = A", context.Request.QueryString["searchText"]);
                context.Response.Close();
                await search;
            }
            finally
            {
                // Closing the listener in finally frees the port even when the assertion fails.
                listener.Close();
            }
        }

        [Fact]
        public void C2_TheOverrideFileSaysTheHostIsRunningWithNoServiceInstalled()
        {
            // Mono lists no services on this platform; the override is read before they are listed.
            var overrideFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Landario", "SharedSettings", "ForceIsIntegrationHostServiceRunning.txt");
            // The override file sits under the common application data folder, and writing "true"
            // into it must make IsIntegrationHostServiceRunning report the host as running.
            Directory.CreateDirectory(Path.GetDirectoryName(overrideFile));
            File.WriteAllText(overrideFile, "true");
            try
            {
                Assert.True(WorkflowHost.Client.SharedSettings.IsIntegrationHostServiceRunning());
            }
            finally
            {
                // Deleted afterwards, so later tests and runs see the real service state.
                File.Delete(overrideFile);
            }
        }

        [Fact]
        public async Task C2_APingedServerIsRememberedWithTheCertificateThatReachedIt()
        {
            // The server history and the global client certificate are saved here and written back
            // in finally, so the test leaves the client's settings as it found them.
            var history = IntegrationHostClientSettings.ServerHistory;
            var globalCertificate = IntegrationHostClientSettings.ClientCertificate;
            var certificate = AddCertificate(ClientAuthentication, DateTime.Now.AddDays(30), true);
            try
            {
                // Testing the URL with a certificate thumbprint records that thumbprint against
                // the URL, as the next assertion reads back.
                await WorkflowHostClient.TestServerUrl(TestHost.Url, certificate.Thumbprint);
                Assert.Equal(certificate.Thumbprint, IntegrationHostClientSettings.ServerClientCertificateHistoryGet(TestHost.Url));
                // A client for the same URL, upper-cased and without its trailing slash, must
                // still ping. Afterwards the history must hold TestHost.Url exactly once, so no
                // duplicate of it was added.
                await new WorkflowHostClient(TestHost.Url.ToUpperInvariant().TrimEnd('/')).Ping();
                Assert.Single(IntegrationHostClientSettings.ServerHistory, TestHost.Url);

                // A client for the URL takes the remembered certificate, or the global one when none is remembered.
                RemoveCertificate(certificate);
                // The global certificate is set to a thumbprint that matches nothing, so each of
                // the two errors below shows which thumbprint the constructor looked up.
                IntegrationHostClientSettings.ClientCertificate = "00";
                // The URL's thumbprint is still remembered but its certificate is gone, so
                // constructing a client throws and names that thumbprint. Once the entry is
                // removed, the constructor falls back to the global "00".
                Assert.Contains("'" + certificate.Thumbprint + "' was not found", Assert.Throws<Exception>(() => new WorkflowHostClient(TestHost.Url)).Message);
                IntegrationHostClientSettings.ServerClientCertificateHistoryRemove(TestHost.Url);
                Assert.Contains("'00' was not found", Assert.Throws<Exception>(() => new WorkflowHostClient(TestHost.Url)).Message);
            }
            finally
            {
                IntegrationHostClientSettings.ClientCertificate = globalCertificate ?? "";
                IntegrationHostClientSettings.ServerClientCertificateHistoryRemove(TestHost.Url);
                IntegrationHostClientSettings.ServerHistory = history;
                // The certificate was already removed above; removing it again here covers a
                // failure before that point.
                RemoveCertificate(certificate);
            }
        }

        [Fact]
        public void C2_CertificatesForClientAuthenticationAreListed()
        {
            // Five certificates, each differing from the first in one way: no purpose, another
            // purpose, expired a day ago, and no private key.
            var certificates = new[]
            {
                AddCertificate(ClientAuthentication, DateTime.Now.AddDays(30), true),
                AddCertificate(null, DateTime.Now.AddDays(30), true),
                AddCertificate("1.3.6.1.5.5.7.3.1", DateTime.Now.AddDays(30), true),
                AddCertificate(ClientAuthentication, DateTime.Now.AddDays(-1), true),
                AddCertificate(ClientAuthentication, DateTime.Now.AddDays(30), false),
            };
            try
            {
                var listed = WorkflowHostClient.ListClientAuthenticationCertificates(StoreLocation.CurrentUser).Select(c => c.Thumbprint).ToList();
                // Listed must be the client-authentication certificate and the one with no
                // purpose. Left out must be the one with another purpose, the expired one and the
                // one without a private key.
                Assert.Equal(new[] { true, true, false, false, false }, certificates.Select(c => listed.Contains(c.Thumbprint)));
            }
            finally
            {
                foreach (var certificate in certificates)
                {
                    RemoveCertificate(certificate);
                }
            }
        }

        [Fact]
        public async Task C3_TheMessageLogSourceGetsReprocessesAndClearsThroughTheClient()
        {
            // The message log viewer's source for the host. Its get, reprocess and clear calls
            // must each come back with the host's licence error, which shows they go through the
            // client to the host.
            var source = new WorkflowHostMessageLogSource(TestHost.Url);
            var id = Guid.NewGuid();
            await AssertRefused("Invalid License",
                () => source.GetLogs(id, 0, 20, "Smith", DateTime.Today, DateTime.Now, false, true, true, 2),
                () => source.ReprocessMessage(id, new LogItem { SourceMessage = Adt }),
                () => source.ClearLogs(id));
        }

        [Fact]
        public void C3_TheHostsLogResultsReadIntoTheClientsTypes()
        {
            Assert.NotNull(TestEnvironment.ProgramDataPath);
            var activityId = Guid.NewGuid();
            // A host-side log item with one activity, keyed by its id, holding one variable. The
            // counts 9 and 3 differ, so swapped fields would show.
            var logged = new DravaZo.MessageLog.LogItem { SourceMessage = Adt, ErrorMessage = "Refused", StartDate = DateTime.Now, Instance = 4 };
            logged.Activities[activityId] = new DravaZo.MessageLog.ActivityLogItem { Id = activityId, ResponseMessage = "ACK", Variables = new List<DravaZo.MessageLog.Variable> { new DravaZo.MessageLog.Variable { Name = "Ward", Value = "7" } } };
            var sent = new DravaZo.MessageLog.LogResults { LogItems = new[] { logged }, ServerCount = 9, Counter = 3 };

            // As the host's route answers (Startup's JSON formatter) and the client reads it.
            var content = new ObjectContent<DravaZo.MessageLog.LogResults>(sent, new HttpConfiguration().Formatters.JsonFormatter).ReadAsStringAsync().Result;
            var read = JsonConvert.DeserializeObject<LogResults>(content);

            Assert.Equal(new[] { 9, 3 }, new[] { read.ServerCount, read.Counter });
            var item = Assert.Single(read.LogItems);
            // The start date string must match the host item's own, and Name, never set on the
            // host item, must read as null.
            Assert.Equal(new[] { Adt, "Refused", logged.StartDateString, null }, new[] { item.SourceMessage, item.ErrorMessage, item.StartDateString, item.Name });
            Assert.Equal(4, item.Instance);
            var activity = item.Activities[activityId];
            // The activity's Name must read as the text form of its id, and the variable's name
            // and value must come through unchanged.
            Assert.Equal(new[] { "ACK", activityId.ToString(), "Ward", "7" }, new[] { activity.ResponseMessage, activity.Name, activity.Variables[0].Name, activity.Variables[0].Value });
        }
    }
}
