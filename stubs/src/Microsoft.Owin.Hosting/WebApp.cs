// Stand-in for the OWIN self-host (package Microsoft.Owin.Hosting, which no registry serves here).
// Written from its caller, WorkflowHostService: it serves the Web API configuration of a startup
// class on System.Net.HttpListener.
using System;
using System.Reflection;
using System.Web.Http;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        /// <summary>
        /// Builds the startup class, calls its Configuration(IAppBuilder) and serves what it gave to
        /// UseWebApi at the url (e.g. http://+:25000/ or http://localhost:25000/). Disposing the
        /// returned object stops the server. A listener that cannot open the address throws its
        /// HttpListenerException inside a TargetInvocationException.
        /// </summary>
        public static IDisposable Start<TStartup>(string url)
        {
            var app = new AppBuilder();
            object startup = Activator.CreateInstance(typeof(TStartup));
            typeof(TStartup).GetMethod("Configuration", new[] { typeof(IAppBuilder) }).Invoke(startup, new object[] { app });

            return new WebApiListener(url, app.WebApiConfiguration);
        }

        private class AppBuilder : IAppBuilder
        {
            public HttpConfiguration WebApiConfiguration { get; set; }
        }
    }
}
