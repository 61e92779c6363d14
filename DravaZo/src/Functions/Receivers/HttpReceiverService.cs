/*
 * Receives HTTP requests for a workflow and turns each one into a QueueItem, either from its own
 * HttpListener or from requests handed over by the shared ExternalHttpReceiverService registry
 * under a service name. The request thread puts the item on InboundMessageQueue and pulses
 * syncLock, which wakes a reader blocked in WaitForInboundMessage. It then blocks in
 * WaitForOutboundMessage until ReturnResponseMessage queues an item with the same Id, and writes
 * that item's ResponseMessage as the HTTP body. Ids from GetNextQueueId are the only link between
 * a request and its reply. Start must run before any request flows; Cancel and Close stop the
 * flow.
 */
using DravaZo.Functions.Settings.Receivers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace DravaZo.Functions.Receivers;

public class HttpReceiverService
{
    /// <summary>
    /// Number of GetContextAsync calls kept outstanding at once; each listener handler re-arms one
    /// in its finally block, so at most this many listener requests are processed at the same time.
    /// </summary>
    private const int HandlerThreadCount = 2;
    /// <summary>
    /// syncLock is pulsed when an inbound item is queued and syncLockOutbound when a reply is
    /// queued; the two queues themselves are always locked on the queue instance.
    /// </summary>
    private readonly object syncLock = new object();
    private readonly object syncLockOutbound = new object();
    private readonly HttpListener listener;
    /// <summary>
    /// Internal, and nothing in this class dequeues from it; replies come back through
    /// ReturnResponseMessage into OutboundMessageQueue.
    /// </summary>
    internal Queue<QueueItem> InboundMessageQueue = new Queue<QueueItem>();
    internal Queue<QueueItem> OutboundMessageQueue = new Queue<QueueItem>();
    private string idlock = "";
    private IHttpReceiverSetting Setting;
    /// <summary>
    /// Set by Cancel and checked at the top of the listener handler, where it stops the handler
    /// before it can re-arm GetContextAsync.
    /// </summary>
    private bool isCancelling;
    private bool isClosing;
    /// <summary>
    /// Last id handed out by GetNextQueueId; ids start at 1 and are unique only within this
    /// instance.
    /// </summary>
    private int lastQueueId;
    private bool UseExternalListener { get; set; } = true;

    /// <summary>
    /// Uses the shared registry; nothing is received until Start registers a handler under
    /// Setting.ServiceName.
    /// </summary>
    public HttpReceiverService(IHttpReceiverSetting setting)
    {
        UseExternalListener = true;
        Setting = setting;
        Setting.GetURL(true);
        Log.Instance.Info("The Http Reciever '" + Setting.Name + "' will start listening to WorkflowHost on '" + setting.ServiceName + "'.");
    }

    /// <summary>
    /// Gives the listener the prefix from Setting.GetURL(true) and, when Authentication is on,
    /// Basic authentication so the handler can read the credentials. The listener is not started
    /// here.
    /// </summary>
    public HttpReceiverService(HttpListener listener, IHttpReceiverSetting setting)
    {
        UseExternalListener = false;
        Setting = setting;
        this.listener = listener;

        var url = Setting.GetURL(true);

        Log.Instance.Info("The Http Reciever '" + Setting.Name + "' will start listening on '" + url + "'.");

        if (Setting.Authentication)
        {
            listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
        }

        listener.Prefixes.Add(url);
    }

    public void Start()
    {
        // An external service name can be held by only one workflow id at a time; the same id
        // registering again replaces its own handler instead of failing.
        if (UseExternalListener)
        {
            if (ExternalHttpReceiverService.Instance.ContainsAlreadyRunningService(Setting.ServiceName, Setting.Id))
            {
                var errMessage = "Service '" + Setting.ServiceName + "' is already used by another workflow.";
                throw new Exception(errMessage);
            }
            else
            {
                ExternalHttpReceiverService.Instance.AddExternalListener(Setting.ServiceName, new RunningExtenalHttpReciever(Setting.Id, (context, message) => ProcessRequestHandler(context, message)));
            }
        }
        else
        {
            // Calling Start on a listener that is already running does nothing, so no extra accept
            // loops are added.
            if (listener.IsListening)
            {
                return;
            }

            try
            {
                listener.Start();
            }
            catch (HttpListenerException ex)
            {
                // Only the exact "Access is denied" message is rewrapped with instructions; every
                // other listener error is rethrown unchanged.
                if (ex.Message == "Access is denied")
                {
                    throw new Exception("You need to either run as admininstrator or register this address by editing the workflow and clicking 'Register' at address registration?\r\n\r\n" + ex.Message, ex);
                }
                else
                {
                    throw;
                }
            }

            // Each pending GetContextAsync runs ProcessRequestHandler when it completes, and that
            // handler starts the next one, so HandlerThreadCount accepts stay in flight until the
            // listener stops or Cancel is called.
            for (int i = 0; i < HandlerThreadCount; i++)
            {
                listener.GetContextAsync().ContinueWith(ProcessRequestHandler);
            }
        }
    }

