// Stand-in for Microsoft.Owin.Hosting.WebApp (package Microsoft.Owin.Hosting, not served): Start<TStartup>(url) creates the
// Startup class, calls its Configuration(IAppBuilder) and serves the URL with an HttpListener; each request is turned
// into an HttpRequestMessage for Web API's HttpServer and its answer is written back. Disposing the result stops it.
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Web.Http;
using System.Web.Http.Hosting;
using Microsoft.Owin.Cors;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        public static IDisposable Start<TStartup>(string url)
        {
            var app = new ListenerApp();
            object startup = Activator.CreateInstance(typeof(TStartup));
            typeof(TStartup).GetMethod("Configuration", new[] { typeof(IAppBuilder) }).Invoke(startup, new object[] { app });
            app.Start(url);
            return app;
        }

        private class ListenerApp : IAppBuilder, IDisposable
        {
            private HttpConfiguration configuration;
            private CorsOptions cors;
            private HttpListener listener;
            private HttpMessageInvoker invoker;

            public IAppBuilder UseWebApi(HttpConfiguration configuration)
            {
                // A later UseWebApi call replaces the earlier configuration here, whereas in
                // Katana each call adds another Web API middleware to the pipeline.
                this.configuration = configuration;
                return this;
            }

            /// <summary>
            /// Only the options are kept. Handle adds the CORS headers before Web API runs,
            /// whatever order Startup calls UseCors and UseWebApi in; in Katana, middleware runs in
            /// registration order.
            /// </summary>
            public IAppBuilder UseCors(CorsOptions options)
            {
                cors = options;
                return this;
            }

            public void Start(string url)
            {
                invoker = new HttpMessageInvoker(new HttpServer(configuration ?? new HttpConfiguration()), true);
                listener = new HttpListener();
                listener.Prefixes.Add(url);
                listener.Start();
                listener.BeginGetContext(OnContext, null);
            }

            private void OnContext(IAsyncResult result)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.EndGetContext(result);
                    listener.BeginGetContext(OnContext, null);
                }
                catch (Exception)
                {
                    // Stopped.
                    return;
                }
                Handle(context);
            }

            private async void Handle(HttpListenerContext context)
            {
                HttpListenerRequest req = context.Request;
                HttpListenerResponse res = context.Response;
                try
                {
                    string origin = req.Headers["Origin"];
                    if (cors != null && origin != null)
                    {
                        res.AddHeader("Access-Control-Allow-Origin", origin);
                        res.AddHeader("Access-Control-Allow-Credentials", "true");
                        string method = req.Headers["Access-Control-Request-Method"];
                        if (req.HttpMethod == "OPTIONS" && method != null)
                        {
                            res.AddHeader("Access-Control-Allow-Methods", method);
                            if (req.Headers["Access-Control-Request-Headers"] != null)
                                res.AddHeader("Access-Control-Allow-Headers", req.Headers["Access-Control-Request-Headers"]);
                            return;
                        }
                    }

                    var request = new HttpRequestMessage(new HttpMethod(req.HttpMethod), req.Url);
                    if (req.HasEntityBody)
                        request.Content = new StreamContent(req.InputStream);
                    foreach (string name in req.Headers.AllKeys)
                    {
                        if (!request.Headers.TryAddWithoutValidation(name, req.Headers[name]) && request.Content != null)
                            request.Content.Headers.TryAddWithoutValidation(name, req.Headers[name]);
                    }
                    request.Properties[HttpPropertyKeys.IsLocalKey] = new Lazy<bool>(() => req.IsLocal);

                    using (HttpResponseMessage response = await invoker.SendAsync(request, CancellationToken.None))
                    {
                        res.StatusCode = (int)response.StatusCode;
                        foreach (var header in response.Headers)
                        {
                            if (header.Key != "Transfer-Encoding" && header.Key != "Connection")
                                res.AddHeader(header.Key, string.Join(", ", header.Value));
                        }
                        if (response.Content != null)
                        {
                            byte[] body = await response.Content.ReadAsByteArrayAsync();
                            foreach (var header in response.Content.Headers)
                            {
                                if (header.Key != "Content-Length")
                                    res.AddHeader(header.Key, string.Join(", ", header.Value));
                            }
                            res.ContentLength64 = body.Length;
                            res.OutputStream.Write(body, 0, body.Length);
                        }
                    }
                }
                catch (Exception)
                {
                    try { res.StatusCode = 500; } catch (Exception) { }
                }
                finally
                {
                    try { res.Close(); } catch (Exception) { }
                }
            }

            public void Dispose()
            {
                listener?.Close();
                invoker?.Dispose();
            }
        }
    }
}
