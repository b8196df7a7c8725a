/*
 * Fills in the other form of the vCenter address on a registration record before it is stored. If
 * VCenterIP parses as an IP address, a reverse DNS lookup supplies the host name. Any other value
 * is treated as a host name and resolved forward to IPv4 addresses. The record is changed in
 * place, and VCenterPreferFqdn records which form was supplied. DNS exceptions are logged and
 * swallowed, so resolution problems come back as a false result rather than a throw.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using NLog;
using MiveRel.vCenter.Utils.DTO;

namespace MiveRel.vCenterPlugin.Common.Plugin
{
    public static class VCenterHostResolver
    {
        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns true only when the record gained a host name (IP input) or had VCenterIP
        /// replaced by a resolved address (name input). Every caught exception and every lookup
        /// that changes nothing gives false.
        /// </summary>
        public static bool PatchVCenterHostConfiguration(this DtoPluginRegistrationInfo pluginConfig)
        {
            var retVal = false;
            if (IPAddress.TryParse(pluginConfig.VCenterIP, out var vCenterIp))
            {
                logger.Info($"Resolving vCenter for IP '{pluginConfig.VCenterIP}'");
                // IP input means the IP stays the preferred address, so VCenterPreferFqdn is
                // cleared even if the reverse lookup below then fails.
                pluginConfig.VCenterPreferFqdn = false;
                try
                {
                    var hostEntryPluginLocal = Dns.GetHostEntry(pluginConfig.VCenterIP);
                    if (!string.IsNullOrEmpty(hostEntryPluginLocal?.HostName))
                    {
                        logger.Info($"Host name '{hostEntryPluginLocal.HostName}' resolved for '{pluginConfig.VCenterIP}'");
                        pluginConfig.VCenterFQDN = hostEntryPluginLocal.HostName;
                        retVal = true;
                    }
                    else
                    {
                        logger.Warn($"vCenter FQDN is not resolved for '{pluginConfig.VCenterIP}'");
                    }
                }
                catch (Exception e)
                {
                    logger.Error($"Failed to resolve FQDN for '{pluginConfig.VCenterIP}'. Error ('{e.Message}')");
                }
            }
            else
            {
                // The name is copied into VCenterFQDN before VCenterIP is overwritten further
                // down, so the original name survives the swap.
                pluginConfig.VCenterFQDN = pluginConfig.VCenterIP;
                pluginConfig.VCenterPreferFqdn = true;
                logger.Info($"Resolving vCenter for FQDN '{pluginConfig.VCenterFQDN}'");
                try
                {
                    var hostEntryPluginLocal = Dns.GetHostEntry(pluginConfig.VCenterFQDN);
                    if (hostEntryPluginLocal?.AddressList != null)
                    {
                        // Only IPv4 addresses are kept. If the name resolves to IPv6 addresses
                        // only, VCenterAltIP and VCenterIP are left untouched and the result stays
                        // false.
                        var ips4 = hostEntryPluginLocal?.AddressList?.Where(addr => (addr.AddressFamily == AddressFamily.InterNetwork));
                        if (ips4 is not null && ips4.Any())
                        {
                            logger.Info($"Host IP '{ips4.First()}' resolved for '{pluginConfig.VCenterFQDN}'");
                            pluginConfig.VCenterAltIP = ips4?.Select(addr => addr.ToString())?.ToArray();
                            if (pluginConfig.VCenterIP != pluginConfig.VCenterAltIP[0])
                            {
                               pluginConfig.VCenterIP = pluginConfig.VCenterAltIP[0];
                               retVal = true;
                            }
                        }
                    }
                    else
                    {
                        logger.Warn($"vCenter IP address is not resolved for '{pluginConfig.VCenterFQDN}'");
                    }
                }
                catch (Exception e)
                {
                    logger.Error($"Failed to resolve vCenter IP address by FQDN '{pluginConfig.VCenterFQDN}'. Error ('{e.Message}')");
                }
            }

            return retVal;
        }
    }
}
