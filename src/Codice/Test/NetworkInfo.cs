/*
 * Tells whether a server name ("host" or "host:port") points at this machine's loopback
 * interface: an address in the loopback range, or a name that resolves only to such addresses.
 */
using System.Net;
using System.Net.Sockets;

namespace Codice.Test
{
    public static class NetworkInfo
    {
        public static bool IsLoopBackAddress(string server)
        {
            string host = GetHost(server);

            IPAddress address;
            if (IPAddress.TryParse(host, out address))
                return IPAddress.IsLoopback(address);

            if (host.ToLowerInvariant() == LOCALHOST)
                return true;

            try
            {
                IPAddress[] addresses = Dns.GetHostAddresses(host);

                if (addresses.Length == 0)
                    return false;

                foreach (IPAddress hostAddress in addresses)
                    if (!IPAddress.IsLoopback(hostAddress))
                        return false;

                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        static string GetHost(string server)
        {
            string host = server.Trim();

            if (host.StartsWith("["))
                return host.Substring(1, host.IndexOf(']') - 1);

            int portSeparator = host.LastIndexOf(':');

            if (portSeparator > 0 && host.IndexOf(':') == portSeparator)
                return host.Substring(0, portSeparator);

            return host;
        }

        const string LOCALHOST = "localhost";
    }
}
