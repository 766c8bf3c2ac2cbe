namespace Elrelia.Signer.Core.Utils
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Net.NetworkInformation;
    using System.Net.Http;
    using System.Linq;
    using System.IO;

    /// <summary>
    /// Is network connection available, internal and external IP addresses, network host etc
    /// </summary>
    public static class NetworkInformationHelper
    {
        /// <summary>
        /// Gets either network is available
        /// </summary>
        /// <value>
        /// <c>true</c> if connected; otherwise, <c>false</c>.
        /// </value>
        public static bool IsConnected
        {
            get
            {
                return NetworkInterface.GetIsNetworkAvailable();
            }
        }

        /// <summary>
        /// Gets the name of the host.
        /// </summary>
        /// <value>
        /// The name of the host.
        /// </value>
        public static string HostName
        {
            get
            {
                // Returns the machine's host name while an interface is up, else null.
                var firstOrDefaultNetworkInterface = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault((net) => net.OperationalStatus == OperationalStatus.Up);
                return firstOrDefaultNetworkInterface != null ? Dns.GetHostName() : null;
            }
        }

        /// <summary>
        /// Gets the local name.
        /// </summary>
        /// <value>
        /// The local name.
        /// </value>
        public static string LocalName
        {
            get
            {
                // Resolves the machine name through DNS, so it can return a fully qualified name
                // or throw when the lookup fails.
                return Dns.GetHostEntry(Dns.GetHostName()).HostName;
            }
        }

        /// <summary>
        /// Gets the internal ip address.
        /// </summary>
        /// <value>
        /// The internal ip address.
        /// </value>
        public static string InternalIPAddress
        {
            get
            {
                // Returns null when no network is available.
                if (!NetworkInterface.GetIsNetworkAvailable())
                    return null;

                var host = Dns.GetHostEntry(Dns.GetHostName());
                // Picks the first IPv4 address; with none it returns null.
                return host.AddressList.FirstOrDefault((ip) => ip.AddressFamily == AddressFamily.InterNetwork)?.ToString();
            }
        }

        /// <summary>
        /// Gets the external ip address.
        /// </summary>
        /// <value>
        /// The external ip address.
        /// </value>
        public static string ExternalIPAddress
        {
            get
            {
                string url = "http://checkip.dyndns.org";
                WebRequest req = System.Net.WebRequest.Create(url);
                WebResponse resp = req.GetResponse();
                using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                {
                    // Expects a response of the form "...: a.b.c.d<..."; takes the text after the
                    // first colon and its following space, up to the next '<'. The response is not
                    // disposed.
                    string response = sr.ReadToEnd().Trim();
                    string[] splitA = response.Split(':');
                    string[] paramVal = splitA[1].Substring(1).Split('<');
                    return paramVal[0];
                }
            }
        }
    }
}
