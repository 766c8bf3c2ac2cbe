using System;
using System.IO;

namespace Elrelia.Signer.Tests.Support
{
    // Starts the CRL web server, the OCSP responder and the TSA stand-in of stubs/testenv/servers.sh for the class.
    public sealed class StandInServers : IDisposable
    {
        private static string Script => Path.Combine(TestEnv.RepoRoot, "stubs", "testenv", "servers.sh");

        public StandInServers()
        {
            TestEnv.Run("bash", "\"" + Script + "\" start \"" + TestEnv.Dir + "\"");
        }

        public void Dispose()
        {
            TestEnv.Run("bash", "\"" + Script + "\" stop \"" + TestEnv.Dir + "\"");
        }
    }
}
