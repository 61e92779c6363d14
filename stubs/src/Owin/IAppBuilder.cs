// Stand-in for the OWIN application builder (package Owin, which no registry serves here).
// Written from its callers: a startup class's Configuration(IAppBuilder) hands it the Web API
// configuration through UseWebApi, and WebApp serves that configuration.
using System.Web.Http;

namespace Owin
{
    /// <summary>
    /// What a startup class configures: here only the Web API configuration to serve.
    /// </summary>
    public interface IAppBuilder
    {
        HttpConfiguration WebApiConfiguration { get; set; }
    }
}