    public void Cancel()
    {
        // Cancel does not stop the own listener; pending handlers see the flag, return and do not
        // re-arm, so the accept loop winds down as requests arrive.
        isCancelling = true;

        if (UseExternalListener)
        {
            ExternalHttpReceiverService.Instance.RemoveExternalListener(Setting.ServiceName, Setting.Id);
        }
    }

    public void Close()
    {
        if (UseExternalListener)
        {
            ExternalHttpReceiverService.Instance.RemoveExternalListener(Setting.ServiceName, Setting.Id);
        }
        else
        {
            // Stopping the listener ends the outstanding GetContextAsync tasks; their handlers see
            // IsListening false and return without re-arming.
            if (listener != null)
            {
                if (listener.IsListening)
                {
                    listener.Stop();
                }
                isClosing = true;
            }
        }
    }

    /// <summary>
    /// Handles one request accepted by the own listener: checks Basic credentials and the client
    /// certificate, answers HEAD as a ping, builds a QueueItem from the body, query string and URL
    /// path, then waits up to 120000 ms for the matching reply and writes it as the response body.
    /// </summary>
    private void ProcessRequestHandler(Task<HttpListenerContext> result)
    {
        // This check sits before the try, so returning here skips the finally and ends this accept
        // chain; this is how Cancel and Close stop the loop.
        if ((listener.IsListening == false) || isCancelling)
        {
            return;
        }

        int id = GetNextQueueId();
        var myMessage = new QueueItem(id);

        try
        {
            // Result throws if the accept failed; that failure goes to the catch, and the finally
            // still re-arms.
            var context = result.Result;

            if (Setting.UseSsl || Setting.Authentication)
            {
                // Check credentials
                if (Setting.Authentication)
                {
                    // The cast relies on the constructor having set Basic authentication; name and
                    // password are compared with exact, case-sensitive equality.
                    var identity = (HttpListenerBasicIdentity)context.User.Identity;
                    if (identity.Name != Setting.AuthenticationUserName || identity.Password != Setting.AuthenticationPassword)
                    {
                        context.Response.StatusCode = 401;
                        ReturnEmptyContent(context);
                        Log.Instance.Error("The Http Reciever '" + Setting.Name + "' was called with an Incorrect Username or Password.");
                        // Rejected requests return after the empty response, and the finally still
                        // re-arms the listener.
                        return;
                    }
                }

                if (Setting.UseSsl && Setting.RequireClientCertificate)
                {
                    var cert = context.Request.GetClientCertificate();
                    // The thumbprint check is a case-insensitive substring match: the presented
                    // thumbprint only has to contain the configured value.
                    if ((cert == null) || (cert.Thumbprint.IndexOf(Setting.ClientCertificateThumbPrint, StringComparison.InvariantCultureIgnoreCase) == -1))
                    {
                        context.Response.StatusCode = 403;
                        ReturnEmptyContent(context);
                        Log.Instance.Error("The Http Reciever '" + Setting.Name + "' did not recieve the required client certificate.");
                        return;
                    }
                }
            }

            string text;
            // The body is read before the HEAD check, so every request body is drained, using
            // StreamReader's default UTF-8 unless a byte order mark says otherwise.
            using (var sr = new StreamReader(context.Request.InputStream)) {
                text = sr.ReadToEnd();
            }

            myMessage.HttpMethod = context.Request.HttpMethod;
            myMessage.ClientIP = context.Request.RemoteEndPoint?.ToString();

            // HEAD requests are answered with 200 and no body, and never reach the queue.
            if (myMessage.HttpMethod == "HEAD")
            {
                Log.Instance.Debug("Received a ping.");
                context.Response.StatusCode = 200;
                ReturnEmptyContent(context);
                return;
            }

            myMessage.InboundParameters = new Dictionary<string, string>();

            if (Setting.ExtractParameters)
            {
                // Query entries without a name have a null key and are skipped.
                foreach (string parameterName in context.Request.QueryString)
                {
                    if (parameterName is not null)
                    {
                        myMessage.InboundParameters.Add(parameterName, context.Request.QueryString[parameterName]);
                    }
                }
            }

            if (Setting.ExtractUrlSections)
            {
                // Example with ServiceName "orders": "/Orders/42/items?x=1" matches the prefix
                // case-insensitively, drops 8 characters to give "42/items?x=1", is cut at '?' to
                // "42/items" and splits into ["42","items"]. Math.Min keeps Substring in range
                // when the URL is exactly "/orders".
                var url = context.Request.RawUrl;
                var prefix = "/" + Setting.ServiceName;

                if (url.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))
                {
                    url = url.Substring(Math.Min(prefix.Length + 1, url.Length));
                }
                else if (url.StartsWith("/", StringComparison.Ordinal))
                {
                    url = url.Substring(1);
                }

                var queryStart = url.IndexOf("?", StringComparison.Ordinal);
                if (queryStart > 0)
                {
                    url = url.Substring(0, queryStart);
                }

                myMessage.UrlSections = url.Split('/');
            }

            myMessage.Message = text;

            // Queueing happens after the id is assigned, so the reply that comes back with this id
            // can be matched to the request.
            ProcessInboundMessageWithSendReceiveManager(myMessage);

            // When no reply arrives within 120000 ms, the wait throws TimeoutException, which the
            // catch below handles like any other failure.
            myMessage = WaitForOutboundMessage(id, 120000);

            byte[] responseContentBuffer = null;

            if (Setting.MessageType == MessageTypes.Binary)
            {
                // For binary messages the reply text is Base64 and is decoded to raw bytes;
                // invalid Base64 throws FormatException into the catch. A null reply gives an
                // empty body.
                responseContentBuffer = Convert.FromBase64String(myMessage.ResponseMessage ?? "");
            }
            else
            {
                responseContentBuffer = Encoding.UTF8.GetBytes(myMessage.ResponseMessage ?? "");
            }

            // Get a response stream and write the response to it.
            context.Response.ContentLength64 = responseContentBuffer.Length;
            var output = context.Response.OutputStream;
            output.Write(responseContentBuffer, 0, responseContentBuffer.Length);

            // You must close the output stream.
            output.Close();
        }
        catch (Exception ex)
        {
            Log.Instance.Error(ex, "HTTP Receiver service error");
            // The failing item is queued to InboundMessageQueue with ErrorMessage set, so the
            // consumer can see the failure; it may already have been queued once before the
            // failure.
            myMessage.ErrorMessage = ex.Message;

            lock (InboundMessageQueue)
            {
                InboundMessageQueue.Enqueue(myMessage);
            }

            // result.Result throws again when the accept itself failed, and writing fails if the
            // response is already closed, so this attempt is wrapped and any failure is ignored.
            try
            {
                ReturnEmptyContent(result.Result, ex.Message);
            }
            catch (Exception) { }
        }
        finally
        {
            // Every accepted request re-arms exactly one accept, which keeps the number of pending
            // accepts constant.
            listener.GetContextAsync().ContinueWith(ProcessRequestHandler);
        }
    }

    /// <summary>
    /// Same flow for requests handed over through
    /// ExternalHttpReceiverService.ProvideDataExternally: the body arrives as the message argument,
    /// no Basic authentication is checked, and nothing is re-armed because the host drives the
    /// calls.
    /// </summary>
    private void ProcessRequestHandler(HttpContext context, string message)
    {
        int id = GetNextQueueId();
        var myMessage = new QueueItem(id, message);

        try
        {
            // Check credentials
            if (Setting.RequireClientCertificate)
            {
                var cert = context.Connection.ClientCertificate;
                // Rejects when no certificate is presented, or when its thumbprint contains
                // neither the workflow's value nor a non-empty AdminClientCertificate value; both
                // checks are case-insensitive substring matches.
                if ((cert == null) || (cert.Thumbprint.IndexOf(Setting.ClientCertificateThumbPrint, StringComparison.InvariantCultureIgnoreCase) == -1) && 
                    (string.IsNullOrEmpty(ExternalHttpReceiverService.Instance.AdminClientCertificate) || cert.Thumbprint.IndexOf(ExternalHttpReceiverService.Instance.AdminClientCertificate, StringComparison.InvariantCultureIgnoreCase) == -1))
                {
                    context.Response.StatusCode = 403;
                    ReturnEmptyContent(context, "HTTP ERROR 403.7. Failed client certificate authentication with Integration Host");
                    Log.Instance.Error("The Http Reciever '" + Setting?.Name + "' did not recieve the required client certificate. The recieved certificate was " + cert?.Thumbprint + ".");
                    return;
                }
            }

            myMessage.HttpMethod = context.Request.Method;
            myMessage.ClientIP = context.Request.HttpContext.Connection?.RemoteIpAddress?.ToString();

            if (myMessage.HttpMethod == "HEAD")
            {
                Log.Instance.Debug("Received a ping.");
                context.Response.StatusCode = 200;
                ReturnEmptyContent(context);
                return;
            }

            myMessage.InboundParameters = new Dictionary<string, string>();

            if (Setting.ExtractParameters)
            {
                // Each StringValues is turned into one string, so several values for one name
                // arrive joined with commas.
                foreach (var parameter in context.Request.Query.ToList())
                {
                    if (parameter.Key is not null)
                    {
                        myMessage.InboundParameters.Add(parameter.Key, parameter.Value);
                    }
                }
            }

            if (Setting.ExtractUrlSections)
            {
                // Request.Path holds no query string, so the '?' cut below normally finds nothing;
                // the prefix stripping follows the same example as the listener handler.
                var url = (string)context.Request.Path;
                var prefix = "/" + Setting.ServiceName;

                if (url.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))
                {
                    url = url.Substring(Math.Min(prefix.Length + 1, url.Length));
                }
                else if (url.StartsWith("/", StringComparison.Ordinal))
                {
                    url = url.Substring(1);
                }

                var queryStart = url.IndexOf("?", StringComparison.Ordinal);
                if (queryStart > 0)
                {
                    url = url.Substring(0, queryStart);
                }

                myMessage.UrlSections = url.Split('/');
            }

            ProcessInboundMessageWithSendReceiveManager(myMessage);

            myMessage = WaitForOutboundMessage(id, 120000);

            byte[] responseContentBuffer = null;

            if (Setting.MessageType == MessageTypes.Binary)
            {
                responseContentBuffer = Convert.FromBase64String(myMessage.ResponseMessage ?? "");
            }
            else
            {
                responseContentBuffer = Encoding.UTF8.GetBytes(myMessage.ResponseMessage ?? "");
            }

            // Get a response stream and write the response to it.
            context.Response.ContentLength = responseContentBuffer.Length;
            var output = context.Response.Body;
            // The async write is waited on synchronously because this handler is called as a
            // synchronous Action.
            output.WriteAsync(responseContentBuffer, 0, responseContentBuffer.Length).GetAwaiter().GetResult();

            // You must close the output stream.
            output.Close();
        }
        catch (Exception ex)
        {
            Log.Instance.Error(ex, "HTTP Receiver service error");
            myMessage.ErrorMessage = ex.Message;

            lock (InboundMessageQueue)
            {
                InboundMessageQueue.Enqueue(myMessage);
            }

            try
            {
                ReturnEmptyContent(context, ex.Message);
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Increments under a lock so that concurrent handler threads never get the same id.
    /// </summary>
    private int GetNextQueueId()
    {
        lock (idlock)
        {
            lastQueueId += 1;
            return lastQueueId;
        }
    }

    /// <summary>
    /// The item is queued before the pulse. A reader in WaitForInboundMessage holds syncLock
    /// between its queue check and Monitor.Wait, so a pulse cannot fall between them and be lost.
    /// </summary>
    private void ProcessInboundMessageWithSendReceiveManager(QueueItem message)
    {
        lock (InboundMessageQueue)
        {
            InboundMessageQueue.Enqueue(message);
        }
        lock (syncLock)
        {
            Monitor.PulseAll(syncLock);
        }
    }

    /// <summary>
    /// Returns true as soon as an item is queued or a pulse wakes it, and false when timeout
    /// milliseconds pass with no pulse. It never dequeues anything.
    /// </summary>
    public bool WaitForInboundMessage(int timeout)
    {
        lock (InboundMessageQueue)
        {
            if (InboundMessageQueue.Count > 0)
            {
                return true;
            }
        }

        // The second check under syncLock closes the gap in which an item could be queued and
        // pulsed after the first check.
        lock (syncLock)
        {
            lock (InboundMessageQueue)
            {
                if (InboundMessageQueue.Count > 0)
                {
                    return true;
                }
            }

            return Monitor.Wait(syncLock, timeout);
        }
    }

    /// <summary>
    /// Returns the reply with this queueId, or throws TimeoutException when none arrives in time.
    /// Any reply pulses all waiters, so a waiter woken by someone else's reply recurses with the
    /// time left: with 120000 ms and a wake after 30000 ms, it waits again with 90000 ms.
    /// </summary>
    public QueueItem WaitForOutboundMessage(int queueId, int timeout)
    {
        var result = IsMyOutboundMessageReady(queueId);

        if (result != null)
        {
            return result;
        }

        // The recheck and Monitor.Wait both run under syncLockOutbound, which
        // ReturnResponseMessage also takes before pulsing, so a reply queued between them is not
        // missed.
        lock (syncLockOutbound)
        {
            var result2 = IsMyOutboundMessageReady(queueId);

            if (result2 != null)
            {
                return result2;
            }

            var waitStarted = Environment.TickCount;
            if (!Monitor.Wait(syncLockOutbound, timeout))
            {
                throw new TimeoutException("The Http Reciever '" + Setting.Name + "' timed out waiting for the response.");
            }

            return WaitForOutboundMessage(queueId, Math.Max(0, timeout - (Environment.TickCount - waitStarted)));
        }
    }

    /// <summary>
    /// Rotates the queue exactly once: each item is dequeued and, unless it is the one sought,
    /// enqueued again. The other items keep their order, the match is removed, and null comes back
    /// when nothing matches.
    /// </summary>
    private QueueItem IsMyOutboundMessageReady(int queueId)
    {
        lock (OutboundMessageQueue)
        {
            // Responses are matched by id wherever they are queued, so one that nobody waits for
            // any more does not hold back the others.
            for (int i = OutboundMessageQueue.Count; i > 0; i--)
            {
                var item = OutboundMessageQueue.Dequeue();
                if (item.Id == queueId)
                {
                    return item;
                }
                OutboundMessageQueue.Enqueue(item);
            }
        }

        return null;
    }

    /// <summary>
    /// The reply must carry the Id of its request. It is queued before the pulse so that a woken
    /// waiter finds it.
    /// </summary>
    internal void ReturnResponseMessage(QueueItem message)
    {
        lock (OutboundMessageQueue)
        {
            OutboundMessageQueue.Enqueue(message);
        }

        lock (syncLockOutbound)
        {
            Monitor.PulseAll(syncLockOutbound);
        }
    }

    private static void ReturnEmptyContent(HttpListenerContext context)
    {
        ReturnEmptyContent(context, "");
    }

    /// <summary>
    /// Writes data as the whole UTF-8 body and closes the stream, which ends the response; the
    /// status code stays as already set, or 200 if none was set.
    /// </summary>
    private static void ReturnEmptyContent(HttpListenerContext context, string data)
    {
        byte[] responseContentBuffer = Encoding.UTF8.GetBytes(data);

        // Get a response stream and write the response to it.
        context.Response.ContentLength64 = responseContentBuffer.Length;
        var output = context.Response.OutputStream;
        output.Write(responseContentBuffer, 0, responseContentBuffer.Length);

        // You must close the output stream.
        output.Close();
    }

    private static void ReturnEmptyContent(HttpContext context)
    {
        ReturnEmptyContent(context, "");
    }

    /// <summary>
    /// ASP.NET Core counterpart of the listener version; the write is waited on synchronously.
    /// </summary>
    private static void ReturnEmptyContent(HttpContext context, string data)
    {
        byte[] responseContentBuffer = Encoding.UTF8.GetBytes(data);

        // Get a response stream and write the response to it.
        context.Response.ContentLength = responseContentBuffer.Length;
        var output = context.Response.Body;
        output.WriteAsync(responseContentBuffer, 0, responseContentBuffer.Length).GetAwaiter().GetResult();

        // You must close the output stream.
        output.Close();
    }
}


/// <summary>
/// Process-wide registry, created lazily under a double-checked lock, that maps service names,
/// case-insensitively, to the handler of the workflow that owns each name.
/// </summary>
public class ExternalHttpReceiverService
{
    private static object syncRoot = new object();
    private static volatile ExternalHttpReceiverService instance;
    private System.Collections.Concurrent.ConcurrentDictionary<string, RunningExtenalHttpReciever> externalListeners = new(StringComparer.InvariantCultureIgnoreCase);

    private ExternalHttpReceiverService() { }

    public static ExternalHttpReceiverService Instance
    {
        get
        {
            if (instance == null)
            {
                lock (syncRoot)
                {
                    if (instance == null)
                        instance = new ExternalHttpReceiverService();
                }
            }

            return instance;
        }
    }

    /// <summary>
    /// An extra thumbprint that the external handler also accepts in its client certificate check
    /// when it is not empty.
    /// </summary>
    public string AdminClientCertificate { get; set; }

    public void AddExternalListener(string serviceName, RunningExtenalHttpReciever runningExtenalHttpReciever)
    {
        // Re-registering a name keeps the existing entry and its WorkflowId, and swaps only the
        // Action.
        externalListeners.AddOrUpdate(serviceName, runningExtenalHttpReciever, (name, existingRunningExtenalHttpReciever) =>
        {
            existingRunningExtenalHttpReciever.Action = runningExtenalHttpReciever.Action;
            return existingRunningExtenalHttpReciever;
        });
    }
    public void RemoveExternalListener(string serviceName, Guid workflowId)
    {
        // Only the owning workflow id can remove a name, so cancelling one workflow cannot drop
        // another workflow's registration.
        if (externalListeners.ContainsKey(serviceName) && (externalListeners[serviceName].WorkflowId == workflowId))
        {
            externalListeners.TryRemove(serviceName, out _);
        }
    }
    /// <summary>
    /// Requests for a name that nobody has registered are ignored, and no response is written here.
    /// </summary>
    public void ProvideDataExternally(string serviceName, HttpContext context, string message)
    {
        if (externalListeners.ContainsKey(serviceName))
        {
            externalListeners[serviceName].Action(context, message);
        }
    }
    public List<string> ServiceNames()
    {
        return externalListeners.Keys.ToList();
    }
    public bool ContainsService(string serviceName)
    {
        if (externalListeners.ContainsKey(serviceName))
        {
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Example: if workflow A holds the name, A asking gets false and may register again, while B
    /// asking gets true; a name nobody holds gives false.
    /// </summary>
    public bool ContainsAlreadyRunningService(string serviceName, Guid excludeSettingId)
    {
        if (externalListeners.ContainsKey(serviceName) && (externalListeners[serviceName].WorkflowId == excludeSettingId))
        {
            return false;
        }
        else
        {
            return ContainsService(serviceName);
        }
    }
}

public class RunningExtenalHttpReciever
{
    /// <summary>
    /// action must not be null; WorkflowId is what RemoveExternalListener and
    /// ContainsAlreadyRunningService compare against.
    /// </summary>
    public RunningExtenalHttpReciever(Guid workflowId, Action<HttpContext, string> action)
    {
        WorkflowId = workflowId;
        Action = action ?? throw new ArgumentNullException(nameof(action));
    }

    public Guid WorkflowId { get; set; }
    public System.Action<HttpContext, string> Action { get; set; }
}

/// <summary>
/// One request and its reply, tied together by Id: the handler fills the request fields, and the
/// reply comes back in ResponseMessage.
/// </summary>
public class QueueItem
{
    public QueueItem(int id)
    {
        Id = id;
    }

    public QueueItem(int id, string message)
    {
        Id = id;
        Message = message;
    }
    public int Id { get; set; }

    public string Message { get; set; }

    public string ResponseMessage { get; set; }

    public Dictionary<string, string> InboundParameters { get; set; }

    public string HttpMethod { get; set; }

    public string ClientIP { get; set; }

    public string[] UrlSections { get; set; }

    public string ErrorMessage { get; set; }
}
