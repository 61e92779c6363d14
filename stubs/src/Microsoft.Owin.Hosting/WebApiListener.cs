// Part of the stand-in for the OWIN self-host (see WebApp.cs): an HttpListener that hands each
// request to Web API's own HttpServer and writes its response back.
using System;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Hosting;

namespace Microsoft.Owin.Hosting
{
    internal sealed class WebApiListener : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly HttpMessageInvoker server;

        public WebApiListener(string url, HttpConfiguration configuration)
        {
            // HttpListener takes only prefixes that end with a slash.
            if (!url.EndsWith("/"))
            {
                url += "/";
            }

            server = new HttpMessageInvoker(new HttpServer(configuration), true);
            listener.Prefixes.Add(url);
            try
            {
                listener.Start();
            }
            catch (HttpListenerException e)
            {
                server.Dispose();
                throw new TargetInvocationException(e);
            }

            Task.Run(Listen);
        }

        private async Task Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return; // Disposed.
                }

                var ignored = Task.Run(() => Process(context));
            }
        }

        private async Task Process(HttpListenerContext context)
        {
            try
            {
                using (var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url))
                {
                    // Local callers get the error details (Web API's default policy).
                    request.Properties[HttpPropertyKeys.IsLocalKey] = new Lazy<bool>(() => context.Request.IsLocal);
                    if (context.Request.HasEntityBody)
                    {
                        request.Content = new StreamContent(context.Request.InputStream);
                    }

                    foreach (string name in context.Request.Headers)
                    {
                        string[] values = context.Request.Headers.GetValues(name);
                        if (!request.Headers.TryAddWithoutValidation(name, values) && request.Content != null)
                        {
                            request.Content.Headers.TryAddWithoutValidation(name, values);
                        }
                    }

                    using (HttpResponseMessage response = await server.SendAsync(request, CancellationToken.None))
                    {
                        byte[] body = response.Content == null ? new byte[0] : await response.Content.ReadAsByteArrayAsync();

                        context.Response.StatusCode = (int)response.StatusCode;
                        context.Response.StatusDescription = response.ReasonPhrase;
                        foreach (var header in response.Headers)
                        {
                            if (header.Key != "Transfer-Encoding")
                            {
                                context.Response.Headers.Add(header.Key, string.Join(", ", header.Value));
                            }
                        }
                        if (response.Content != null)
                        {
                            foreach (var header in response.Content.Headers)
                            {
                                if (header.Key != "Content-Length")
                                {
                                    context.Response.Headers.Add(header.Key, string.Join(", ", header.Value));
                                }
                            }
                        }

                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                }
                context.Response.Close();
            }
            catch (Exception)
            {
                // HttpServer answers the faults of the request itself; this is a broken connection.
                context.Response.Abort();
            }
        }

        public void Dispose()
        {
            listener.Close();
            server.Dispose();
        }
    }
}
