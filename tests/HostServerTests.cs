using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DravaZo.Tests
{
    public class HostServerTests
    {
        [Fact]
        public void HostStartsUnlicensedAndGuardsItsRoutes()
        {
            using (var client = new HttpClient())
            {
                var response = client.GetAsync(TestHost.Url + "WorkflowHost/Ping").Result; System.Console.WriteLine(response.Content.ReadAsStringAsync().Result);
                var ping = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                Assert.False((bool)ping["IsLicenseValid"]);

                var workflows = client.GetAsync(TestHost.Url + "Workflow").Result;
                Assert.Equal(500, (int)workflows.StatusCode);
                Assert.Contains("Invalid License", workflows.Content.ReadAsStringAsync().Result);
            }
        }
    }
}
