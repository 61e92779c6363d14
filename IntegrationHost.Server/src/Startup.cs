using Owin;
using System.Web.Http;

namespace IntegrationHost.Server
{
    /// <summary>
    /// The web host's configuration: the controllers at their attribute routes, answering in JSON.
    /// </summary>
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            HttpConfiguration config = new HttpConfiguration();
            config.MapHttpAttributeRoutes();
            config.Formatters.Remove(config.Formatters.XmlFormatter);

            app.UseWebApi(config);
        }
    }
}
