using System.Web.Http;
using Owin;
using Microsoft.Owin;
using log4net.Config;
using Elrelia.Signer.API.Utils;

namespace Elrelia.Signer.Presentation
{
    public class Startup
    {
        // This code configures Web API. The Startup class is specified as a type
        // parameter in the WebApp.Start method.
        public void Configuration(IAppBuilder app)
        {
            // Browser pages from any origin may call this local service.
            app.UseCors(Microsoft.Owin.Cors.CorsOptions.AllowAll);
            
            HttpConfiguration config = new HttpConfiguration();

            // remote service
            config.Routes.MapHttpRoute(name: "Remote",
               routeTemplate: "{controller}/{action}",
               defaults: new { controller = "enroll", action = "createCSR" });

            // desktop service
            config.Routes.MapHttpRoute(name: "Desktop",
               routeTemplate: "{controller}/{action}",
               defaults: new { controller = "home", action = "index" });

            app.UseWebApi(config);
            
            // Configures log4net from the application configuration.
            XmlConfigurator.Configure();
        }
    }
}
