using System.Web.Http;
using Owin;
using log4net.Config;

namespace Elrelia.Signer.Service
{
    public class Startup
    {
        // This code configures Web API. The Startup class is specified as a type
        // parameter in the WebApp.Start method. The controllers (signer) come from the
        // assemblies loaded in the application domain: the service program's own.
        public void Configuration(IAppBuilder app)
        {
            app.UseCors(Microsoft.Owin.Cors.CorsOptions.AllowAll);

            HttpConfiguration config = new HttpConfiguration();

            // signing service
            config.Routes.MapHttpRoute(name: "Signer",
               routeTemplate: "{controller}/{action}",
               defaults: new { controller = "signer", action = "sign" });

            app.UseWebApi(config);

            XmlConfigurator.Configure();
        }
    }
}
