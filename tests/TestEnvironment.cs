using System;
using System.IO;
using DravaZo.Functions;
using Xunit;

// The engine keeps its state in singletons, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DravaZo.Tests
{
    /// <summary>
    /// The engine's singletons read their folders from EnvironmentFunctions once, so every test shares one temp folder.
    /// </summary>
    public static class TestEnvironment
    {
        private static readonly object syncRoot = new object();
        private static string programDataPath;

        public static string ProgramDataPath
        {
            get
            {
                lock (syncRoot)
                {
                    if (programDataPath == null)
                    {
                        programDataPath = Path.Combine(Path.GetTempPath(), "DravaZoTests-" + Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(programDataPath);
                        EnvironmentFunctions.SetInstance(new EnvironmentFunctionsWithoutUI
                        {
                            ProgramDataPath = programDataPath,
                            ApplicationDataPath = Path.Combine(programDataPath, "AppData"),
                            LocalApplicationDataPath = Path.Combine(programDataPath, "LocalAppData"),
                            // As the host program sets it: the host does not migrate the editor's older settings.
                            IsStandAlone = false,
                        });
                    }
                    return programDataPath;
                }
            }
        }
    }
}
