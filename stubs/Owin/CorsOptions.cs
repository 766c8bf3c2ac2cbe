// Stand-in for Microsoft.Owin.Cors.CorsOptions (package Microsoft.Owin.Cors, not served): only AllowAll, which allows any
// origin, method and header, with credentials.
namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        private CorsOptions()
        {
        }

        public static CorsOptions AllowAll
        {
            get { return new CorsOptions(); }
        }
    }
}
