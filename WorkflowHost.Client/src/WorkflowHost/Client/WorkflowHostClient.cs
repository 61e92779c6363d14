/*
 * Wraps the workflow host's HTTP API in one client object. Each public async method builds a route
 * from baseUrl, sends it through the shared HttpClient, awaits EnsureSuccessStatusCodeAsync, and
 * turns the JSON body into the matching type. CreateHttpClient sets the base URL, the client
 * certificate and the server certificate check, and has to run again whenever the URL changes;
 * ChangeURL does this after disposing the old HttpClient. Ping is the only call that learns
 * whether the server is standalone and records the URL and certificate in
 * IntegrationHostClientSettings history, which later clients read back when choosing a
 * certificate. A static helper lists store certificates usable for client authentication.
 */
using IntegrationHost.Types;
using IntegrationHost.Types.LookupTable;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace WorkflowHost.Client
{
  public class WorkflowHostClient
  {
    /// <summary>
    /// Starts as true and changes only when Ping succeeds, so IsServerRunningOnLocalMachine reports
    /// false until a Ping has shown the server is not standalone.
    /// </summary>
    public bool IsServerStandalone { get; private set; } = true;

    /// <summary>
    /// Thumbprint of the certificate attached to the current HttpClient, or whatever history
    /// returned in ChangeURL; Ping stores it against baseUrl only when it is non-empty.
    /// </summary>
    private string currentClientCertificate;
    /// <summary>
    /// Both constructors run CreateHttpClient, which overwrites this default, so the value never
    /// survives construction.
    /// </summary>
    string baseUrl = "http://localhost:25000/";
    /// <summary>
    /// Shared by all instances and read inside the validation callback at handshake time rather
    /// than copied at construction, so setting or clearing it also affects clients that already
    /// exist.
    /// </summary>
    public static Func<HttpRequestMessage, X509Certificate2, X509Chain, System.Net.Security.SslPolicyErrors, bool> CertificatePinningHandler;
    /// <summary>
    /// ChangeURL replaces this object instead of reconfiguring it, and every request method reads
    /// the field at call time.
    /// </summary>
    HttpClient Client;

    public WorkflowHostClient(string url) : this(url, null)
    {
    }

    /// <summary>
    /// A null or empty thumbprint lets CreateHttpClient fall back to the history for url and then
    /// to the global setting; a thumbprint that is not in the store makes construction throw.
    /// </summary>
    public WorkflowHostClient(string url, string clientCertificate)
    {
      CreateHttpClient(url, clientCertificate);
    }

    /// <summary>
    /// Builds a fresh handler and HttpClient for url. The certificate is chosen in this order: the
    /// argument, then the thumbprint last used with this URL, then
    /// IntegrationHostClientSettings.ClientCertificate; if all three are empty, no client
    /// certificate is sent. For example, with no argument and a remembered thumbprint for this URL,
    /// that thumbprint is loaded even when a global certificate is also configured.
    /// </summary>
    void CreateHttpClient(string url, string clientCertificate)
    {
      // Normalising before storing keeps concatenations such as baseUrl + "Workflow" correct, and
      // history lookups use the same form of the URL that Ping later writes.
      url = AddClosingSlashToUrl(url);

      baseUrl = url;

      var clientHandler = new HttpClientHandler();

      if (string.IsNullOrEmpty(clientCertificate))
      {
        //no cert provided so find one to use. Or try to find one based on the last cert used for the URL
        clientCertificate = IntegrationHostClientSettings.ServerClientCertificateHistoryGet(baseUrl);

        // With no certificate remembered for this URL, the global client certificate is used when
        // one is configured.
        if (string.IsNullOrEmpty(clientCertificate) && !string.IsNullOrEmpty(IntegrationHostClientSettings.ClientCertificate))
        {
          clientCertificate = IntegrationHostClientSettings.ClientCertificate;
        }
      }

      if (!string.IsNullOrEmpty(clientCertificate))
      {
        // Recorded only when a certificate is actually in use, so Ping can remember it for this
        // URL.
        currentClientCertificate = clientCertificate;

        // The store location comes from settings by name; Enum.Parse throws if that text is not a
        // StoreLocation member name, before any store is opened.
        var certLocation = (StoreLocation)Enum.Parse(typeof(StoreLocation), IntegrationHostClientSettings.ClientCertificateStoreLocation);

        var store = new X509Store(StoreName.My, certLocation);
        store.Open(OpenFlags.ReadOnly);

        // validOnly is false, so expired or untrusted certificates still match the thumbprint.
        var certCollection = store.Certificates.Find(X509FindType.FindByThumbprint, clientCertificate, false);

        // An empty result stops construction with an exception whose text names the store that was
        // searched, CurrentUser or LocalMachine.
        if (certCollection.Count == 0)
        {
          if (certLocation == StoreLocation.CurrentUser)
          {
            throw new Exception("The client certificate with thumbprint '" + clientCertificate + "' was not found.  Certificate must be installed in the User Certificate Store under Current User -> Personal");
          }
          else
          {
            throw new Exception("The client certificate with thumbprint '" + clientCertificate + "' was not found.  Certificate must be installed in the Computers Certificate Store under Local Machine -> Personal");
          }
        }

        // With more than one match, the first one is used.
        var foundCert = certCollection[0];

        clientHandler.ClientCertificates.Clear();
        clientHandler.ClientCertificates.Add(foundCert);
        // Manual means the handler sends only the certificate placed in ClientCertificates instead
        // of picking one itself.
        clientHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
      }

      // Whether Windows credentials are sent comes from the global setting and does not depend on
      // the certificate.
      clientHandler.UseDefaultCredentials = IntegrationHostClientSettings.UseDefaultCredentials;

      // Runs on each TLS handshake. With no pinning handler, a server certificate is accepted only
      // when there are no SSL policy errors; otherwise the handler's answer alone decides, even
      // when errors are present.
      clientHandler.ServerCertificateCustomValidationCallback = (request, certificate, chain, sslPolicyErrors) =>
      {
        return (CertificatePinningHandler == null ? sslPolicyErrors == System.Net.Security.SslPolicyErrors.None : CertificatePinningHandler(request, certificate, chain, sslPolicyErrors));
      };

      Client = new HttpClient(clientHandler);
      // A request that takes longer than 16 seconds is cancelled by HttpClient, which reaches the
      // awaiting method as a TaskCanceledException.
      Client.Timeout = new TimeSpan(0, 0, 16);
    }

    /// <summary>
    /// Builds a throwaway client and pings it. A certificate lookup, TLS, timeout or status failure
    /// reaches the caller as an exception, and a successful ping also stores the URL in server
    /// history.
    /// </summary>
    public static async Task TestServerUrl(string serverURL)
    {
      var client = new WorkflowHostClient(serverURL);

      await client.Ping();
    }

    /// <summary>
    /// As above but with an explicit thumbprint, which on success is remembered for this URL.
    /// </summary>
    public static async Task TestServerUrl(string serverURL, string clientCertificate)
    {
      var client = new WorkflowHostClient(serverURL, clientCertificate);

      await client.Ping();
    }

    /// <summary>
    /// Switches to another server by normalising the URL, taking the thumbprint last remembered for
    /// it and rebuilding the HttpClient. The old client is disposed before the new one exists, so
    /// no request should be in flight during the switch.
    /// </summary>
    public void ChangeURL(string newURL)
    {
      if (newURL != null)
      {
        newURL = AddClosingSlashToUrl(newURL);
      }

      this.baseUrl = newURL;

      // Overwrites the previous thumbprint even when history has none for newURL, so
      // CreateHttpClient falls back to the global certificate instead of carrying the old server's
      // certificate over.
      currentClientCertificate = IntegrationHostClientSettings.ServerClientCertificateHistoryGet(newURL);

      this.Client.Dispose();

      this.CreateHttpClient(this.baseUrl, this.currentClientCertificate);
    }

    public string URL { get { return this.baseUrl; } }

    public bool IsServerRunningOnLocalMachine
    {
      get
      {
        return this.IsServerStandalone == false && (this.URL.Contains("127.0.0.1") || this.URL.IndexOf("localhost", StringComparison.InvariantCultureIgnoreCase) > -1);
      }
    }

    #region Workflows

    static private string AddClosingSlashToUrl(string url)
    {
      if (url.EndsWith("/", StringComparison.Ordinal) == false)
      {
        url += "/";
      }

      return url;
    }

    /// <summary>
    /// The read methods follow the same steps: GET the route, await EnsureSuccessStatusCodeAsync
    /// before touching the body, read the body as a string, then deserialize on a thread-pool
    /// thread through Task.Run so the calling context is not held during JSON parsing. A body of
    /// "null" yields null.
    /// </summary>
    public async Task<Workflow> GetWorkflow(Guid workflowId)
    {
      var response = await Client.GetAsync(baseUrl + "Workflow/" + workflowId.ToString());

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      return await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<Workflow>(content);
      });

    }

    /// <summary>
    /// Same steps as GetWorkflow, on the route without an id, parsed as a list.
    /// </summary>
    public async Task<List<Workflow>> GetWorkflows()
    {
      var response = await Client.GetAsync(baseUrl + "Workflow");

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      return await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<List<Workflow>>(content);
      });
    }

    /// <summary>
    /// Fetches the workflow list and server notifications in a single request, parsed into one
    /// combined object.
    /// </summary>
    public async Task<WorkflowsListWithServerNotifications> GetWorkflowsWithServerNotifications()
    {
      var response = await Client.GetAsync(baseUrl + "WorkflowListWithServerNotifications");

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      return await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<WorkflowsListWithServerNotifications>(content);
      });
    }

    /// <summary>
    /// Sends the stream as the raw POST body, read from its current position through a 1024-byte
    /// buffer, and returns the Workflow the server answers with. The stream must stay open and
    /// readable until the await completes.
    /// </summary>
    public async Task<Workflow> AddWorkflow(Stream stream)
    {
      var streamContent = new StreamContent(stream, 1024);

      var response = await Client.PostAsync(baseUrl + "Workflow/", streamContent);

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      return await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<Workflow>(content);
      });
    }

    /// <summary>
    /// Hands back the response body as a stream without parsing it; the caller reads it and
    /// disposes it.
    /// </summary>
    public async Task<Stream> GetWorkflowPattern(Guid workflowId)
    {
      var response = await Client.GetAsync(baseUrl + "Workflow/" + workflowId.ToString() + "/GetWorkflowPattern");

      await response.EnsureSuccessStatusCodeAsync();

      return await response.Content.ReadAsStreamAsync();
    }

    /// <summary>
    /// Deletion gives nothing back; the response body is not read.
    /// </summary>
    public async Task RemoveWorkflow(Guid workflowId)
    {
      var response = await Client.DeleteAsync(baseUrl + "Workflow/" + workflowId.ToString());

      await response.EnsureSuccessStatusCodeAsync();
    }
    #endregion

    #region WorkflowArchive

    /// <summary>
    /// Lists the archived versions under one workflow's route; the overload below uses the route
    /// with no id.
    /// </summary>
    public async Task<List<WorkflowArchive>> GetWorkflowArchive(Guid workflowId)
    {
      var response = await Client.GetAsync(baseUrl + "WorkflowArchive/" + workflowId.ToString());

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      return await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<List<WorkflowArchive>>(content);
      });

    }

    public async Task<List<WorkflowArchive>> GetWorkflowArchive()
    {
      var response = await Client.GetAsync(baseUrl + "WorkflowArchive");

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      return await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<List<WorkflowArchive>>(content);
      });
    }

    /// <summary>
    /// Restore uses a GET with the workflow id, the version id and the comment as path segments.
    /// Slashes and backslashes are removed from the comment so it stays one segment, then
    /// characters that a URI cannot hold are escaped: "fixed a/b issue" becomes "fixed ab issue"
    /// and is sent as "fixed%20ab%20issue".
    /// </summary>
    public async Task<Workflow> WorkflowArchiveRestore(string workflowId, string versionId, string comment)
    {
      var response = await Client.GetAsync(baseUrl + "WorkflowArchive/" + workflowId.ToString() + "/" + versionId.ToString() + "/Restore/" + Uri.EscapeUriString(comment.Replace("/", "").Replace("\\", "")));

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      return await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<Workflow>(content);
      });
    }

    /// <summary>
    /// Cleans the comment the same way as restore; the PUT has no body, so everything travels in
    /// the path.
    /// </summary>
    public async Task WorkflowArchiveUpdateComment(string workflowId, string versionId, string comment)
    {
      var response = await Client.PutAsync(baseUrl + "WorkflowArchive/" + workflowId + "/" + versionId + "/" + Uri.EscapeUriString(comment.Replace("/", "").Replace("\\", "")), null);

      await response.EnsureSuccessStatusCodeAsync();
    }

    /// <summary>
    /// Deletes one version by addressing both ids in the path.
    /// </summary>
    public async Task WorkflowArchiveDelete(string workflowId, string versionId)
    {
      var response = await Client.DeleteAsync(baseUrl + "WorkflowArchive/" + workflowId + "/" + versionId);

      await response.EnsureSuccessStatusCodeAsync();
    }

    /// <summary>
    /// Uses the route with only the workflow id and no version segment.
    /// </summary>
    public async Task WorkflowArchiveDelete(string workflowId)
    {
      var response = await Client.DeleteAsync(baseUrl + "WorkflowArchive/" + workflowId);

      await response.EnsureSuccessStatusCodeAsync();
    }
    #endregion

    #region WorkflowHost

    /// <summary>
    /// The only call that updates IsServerStandalone and the client history. The steps run in
    /// order: status check, parse, then recording. A failure at any earlier step leaves history
    /// untouched, so only URLs that answered get remembered.
    /// </summary>
    public async Task<PingResult> Ping()
    {
      var response = await Client.GetAsync(baseUrl + "WorkflowHost/Ping");

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      var result = await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<PingResult>(content);
      });

      IsServerStandalone = result.IsStandAlone;

      IntegrationHostClientSettings.ServerHistoryAdd(baseUrl);

      // The certificate is remembered per URL only when one was in use, so a later client for the
      // same URL picks it up in CreateHttpClient.
      if (!string.IsNullOrEmpty(currentClientCertificate))
      {
        IntegrationHostClientSettings.ServerClientCertificateHistoryAdd(baseUrl, currentClientCertificate);
      }

      return result;
    }

    /// <summary>
    /// The instance name loses slashes and backslashes, like archive comments, before escaping; the
    /// returned value is the server's JSON string.
    /// </summary>
    public async Task<string> SetInstanceName(string instanceName)
    {
      var response = await Client.PutAsync(baseUrl + "WorkflowHost/InstanceName/" + Uri.EscapeUriString(instanceName.Replace("/", "").Replace("\\", "")), null);

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      return await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<string>(content);
      });
    }

    /// <summary>
    /// A Guid in its default hyphenated form is a single plain path segment, so it is not escaped;
    /// the server's JSON boolean is returned.
    /// </summary>
    public async Task<bool> SetLicenseNumber(Guid licenseNumber)
    {
      var response = await Client.PostAsync(baseUrl + "WorkflowHost/LicenseNumber/" + licenseNumber.ToString(), null);

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      return await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<bool>(content);
      });
    }

    /// <summary>
    /// Connection strings keep their slashes as placeholder tokens instead of losing them: "Data
    /// Source=.\SQLEXPRESS" becomes "Data Source=.[BACKSLASH]SQLEXPRESS" before escaping. The
    /// MessageLog database calls and SetAzureVaultUrl use the same encoding.
    /// </summary>
    public async Task<string> TestConnectionString(string connectionString)
    {
      var response = await Client.PutAsync(baseUrl + "WorkflowHost/TestConnectionString/" + Uri.EscapeUriString(connectionString.Replace("/", "[FORWARDSLASH]").Replace("\\", "[BACKSLASH]")), null);

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      return await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<string>(content);
      });
    }

    #endregion

    #region MessageLog

    /// <summary>
    /// Sends the encoded connection string in the path with no body; the response body is not read.
    /// </summary>
    public async Task CreateLoggingDatabase(string connectionString)
    {
      var response = await Client.PutAsync(baseUrl + "MessageLog/CreateDatabase/" + Uri.EscapeUriString(connectionString.Replace("/", "[FORWARDSLASH]").Replace("\\", "[BACKSLASH]")), null);

      await response.EnsureSuccessStatusCodeAsync();
    }

    /// <summary>
    /// Tests the database named by the given connection string, encoded as in TestConnectionString,
    /// and returns the server's status text.
    /// </summary>
    public async Task<string> TestLoggingDatabaseState(string connectionString)
    {
      var response = await Client.PutAsync(baseUrl + "MessageLog/TestLogDatabaseState/" + Uri.EscapeUriString(connectionString.Replace("/", "[FORWARDSLASH]").Replace("\\", "[BACKSLASH]")), null);

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      return await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<string>(content);
      });
    }

    /// <summary>
    /// Without an argument, the route checks the current log database instead.
    /// </summary>
    public async Task<string> TestLoggingDatabaseState()
    {
      var response = await Client.GetAsync(baseUrl + "MessageLog/TestCurrentLogDatabaseState");

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      return await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<string>(content);
      });
    }

    /// <summary>
    /// Starting and stopping are plain GETs that return the workflow as the server reports it
    /// afterwards.
    /// </summary>
    public async Task<Workflow> StartWorkflow(Guid workflowId)
    {
      var response = await Client.GetAsync(baseUrl + "Workflow/" + workflowId.ToString() + "/Start");

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      return await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<Workflow>(content);
      });
    }

    public async Task<Workflow> StopWorkflow(Guid workflowId)
    {
      var response = await Client.GetAsync(baseUrl + "Workflow/" + workflowId.ToString() + "/Stop");

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      return await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<Workflow>(content);
      });
    }

    /// <summary>
    /// Builds an optional query string: each parameter adds a pair only when it is set, the first
    /// pair gets "?" and later ones "&amp;", always in this fixed order. For example skip 10, take
    /// null, descending true, counter -1 and searchText "a b" give
    /// "MessageLog/{id}?skip=10&amp;descending=True&amp;searchText=a%20b". Booleans use .NET's
    /// "True"/"False" text.
    /// </summary>
    public async Task<LogResults> GetLogs(Guid workflowId, int? skip, int? take, DateTime? startDate, DateTime? endDate, bool? searchActivities, bool? searchResponse, bool? errorsOnly, bool? nonErrorsOnly, bool? descending, int counter, string searchText)
    {
      var separator = "?";
      var skipValue = "";
      if (skip != null)
      {
        skipValue = separator + "skip=" + skip.ToString();
        separator = "&";
      }

      var takeValue = "";
      if (take != null)
      {
        takeValue = separator + "take=" + take.ToString();
        separator = "&";
      }

      var startDateValue = "";
      if (startDate != null)
      {
        // Dates are sent as "yyyy-MM-dd HH:mm:ss", so fractional seconds and DateTimeKind are
        // dropped.
        startDateValue = separator + "startDate=" + startDate.Value.ToString("yyyy-MM-dd HH:mm:ss");
        separator = "&";
      }

      var endDateValue = "";
      if (endDate != null)
      {
        endDateValue = separator + "endDate=" + endDate.Value.ToString("yyyy-MM-dd HH:mm:ss");
        separator = "&";
      }

      var searchActivitiesValue = "";
      if (searchActivities != null)
      {
        searchActivitiesValue = separator + "searchActivities=" + searchActivities.ToString();
        separator = "&";
      }

      var searchResponseValue = "";
      if (searchResponse != null)
      {
        searchResponseValue = separator + "searchResponse=" + searchResponse.ToString();
        separator = "&";
      }

      var errorsOnlyValue = "";
      if (errorsOnly != null)
      {
        errorsOnlyValue = separator + "errorsOnly=" + errorsOnly.ToString();
        separator = "&";
      }

      var nonErrorsOnlyValue = "";
      if (nonErrorsOnly != null)
      {
        nonErrorsOnlyValue = separator + "nonErrorsOnly=" + nonErrorsOnly.ToString();
        separator = "&";
      }

      var descendingValue = "";
      if (descending != null)
      {
        descendingValue = separator + "descending=" + descending.ToString();
        separator = "&";
      }

      var counterValue = "";
      // counter is not nullable, so a negative value means omit it; 0 and above are sent.
      if (counter > -1)
      {
        counterValue = separator + "counter=" + counter.ToString();
        separator = "&";
      }

      var searchTextValue = "";
      // Null leaves searchText out, but an empty string still sends "searchText=" with no value,
      // and the overloads below do exactly that.
      if (searchText != null)
      {
        // EscapeDataString also escapes reserved characters, for example "&" becomes "%26", so
        // search text cannot split into extra query pairs.
        searchTextValue = separator + "searchText=" + Uri.EscapeDataString(searchText);
        separator = "&";
      }

      var response = await Client.GetAsync(baseUrl + "MessageLog/" + workflowId.ToString() + skipValue + takeValue + startDateValue + endDateValue + searchActivitiesValue + searchResponseValue + errorsOnlyValue + nonErrorsOnlyValue + descendingValue + counterValue + searchTextValue);

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      return await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<LogResults>(content);
      });
    }

    /// <summary>
    /// The overloads fill the filters they lack with null, always ask for descending order and pass
    /// "" as search text.
    /// </summary>
    public async Task<LogResults> GetLogs(Guid workflowId, int? skip, int? take, DateTime? startDate, DateTime? endDate, bool? errorsOnly, bool? nonErrorsOnly, int counter)
    {
      return await GetLogs(workflowId, skip, take, startDate, endDate, null, null, errorsOnly, nonErrorsOnly, true, counter, "");
    }

    public async Task<LogResults> GetLogs(Guid workflowId, int? skip, int? take, DateTime? startDate, DateTime? endDate, int counter)
    {
      return await GetLogs(workflowId, skip, take, startDate, endDate, null, null, null, null, true, counter, "");
    }

    public async Task<LogResults> GetLogs(Guid workflowId, int? skip, int? take, int counter)
    {
      return await GetLogs(workflowId, skip, take, null, null, null, null, null, null, true, counter, "");
    }

    public async Task<LogResults> GetLogs(Guid workflowId, int? skip, int? take, bool? errorsOnly, bool? nonErrorsOnly, int counter)
    {
      return await GetLogs(workflowId, skip, take, null, null, null, null, errorsOnly, nonErrorsOnly, true, counter, "");
    }

    /// <summary>
    /// Uses a GET on the workflow's route; the response body is not read.
    /// </summary>
    public async Task ClearReceivedCount(Guid workflowId)
    {
      var response = await Client.GetAsync(baseUrl + "Workflow/" + workflowId.ToString() + "/ClearReceivedCount");

      await response.EnsureSuccessStatusCodeAsync();
    }

    public async Task<LogResults> GetLogs(Guid workflowId, int? skip, int? take, bool? searchActivities, bool? searchResponse, bool? errorsOnly, bool? nonErrorsOnly, int counter, string searchText)
    {
      return await GetLogs(workflowId, skip, take, null, null, searchActivities, searchResponse, errorsOnly, nonErrorsOnly, true, counter, searchText);
    }

    /// <summary>
    /// Same shape as ClearReceivedCount, on the failed-count route.
    /// </summary>
    public async Task ClearFailedCount(Guid workflowId)
    {
      var response = await Client.GetAsync(baseUrl + "Workflow/" + workflowId.ToString() + "/ClearFailedCount");

      await response.EnsureSuccessStatusCodeAsync();
    }

    public async Task<LogResults> GetLogs(Guid workflowId, int? skip, int? take, bool? searchActivities, bool? searchResponse, int counter, string searchText)
    {
      return await GetLogs(workflowId, skip, take, null, null, searchActivities, searchResponse, null, null, true, counter, searchText);
    }

    public async Task<LogResults> GetLogs(Guid workflowId, int? skip, int? take, bool? searchActivities, int counter, string searchText)
    {
      return await GetLogs(workflowId, skip, take, null, null, searchActivities, null, null, null, true, counter, searchText);
    }

    public async Task<LogResults> GetLogs(Guid workflowId, int? skip, int? take, int counter, string searchText)
    {
      return await GetLogs(workflowId, skip, take, null, null, null, null, null, null, true, counter, searchText);
    }

    /// <summary>
    /// In the simplest form only counter can add to the query, besides descending=True and the
    /// empty searchText.
    /// </summary>
    public async Task<LogResults> GetLogs(Guid workflowId, int counter)
    {
      return await GetLogs(workflowId, null, null, null, null, null, null, null, null, true, counter, "");
    }

    /// <summary>
    /// DELETE on the workflow's log route; nothing is returned.
    /// </summary>
    public async Task ClearLogs(Guid workflowId)
    {
      var response = await Client.DeleteAsync(baseUrl + "MessageLog/" + workflowId.ToString());

      await response.EnsureSuccessStatusCodeAsync();
    }

    /// <summary>
    /// The message text is the raw PUT body; StringContent sends it as UTF-8 text/plain, not as
    /// JSON.
    /// </summary>
    public async Task ReprocessMessage(Guid workflowId, string sourceMessage)
    {
      var response = await Client.PutAsync(baseUrl + "MessageLog/" + workflowId.ToString(), new StringContent(sourceMessage));

      await response.EnsureSuccessStatusCodeAsync();
    }

    #endregion

    #region Alert

    /// <summary>
    /// Same read steps as the other list calls, parsed as a list of alerts.
    /// </summary>
    public async Task<List<Alert>> GetAlerts()
    {
      var response = await Client.GetAsync(baseUrl + "Alert");

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      return await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<List<Alert>>(content);
      });
    }

    public async Task<Alert> GetAlert(Guid alertId)
    {
      var response = await Client.GetAsync(baseUrl + "Alert/" + alertId.ToString());

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      return await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<Alert>(content);
      });
    }

    /// <summary>
    /// Serialises the alert to JSON on a thread-pool thread and PUTs it to Alert/{alertId} as
    /// StringContent, whose default type is text/plain. The id in the route and any id inside the
    /// object are sent independently, and nothing here checks that they match.
    /// </summary>
    public async Task AddAlert(Guid alertId, Alert alert)
    {
      string content = await System.Threading.Tasks.Task.Run(() =>
      {
        return JsonConvert.SerializeObject(alert);
      });

      var response = await Client.PutAsync(baseUrl + "Alert/" + alertId.ToString(), new StringContent(content));

      await response.EnsureSuccessStatusCodeAsync();
    }

    /// <summary>
    /// DELETE on the alert's route; nothing is returned.
    /// </summary>
    public async Task RemoveAlert(Guid alertId)
    {
      var response = await Client.DeleteAsync(baseUrl + "Alert/" + alertId.ToString());

      await response.EnsureSuccessStatusCodeAsync();
    }

    #endregion

    #region LogSetting

    /// <summary>
    /// Lists every log setting through the route without an id.
    /// </summary>
    public async Task<List<LogSetting>> GetLogSetting()
    {
      var response = await Client.GetAsync(baseUrl + "LogSetting");

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      return await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<List<LogSetting>>(content);
      });
    }

    public async Task<LogSetting> GetLogSetting(Guid workflowId)
    {
      var response = await Client.GetAsync(baseUrl + "LogSetting/" + workflowId.ToString());

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      return await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<LogSetting>(content);
      });
    }

    /// <summary>
    /// Same serialise-then-PUT steps as AddAlert, keyed by workflow id.
    /// </summary>
    public async Task AddLogSetting(Guid workflowId, LogSetting logSetting)
    {
      string content = await System.Threading.Tasks.Task.Run(() =>
      {
        return JsonConvert.SerializeObject(logSetting);
      });

      var response = await Client.PutAsync(baseUrl + "LogSetting/" + workflowId.ToString(), new StringContent(content));

      await response.EnsureSuccessStatusCodeAsync();
    }

    public async Task RemoveLogSetting(Guid workflowId)
    {
      var response = await Client.DeleteAsync(baseUrl + "LogSetting/" + workflowId.ToString());

      await response.EnsureSuccessStatusCodeAsync();
    }

    #endregion

    #region GlobalVariableSetting

    /// <summary>
    /// The vault URL comes back as a JSON string and is parsed like the other string results.
    /// </summary>
    public async Task<string> GetAzureVaultUrl()
    {
      var response = await Client.GetAsync(baseUrl + "GlobalVariableSetting/AzureVaultUrl");

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      return await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<string>(content);
      });
    }

    public async Task<string> SetAzureVaultUrl(string url)
    {
      var response = await Client.PutAsync(baseUrl + "GlobalVariableSetting/AzureVaultUrl/" + Uri.EscapeUriString(url.Replace("/", "[FORWARDSLASH]").Replace("\\", "[BACKSLASH]")), null);

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      return await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<string>(content);
      });
    }

    public async Task<List<GlobalVariableSetting>> GetGlobalVariableSetting()
    {
      var response = await Client.GetAsync(baseUrl + "GlobalVariableSetting");

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      return await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<List<GlobalVariableSetting>>(content);
      });
    }

    /// <summary>
    /// Names are appended as given, with no stripping or escaping, so a name must already be valid
    /// as one path segment; the add and remove calls here and the lookup-table calls below follow
    /// the same rule.
    /// </summary>
    public async Task<GlobalVariableSetting> GetGlobalVariableSetting(string name)
    {
      var response = await Client.GetAsync(baseUrl + "GlobalVariableSetting/" + name);

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      return await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<GlobalVariableSetting>(content);
      });
    }

    /// <summary>
    /// Same serialise-then-PUT steps as AddAlert, keyed by the setting name.
    /// </summary>
    public async Task AddGlobalVariableSetting(string name, GlobalVariableSetting globalVariableSetting)
    {
      string content = await System.Threading.Tasks.Task.Run(() =>
      {
        return JsonConvert.SerializeObject(globalVariableSetting);
      });

      var response = await Client.PutAsync(baseUrl + "GlobalVariableSetting/" + name, new StringContent(content));

      await response.EnsureSuccessStatusCodeAsync();
    }

    public async Task RemoveGlobalVariableSetting(string name)
    {
      var response = await Client.DeleteAsync(baseUrl + "GlobalVariableSetting/" + name);

      await response.EnsureSuccessStatusCodeAsync();
    }

    #endregion

    #region LookupTableSetting

    /// <summary>
    /// Lists lookup tables through the route without a name.
    /// </summary>
    public async Task<List<LookupTableSetting>> GetLookupTableSetting()
    {
      var response = await Client.GetAsync(baseUrl + "LookupTableSetting");

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      return await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<List<LookupTableSetting>>(content);
      });
    }

    public async Task<LookupTableSetting> GetLookupTableSetting(string name)
    {
      var response = await Client.GetAsync(baseUrl + "LookupTableSetting/" + name);

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      return await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<LookupTableSetting>(content);
      });
    }

    /// <summary>
    /// Same serialise-then-PUT steps, keyed by the table name.
    /// </summary>
    public async Task AddLookupTableSetting(string name, LookupTableSetting lookupTableSetting)
    {
      string content = await System.Threading.Tasks.Task.Run(() =>
      {
        return JsonConvert.SerializeObject(lookupTableSetting);
      });

      var response = await Client.PutAsync(baseUrl + "LookupTableSetting/" + name, new StringContent(content));

      await response.EnsureSuccessStatusCodeAsync();
    }

    public async Task RemoveLookupTableSetting(string name)
    {
      var response = await Client.DeleteAsync(baseUrl + "LookupTableSetting/" + name);

      await response.EnsureSuccessStatusCodeAsync();
    }

    #endregion

    #region Schedule

    /// <summary>
    /// Lists schedules through the route without an id.
    /// </summary>
    public async Task<List<Schedule>> GetSchedules()
    {
      var response = await Client.GetAsync(baseUrl + "Schedule");

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      return await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<List<Schedule>>(content);
      });
    }

    public async Task<Schedule> GetSchedule(Guid workflowId)
    {
      var response = await Client.GetAsync(baseUrl + "Schedule/" + workflowId.ToString());

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      return await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<Schedule>(content);
      });
    }

    /// <summary>
    /// Same serialise-then-PUT steps, keyed by workflow id.
    /// </summary>
    public async Task AddSchedule(Guid workflowId, Schedule schedule)
    {
      string content = await System.Threading.Tasks.Task.Run(() => 
      {
        return JsonConvert.SerializeObject(schedule);
      });

      var response = await Client.PutAsync(baseUrl + "Schedule/" + workflowId.ToString(), new StringContent(content));

      await response.EnsureSuccessStatusCodeAsync();
    }

    public async Task RemoveSchedule(Guid workflowId)
    {
      var response = await Client.DeleteAsync(baseUrl + "Schedule/" + workflowId.ToString());

      await response.EnsureSuccessStatusCodeAsync();
    }
    #endregion

    #region Notification

    /// <summary>
    /// The fully qualified type name picks the Notification type from IntegrationHost.Types.
    /// </summary>
    public async Task<List<IntegrationHost.Types.Notification>> GetNotifications()
    {
      var response = await Client.GetAsync(baseUrl + "Notification");

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      return await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<List<IntegrationHost.Types.Notification>>(content);
      });
    }

    /// <summary>
    /// The argument goes into the Notification/{id} route as given.
    /// </summary>
    public async Task<IntegrationHost.Types.Notification> GetNotification(Guid workflowId)
    {
      var response = await Client.GetAsync(baseUrl + "Notification/" + workflowId.ToString());

      await response.EnsureSuccessStatusCodeAsync();

      var content = await response.Content.ReadAsStringAsync();

      return await Task.Run(() =>
      {
        return JsonConvert.DeserializeObject<IntegrationHost.Types.Notification>(content);
      });
    }

    /// <summary>
    /// Marking as read is a DELETE on the notification's route.
    /// </summary>
    public async Task MarkNotificationAsRead(Guid notificationId)
    {
      var response = await Client.DeleteAsync(baseUrl + "Notification/" + notificationId.ToString());

      await response.EnsureSuccessStatusCodeAsync();
    }
    #endregion

    /// <summary>
    /// Returns certificates from the personal store at the given location that have a private key,
    /// allow client authentication and are not shown as expired. The store is opened read-only and
    /// nothing in it is changed.
    /// </summary>
    public static List<X509Certificate2> ListClientAuthenticationCertificates(StoreLocation location)
    {
      var cers = new List<X509Certificate2>();

      var store = new X509Store(StoreName.My, location);
      store.Open(OpenFlags.ReadOnly);
      foreach (var cer in store.Certificates)
      {
        if (cer.HasPrivateKey)
        {
          string enhancedKeyUsages = "";
          // Every enhanced key usage OID is joined into one comma-separated string, so a
          // certificate with no such extension, or an empty one, ends with "" and passes the next
          // test.
          foreach (var extension in cer.Extensions)
          {
            if (extension is X509EnhancedKeyUsageExtension ext)
            {
              foreach (var usage in ext.EnhancedKeyUsages)
              {
                enhancedKeyUsages += usage.Value + ", ";
              }
            }
          }
          if (string.IsNullOrEmpty(enhancedKeyUsages) || enhancedKeyUsages.Contains("1.3.6.1.5.5.7.3.2")) //client authentication
          {
            var expirationDate = DateTime.Now.AddDays(1);
            // A certificate is left out only when its expiry text parses and lies in the past; if
            // parsing fails, it is kept. GetExpirationDateString gives local-time text, which
            // TryParse reads with the current culture.
            if (!(DateTime.TryParse(cer.GetExpirationDateString(), out expirationDate) && expirationDate < DateTime.Now)) // not expired
            {
              cers.Add(cer);
            }
          }
        }
      }

      return cers;
    }

  }

}
