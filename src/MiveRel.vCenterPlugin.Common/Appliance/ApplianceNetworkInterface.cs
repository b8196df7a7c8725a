/*
 * Describes one appliance network interface by its type, IP address and name.
 */
using System.Net;

namespace MiveRel.vCenterPlugin.Common.Appliance;

public class ApplianceNetworkInterface
{
    public ApplianceNetworkInterfaceType Type;
    public IPAddress Ip;
    public string Name;
}
