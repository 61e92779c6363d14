using DravaZo;
using DravaZo.Functions;
using Mono.Unix;
using Mono.Unix.Native;

namespace IntegrationHost.Server
{
    /// <summary>
    /// Runs the host until it is stopped with Ctrl+C or SIGTERM.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The settings classes read their folders from here, so it comes first. The host is
            // not the stand-alone editor, whose older settings it would otherwise migrate.
            EnvironmentFunctions.SetInstance(new EnvironmentFunctionsWithoutUI() { IsStandAlone = false });

            if (ProcessAsUser.RunCall(args))
            {
                return;
            }

            if (string.IsNullOrEmpty(SharedSettings.HostUrl))
            {
                // The address that the client calls by default.
                SharedSettings.HostUrl = "http://localhost:25000/";
            }

            WorkflowHostService service = new WorkflowHostService();
            service.Start();

            UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });

            service.Stop();
        }
    }
}
