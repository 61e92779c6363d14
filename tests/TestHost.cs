using System;
using System.Net;
using System.Net.Sockets;
using IntegrationHost.Server;

namespace DravaZo.Tests
{
    /// <summary>
    /// The host program's service, started once for the run on a free port of this machine, as the
    /// program's Main starts it.
    /// </summary>
    public static class TestHost
    {
        private static readonly Lazy<string> url = new Lazy<string>(() =>
        {
            Xunit.Assert.NotNull(TestEnvironment.ProgramDataPath);
            var address = "http://localhost:" + FreePort() + "/";
            SharedSettings.HostUrl = address;
            new WorkflowHostService().Start();
            return address;
        });

        public static string Url => url.Value;

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
