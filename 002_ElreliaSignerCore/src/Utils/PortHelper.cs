namespace Elrelia.Signer.Core.Utils
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;

    /// <summary>
    /// Finds a free TCP port for the local web servers. Ranges are inclusive; -1 means no port of
    /// the range is free.
    /// </summary>
    public class PortHelper
    {
        /// <summary>
        /// True when some socket of this machine listens on the port, on any address.
        /// </summary>
        public static bool PortInUse(int port)
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(x => x.Port == port);
        }

        public static int GetAvailablePort(int minPort, int maxPort)
        {
            for (int port = minPort; port <= maxPort; port++)
            {
                if (!PortInUse(port))
                    return port;
            }
            return -1;
        }

        /// <summary>
        /// Like GetAvailablePort, but skips the excluded ports and takes a port only after binding
        /// it on the loopback address has worked.
        /// </summary>
        public static int GetAvailableSafePort(int minPort, int maxPort, List<int> excludedPorts = null)
        {
            for (int port = minPort; port <= maxPort; port++)
            {
                if (PortInUse(port) || (excludedPorts != null && excludedPorts.Contains(port)))
                    continue;

                try
                {
                    var listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Start();
                    listener.Stop();
                    return port;
                }
                catch (SocketException)
                {
                }
            }
            return -1;
        }
    }
}
