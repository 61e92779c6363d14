using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using IntegrationHost.Server;

namespace DravaZo.Tests
{
    /// <summary>
    /// The host program's service, started once for the run on a free port of this machine, as the
    /// program's Main starts it; and the MLLP client that the tests send with.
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

        /// <summary>
        /// Sends one framed message and returns the framed reply.
        /// </summary>
        public static string SendMllp(int port, string text)
        {
            // The host's Start returns once the receive loop is queued, before the receiver listens.
            TcpClient client = null;
            SpinWait.SpinUntil(() =>
            {
                try
                {
                    client = new TcpClient(IPAddress.Loopback.ToString(), port);
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }, 10000);
            using (client)
            {
                client.ReceiveTimeout = 10000;
                var stream = client.GetStream();
                var bytes = Encoding.UTF8.GetBytes("\x0b" + text + "\x1c\r");
                stream.Write(bytes, 0, bytes.Length);
                var reply = "";
                var buffer = new byte[1000];
                while (!reply.EndsWith("\x1c\r"))
                {
                    var read = stream.Read(buffer, 0, buffer.Length);
                    if (read == 0)
                    {
                        break;
                    }
                    reply += Encoding.UTF8.GetString(buffer, 0, read);
                }
                return reply;
            }
        }
    }
}
