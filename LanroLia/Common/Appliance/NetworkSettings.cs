/*
 * Immutable network settings of the appliance: the short constructor fixes only the host name,
 * with surrounding whitespace trimmed, and the DHCP flag, leaving the address fields null; the
 * long one chains to it and stores the address, mask, gateway and DNS strings as given.
 */
namespace LanroLia.Common.Appliance
{
    /// <summary>Network settings of the appliance (host name and its IPv4 interface).</summary>
    public class NetworkSettings
    {
        public NetworkSettings(string hostName, bool isDhcp)
        {
            HostName = hostName?.Trim();
            IsDhcp = isDhcp;
        }

        public NetworkSettings(string hostName, string ipAddress, string subnetMask, string defaultGateway, string dnsServer, bool isDhcp)
            : this(hostName, isDhcp)
        {
            IpAddress = ipAddress;
            SubnetMask = subnetMask;
            DefaultGateway = defaultGateway;
            DNSServer = dnsServer;
        }

        public string HostName { get; }

        public string IpAddress { get; }

        public string SubnetMask { get; }

        public string DefaultGateway { get; }

        public string DNSServer { get; }

        public bool IsDhcp { get; }
    }
}
