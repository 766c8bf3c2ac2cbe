// Stand-in for Owin's IAppBuilder and the UseWebApi/UseCors extensions (packages Owin, Microsoft.AspNet.WebApi.Owin,
// Microsoft.Owin.Cors; not served). Only what the Startup classes call: the built application is an HttpListener host
// (Microsoft.Owin.Hosting.WebApp) that hands each request to Web API's HttpServer.
using System.Web.Http;
using Microsoft.Owin.Cors;

namespace Owin
{
    public interface IAppBuilder
    {
        // Requests go to Web API with this configuration (routes, controllers).
        IAppBuilder UseWebApi(HttpConfiguration configuration);

        // Cross-origin requests get the Access-Control-Allow-* headers the options allow; OPTIONS preflights are answered here.
        IAppBuilder UseCors(CorsOptions options);
    }
}
