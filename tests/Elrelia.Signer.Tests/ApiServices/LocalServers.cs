using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Elrelia.Signer.Core.Utils;
using Elrelia.Signer.Tests.Support;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The attribute is matched by its full name, so this declaration is enough for Init to run as
    /// a module initializer.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Elrelia.Signer.Tests.ApiServices
{
    // Core's Constants reads ELRELIA_SMTP_HOST/PORT once: when the run does not set them, they are set here to
    // a free loopback port before any test touches Core, and SmtpSink listens there.
    internal static class SmtpEnvironment
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            // A port set by the run is kept, and the host is left as the run set it too.
            if (Environment.GetEnvironmentVariable("ELRELIA_SMTP_PORT") != null)
                return;
            Environment.SetEnvironmentVariable("ELRELIA_SMTP_HOST", "127.0.0.1");
            // FreePort only finds a port that is free right now. The sink binds it later, when a
            // test creates one.
            Environment.SetEnvironmentVariable("ELRELIA_SMTP_PORT", TestEnv.FreePort().ToString());
        }
    }

    // A minimal SMTP server on Constants.SMTP_PORT that keeps the DATA of each mail.
    internal sealed class SmtpSink : IDisposable
    {
        /// <summary>
        /// The port comes from Constants, so it matches whatever the initializer or the run set.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, Constants.SMTP_PORT);
        public readonly List<string> Mails = new List<string>();

        public SmtpSink()
        {
            listener.Start();
            // Connections are served one at a time on a background task. The loop ends only when
            // Stop makes AcceptTcpClient throw, which faults the task.
            Task.Run(() =>
            {
                while (true)
                {
                    using (var client = listener.AcceptTcpClient())
                    using (var stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                        writer.WriteLine("220 sink");
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Only the verb is looked at, and every command other than DATA and
                            // QUIT gets 250, so HELO, MAIL FROM and RCPT TO all pass.
                            string verb = line.Split(' ')[0].ToUpperInvariant();
                            if (verb == "DATA")
                            {
                                writer.WriteLine("354 go");
                                var data = new StringBuilder();
                                // Reading stops at the line holding only a dot, which ends DATA in
                                // SMTP, or when the connection closes.
                                while ((line = reader.ReadLine()) != null && line != ".")
                                    data.AppendLine(line);
                                // The mail is stored before 250 is sent, so once a client's send
                                // returns, its mail is already in the list.
                                lock (Mails) Mails.Add(data.ToString());
                                writer.WriteLine("250 ok");
                            }
                            else if (verb == "QUIT")
                            {
                                writer.WriteLine("221 bye");
                                break;
                            }
                            else
                                writer.WriteLine("250 ok");
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Stopping the listener makes the pending accept fail, which ends the background loop.
        /// </summary>
        public void Dispose() => listener.Stop();
    }

    // A web server on a free loopback port: GET and HEAD serve Files, POST stores the body in Uploads by URL
    // (path and query); a path starting with /fail answers 500.
    internal sealed class FileServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly Dictionary<string, byte[]> Uploads = new Dictionary<string, byte[]>();
        public readonly string Url;

        public FileServer()
        {
            // Each server takes its own free port, so servers in different tests do not collide.
            Url = "http://127.0.0.1:" + TestEnv.FreePort() + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContext throws once Dispose closes the listener, and the task then
                    // returns.
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    var request = context.Request;
                    var response = context.Response;
                    // The /fail check comes first, so POSTs to /fail also get 500.
                    if (request.Url.AbsolutePath.StartsWith("/fail"))
                        response.StatusCode = 500;
                    else if (request.HttpMethod == "POST")
                    {
                        var body = new MemoryStream();
                        request.InputStream.CopyTo(body);
                        // The key is the whole path and query, e.g. a POST to
                        // /out?Filename=out.pdf is stored under that string. A repeated URL
                        // overwrites the earlier upload.
                        lock (Uploads) Uploads[request.Url.PathAndQuery] = body.ToArray();
                    }
                    else if (Files.TryGetValue(request.Url.AbsolutePath, out byte[] file))
                    {
                        response.ContentLength64 = file.Length;
                        // HEAD gets only the length header, without a body, so a caller can check
                        // that a file exists.
                        if (request.HttpMethod == "GET")
                            response.OutputStream.Write(file, 0, file.Length);
                    }
                    else
                        response.StatusCode = 404;
                    response.Close();
                }
            });
        }

        public void Dispose() => listener.Close();
    }
}
