// Stand-in for UseWebApi from the OWIN Web API package (Microsoft.AspNet.WebApi.Owin, which no
// registry serves here). Written from its callers.
using System.Web.Http;

namespace Owin
{
    public static class WebApiAppBuilderExtensions
    {
        /// <summary>
        /// Serves the controllers of this configuration; a later call replaces an earlier one.
        /// </summary>
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            app.WebApiConfiguration = configuration;
            return app;
        }
    }
}
