using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace LanroLia.Utils
{
    public static class NetHelper
    {
        /// <summary>The IPv4 default gateway of an interface (any gateway when it has no IPv4 one), or null.</summary>
        public static GatewayIPAddressInformation GetDefaultGateway(IPInterfaceProperties properties)
        {
            var gateways = properties?.GatewayAddresses;
            if (gateways == null)
            {
                return null;
            }

            return gateways.FirstOrDefault(g => g.Address?.AddressFamily == AddressFamily.InterNetwork) ?? gateways.FirstOrDefault();
        }

        /// <summary>The first IPv4 DNS server of an interface, or null.</summary>
        public static string GetDefaultDns(IPInterfaceProperties properties)
        {
            return properties?.DnsAddresses?.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();
        }
    }
}
