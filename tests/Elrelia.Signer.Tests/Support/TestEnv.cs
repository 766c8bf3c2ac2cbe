/*
 * Prepares the test environment once per process: Dir runs the make-test-env script unless
 * ELRELIA_TESTENV already names a folder, and points SOFTHSM2_CONF at that folder's softhsm2.conf.
 * The other helpers make temp folders, a one-page PDF and a free loopback port, and run external
 * programs, throwing on a nonzero exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Elrelia.Signer.Core;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Elrelia.Signer.Tests.Support
{
    // The test CA and the SoftHSM tokens of stubs/testenv/make-test-env.sh, made once per run.
    public static class TestEnv
    {
        public const string SoftHsmLibrary = "/usr/lib/softhsm/libsofthsm2.so";
        public const string Pin = "1234";
        /// <summary>
        /// Guards the one-time setup of dir when tests touch Dir from several threads.
        /// </summary>
        private static readonly object Gate = new object();
        private static string dir;

        public static string Dir
        {
            get
            {
                lock (Gate)
                {
                    if (dir != null)
                        return dir;
                    // A folder set from outside, or by an earlier call, is reused without running
                    // the script.
                    string env = Environment.GetEnvironmentVariable("ELRELIA_TESTENV");
                    if (string.IsNullOrEmpty(env))
                    {
                        // The process id keeps concurrent runs in separate folders.
                        env = Path.Combine(Path.GetTempPath(), "elrelia-testenv-" + Process.GetCurrentProcess().Id);
                        string script = Path.Combine(RepoRoot, "stubs", "testenv", "make-test-env.sh");
                        Run("bash", "\"" + script + "\" \"" + env + "\"");
                        // Set so that later reads and processes started by Run see the same
                        // folder.
                        Environment.SetEnvironmentVariable("ELRELIA_TESTENV", env);
                    }
                    // Set on the first access in each process, even when the folder is reused.
                    Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(env, "softhsm2.conf"));
                    return dir = env;
                }
            }
        }

        public static string RepoRoot
        {
            get
            {
                var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                // Walks up from the test binaries to the first folder that holds the solution
                // file.
                while (d != null && !File.Exists(Path.Combine(d.FullName, "Elrelia.Signer.sln")))
                    d = d.Parent;
                return d.FullName;
            }
        }

        public static string SignerP12 => Path.Combine(Dir, "signer.p12");

        public static void UseSoftHsmProviders(Configuration config)
        {
            // Reading Dir first makes sure the tokens exist and SOFTHSM2_CONF is set before the
            // library is used.
            _ = Dir;
            // Key 1 matches SelectedProviderKey below, so the SoftHSM entry is the selected
            // provider.
            config.Providers = new List<Provider> { new Provider { Hardware = SoftHsmLibrary, Name = "SoftHSM", Key = 1 } };
            config.SelectedProviderKey = 1;
        }

        public static string NewTempDir()
        {
            string path = Path.Combine(Path.GetTempPath(), "elrelia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static string MakePdf(string path)
        {
            using (var stream = new FileStream(path, FileMode.Create))
            {
                var document = new Document(PageSize.A4);
                PdfWriter.GetInstance(document, stream);
                document.Open();
                document.Add(new Paragraph("Elrelia test document"));
                document.Close();
            }
            return path;
        }

        // A loopback port free at the time of the call.
        public static int FreePort()
        {
            // Port 0 makes the system pick a free port, which is read and then released.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static string Run(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                // Standard output is read to the end before standard error, and both are joined
                // into one string.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                // The thrown message carries the command line and everything it printed.
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(file + " " + arguments + " failed: " + output);
                return output;
            }
        }
    }
}
