/*
 * Hosts the plugin service and sets up its platform before running it. Main waits briefly, then
 * passes DoPlatformConfiguration to a PlatformRunner as its configuration callback. That callback
 * stamps the build version and registers factories for certificate subject fields, the host's
 * network settings, the user store and authentication, and it binds two vCenter interface
 * providers. The network factory waits for an appliance management interface if needed, then
 * collects every IPv4, non-loopback unicast address on interfaces that are up. It prefers the
 * address matching the management interface and otherwise takes the first one found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using LanroLia.Common;
using LanroLia.Common.Appliance;
using LanroLia.Common.Authentication.Extenssions;
using LanroLia.Common.Authentication.Identity;
using LanroLia.Common.Authentication.Identity.Stores;
using LanroLia.Common.Configuration;
using LanroLia.Common.Security;
using LanroLia.Core;
using LanroLia.Platform.InterfaceProvider.vCenter;
using LanroLia.Utils;
using MiveRel.vCenterPlugin.Common;
using MiveRel.vCenterPlugin.Common.Appliance;
using MiveRel.vCenterPlugin.Setup.Rest;

namespace MiveRel.vCenterPlugin.Service
{
    /// <summary>
    /// Entry point type; everything it configures goes through the IPlatformConfiguration handed to
    /// the callback in Main.
    /// </summary>
    public class Program
    {
        #region Private constant fields

        /// <summary>
        ///     Specifies the name of application.
        /// </summary>
        private const string AppName = "MiveRel.vCenterPlugin.Service";

        /// <summary>
        ///     Specifies the parameter used with command line arguments to start application
        ///     as a service in command line (cmd).
        /// </summary>
        private const string RunAsServiceParameter = "--as-service";

        #endregion

        #region Private other methods

        /// <summary>
        ///     Creates all service dependencies instances.
        /// </summary>
        /// <param name="cfg"> The configuration object. </param>
        private static void DoPlatformConfiguration(IPlatformConfiguration cfg)
        {
            InitializeLog();
            // The platform reports the full version string from ApplicationInfoService as its
            // build version.
            cfg.BuildVersion = ApplicationInfoService.VersionFull;
            // Registers a factory that returns fixed subject fields for the local certificate
            // authority's certificate; the configuration argument is not used.
            cfg.RegisterService(cfgInst => new SSLCertificateParameters
            {
                CommonName = "MiveRel VSA Local CA",
                StateOrProvinceName = "Massachusetts",
                CountryName = "US",
                EmailAddress = "noreply@vendor.example",
                OrganizationName = "MiveRel Software Inc",
                OrganizationalUnitName = "MiveRel Software Inc",
            });

            // Registers the network settings factory. Any exception inside it is logged and the
            // factory returns null, so a failed scan yields no settings rather than a crash.
            cfg.RegisterService(cfgInst =>
            {
                var logger = LogManager.GetLogger("ApplianceConfiguring");
                try
                {
                    var mgmtInterface = ApplianceUtils.GetApplianceManagementInterface();
                    if (mgmtInterface == null)
                    {
                        logger.Warn("No management interface configured!");
                        // Polling budget: the loop runs at most 10 passes, 5 seconds apart, so the
                        // log announces 10 * 5 = 50 seconds.
                        var retryCounter = 10;
                        var sleepTimeSec = 5;

                        logger.Info(
                            $"Waiting for management interface became configured ... {retryCounter * sleepTimeSec} sec");
                        do
                        {
                            mgmtInterface = ApplianceUtils.GetApplianceManagementInterface();
                            // The sleep comes after each lookup, so even a successful lookup is
                            // followed by one 5-second pause before the break.
                            Thread.Sleep(TimeSpan.FromSeconds(sleepTimeSec));
                            if (mgmtInterface != null)
                            {
                                break;
                            }
                        } while (--retryCounter > 0);

                        if (mgmtInterface != null)
                        {
                            logger.Info(
                                "Management interface is configured now " +
                                $"'{mgmtInterface.Name} - {mgmtInterface.Ip}'");
                        }
                        else
                        {
                            logger.Warn("No configured management interface!");
                        }
                    }

                    NetworkSettings? selectedInterface = null;

                    logger.Info("Scanning available network interfaces ...");
                    var networkSettings = new List<NetworkSettings>();
                    // Where is lazy, so the Count() in the log below and the foreach each apply
                    // the Up filter to the captured interface array.
                    var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                        .Where(x => x.OperationalStatus is OperationalStatus.Up);

                    // Keyed by interface Id, or by Name when Id is null, so an interface with
                    // several empty addresses is listed once.
                    var unreadyInterfaces = new Dictionary<string, NetworkInterface>();
                    logger.Info($"'{interfaces?.Count() ?? 0}' IP interfaces found");

                    logger.Info("Detecting available IP addresses ...");

                    foreach (var netInterface in interfaces)
                    {
                        var ipProps = netInterface.GetIPProperties();
                        try
                        {
                            // The result is discarded; this call is only a probe. If it throws,
                            // the interface is treated as having no IPv4 support and skipped.
                            ipProps.GetIPv4Properties();
                        }
                        catch (Exception)
                        {
                            logger.Warn($"Unsupported interface: {netInterface.Name} : {netInterface.NetworkInterfaceType}");
                            continue;
                        }

                        logger.Info($"Lookup valid IP addresses for network interface '{netInterface.Name}'");

                        foreach (var addressInfo in ipProps.UnicastAddresses)
                        {
                            try
                            {
                                // Only IPv4 addresses pass. IPv6 and other families are logged and
                                // skipped, which keeps the later string match against the
                                // management IP IPv4-only.
                                if (addressInfo.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                                {
                                    logger.Warn("Interface " +
                                        $"'{addressInfo.Address} : {addressInfo.Address.AddressFamily}' " +
                                        "ignored as it belongs to unsupported network type.");
                                    continue;
                                }

                                if (IPAddress.IsLoopback(addressInfo.Address))
                                {
                                    logger.Warn($"Interface IP:'{addressInfo.Address}' " +
                                                $"ignored due to the Loopback type.");
                                    continue;
                                }

                                var strAddress = addressInfo?.Address?.ToString();

                                // An address that renders as empty marks its interface as unready
                                // instead of adding a settings entry.
                                if (string.IsNullOrEmpty(strAddress))
                                {
                                    logger.Warn($"Interface:'{addressInfo}' " +
                                                "ignored as its no valid IP address assigned.");
                                    if (!unreadyInterfaces.ContainsKey(netInterface.Id ?? netInterface.Name))
                                    {
                                        unreadyInterfaces.Add(netInterface.Id ?? netInterface.Name, netInterface);
                                    }

                                    continue;
                                }

                                logger.Info(
                                    $"Found valid IP address '{strAddress}' " +
                                    $"for network interface '{netInterface.Name}'");

                                // Mask, gateway and DNS fall back to the literal text "undefined"
                                // when absent, so only the IP address is sure to be real. The host
                                // name given here is replaced on Linux below.
                                networkSettings.Add(
                                    new NetworkSettings(
                                        "FN_host",
                                        strAddress,
                                        addressInfo?.IPv4Mask?.ToString() ?? "undefined",
                                        NetHelper.GetDefaultGateway(ipProps)?.Address?.ToString() ?? "undefined",
                                        NetHelper.GetDefaultDns(ipProps) ?? "undefined",
                                        false));
                            }
                            catch (Exception ex)
                            {
                                logger.Error(
                                    $"Failed to check the interface '{addressInfo.Address}'. Error ('{ex.Message}')");
                            }
                        }
                    }

                    if (unreadyInterfaces.Count > 0)
                    {
                        logger.Warn($"Found '{unreadyInterfaces.Count}' unready network interfaces:");
                        foreach (var iface in unreadyInterfaces.Values)
                        {
                            logger.Info($" - Name = {iface.Name}, ID = {iface.Id}");
                        }
                    }
                    else
                    {
                        logger.Info("No unready network interface detected");
                    }

                    logger.Info($"Found '{networkSettings.Count}' valid ('net non-loopback ipv4 UP') interfaces");
                    if (mgmtInterface?.Ip != null)
                    {
                        var manIp = mgmtInterface.Ip.ToString();
                        selectedInterface = networkSettings.FirstOrDefault(
                            net => !string.IsNullOrEmpty(net.IpAddress) && net.IpAddress == manIp);
                    }

                    if (selectedInterface == null)
                    {
                        logger.Info(
                            "No MiveRel Appliance management interface detected! " +
                            "The default available interface selected for the plugin setup " +
                            $"endpoint '{networkSettings.FirstOrDefault()?.IpAddress ?? "none"}'");
                        // Fallback is the first collected address in enumeration order, or null
                        // when none was found.
                        selectedInterface = networkSettings?.FirstOrDefault();
                    }
                    else
                    {
                        logger.Info(
                            "MiveRel Appliance management interface is detected " +
                            $"'{selectedInterface.IpAddress}'");
                    }

                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    {
                        // On Linux the host name comes from the hostname file's raw text and is
                        // used in place of the per-address name.
                        var hostname = File.ReadAllText("/etc/hostname");

                        // Both IP and mask are empty only when nothing was selected, because
                        // collected entries always carry an IP. In that case the two-argument
                        // constructor is used with true.
                        if (string.IsNullOrEmpty(selectedInterface?.IpAddress)
                            && string.IsNullOrEmpty(selectedInterface?.SubnetMask))
                        {
                            return new NetworkSettings(
                                hostname,
                                true);
                        }

                        return new NetworkSettings(
                            hostname,
                            selectedInterface?.IpAddress,
                            selectedInterface?.SubnetMask,
                            selectedInterface?.DefaultGateway,
                            selectedInterface?.DNSServer,
                            false);
                    }
                    else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        // On Windows the selected entry is returned unchanged, including its fixed
                        // host name, or null.
                        return selectedInterface;
                    }
                }
                catch (Exception e)
                {
                    logger?.Error($"Failed to configure network settings! Error ('{e.Message}')");
                    logger?.Debug($"{e.StackTrace}'");
                }

                // Reached on platforms other than Linux and Windows, or after an exception.
                return null;
            });

            // The certificate store path is chosen by OS; every non-Linux platform gets the fixed
            // Windows drive path.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                OpenSSLHelper.SetCertificateStorePath("/opt/miverel/miverel-san-and-nas-console/");
            }
            else
            {
                OpenSSLHelper.SetCertificateStorePath(@"E:\cert_store");
            }

            cfg.PlatformComponents.Bind<VCenterInterfaceProvider>();
            cfg.PlatformComponents.Bind<VCenterSetupInterfaceProvider>();

            // Each resolution of IPlatformUserStore through this factory builds a new
            // UserRuntimeStore.
            cfg.RegisterService<IPlatformUserStore>(cfgInst => new UserRuntimeStore());
            cfg.UsePlatformDependentAuthentication();
        }

        /// <summary>
        ///     Initializes the instance of class PlatformLog used to log messages based off NLog.
        /// </summary>
        private static void InitializeLog()
        {
        }

        /// <summary>
        ///     Reserved for configuring sensitive data logging for the given targets.
        /// </summary>
        /// <param name="targetNames"> Array of target names. </param>
        private static void ConfigureSensitiveDataLogging(params string[] targetNames)
        {
            if (targetNames?.Length > 0)
            {
            }
        }

        #endregion

        /// <summary>
        /// Exit code 0 is set only when runner.Run returns normally; any exception from setup or
        /// Run is printed to the console and gives exit code 1.
        /// </summary>
        public static void Main(string[] args)
        {
            try
            {
                // Workaround to wait until crispy agent started
                // before to start plugin itself
                Task.Delay(5000).Wait();

                // DoPlatformConfiguration runs inside the runner's callback, so registrations
                // happen under the runner's control and not before Run is called.
                var runner = new PlatformRunner();
                runner.Run(
                    AppName,
                    args,
                    config => { DoPlatformConfiguration(config); });
                Environment.ExitCode = 0;
            }
            catch (Exception e)
            {
                Console.WriteLine($"Failed to start {AppName}. Error ('{e.Message ?? string.Empty}')");
                Environment.ExitCode = 1;
            }
        }
    }
}
