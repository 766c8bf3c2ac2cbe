namespace Elrelia.Signer.Core.Utils
{
    using System.Threading.Tasks;

    /// <summary>
    /// Builds the base address of a local web server: loopback only, so it is reachable only from
    /// this machine.
    /// </summary>
    public class UrlHelper
    {
        /// <summary>
        /// HTTPS takes a port of 10016..10020, HTTP the first free one of 10011..10022.
        /// </summary>
        public static Task<string> GetUrlAsync(bool isSslMode)
        {
            string url;
            if (isSslMode)
            {
                url = "https://127.0.0.1:" + PortHelper.GetAvailableSafePort(10016, 10020) + "/";
            }
            else
            {
                url = "http://127.0.0.1:" + PortHelper.GetAvailablePort(10011, 10022) + "/";
            }
            return Task.FromResult(url);
        }
    }
}
