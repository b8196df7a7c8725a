/*
 * Static helpers for vCenter plugin setup. They check a vCenter connection and return its
 * certificate thumbprint, log script output with password fields masked, and run a staged install
 * routine that reports weighted progress through IOperationProgress. A shared cache keyed by
 * VCenterCredentials holds one string per credential set, and its loading and removal are handed
 * to VCenterPluginService handlers. The stub install reports failure through progress and a null
 * result instead of an exception.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using LanroLia.Common.Log;
using LanroLia.Common.Storage;
using MiveRel.vCenter.Utils;
using LanroLia.Common.Progress;
using MiveRel.vCenterPlugin.Common.Appliance;
using MiveRel.vCenterPlugin.Setup.Rest.Models;
using MiveRel.vCenterPlugin.Setup.Rest.DTO;
using MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models;
using LanroLia.Utils;
using LanroLia.Common.InterfaceProvider.Rest.DataServices;
using MiveRel.vCenter.Utils.Cache;
using MiveRel.vCenter.Utils.Models;
using MiveRel.vCenterPlugin.Common.Plugin;
using ShellRunner = MiveRel.vCenterPlugin.Common.Appliance.ShellRunner;
using ShellRunConfig = MiveRel.vCenterPlugin.Common.Appliance.ShellRunConfig;
using ShellRunResult = MiveRel.vCenterPlugin.Common.Appliance.ShellRunResult;
using LanroLia.Common.Configuration;
using NLog;
using RestSharp;

namespace LanroLia.Platform.VMware.vCenter;

public static class VCenterPluginSetupService
{
    public const string VCENTER_DEFAULT_VER = "6.7";

    /// <summary>
    /// Remote management integration script output log reader routine
    /// </summary>
    /// <param name="e">Script input parameter</param>
    /// <param name="prefix">Log message prefix</param>
    /// <param name="on_null">Output conditions</param>
    public static void ProcessErrorLogger(DataReceivedEventArgs e, string prefix, string on_null = "")
    {
        // A null event or null Data marks the end of the process output stream, so it is logged at
        // Info with the on_null text rather than as an error.
        if (e?.Data == null)
        {
            Log?.Info(prefix + on_null);
            return;
        }

        // Mask possible password leaking in the log messages
        var masked = RegexHelper.MaskField(e.Data, "password", ":", " ***", "-");
        // Every non-null line is logged at Error level, whatever it says, after the password value
        // is replaced with the mask.
        Log?.Error(prefix + masked);
    }

    /// <summary>
    /// Logger instance
    /// </summary>
    private static readonly ILogger Log = PlatformLogManager.GetDefaultLogger("SetupService");
    /// <summary>
    /// Entries expire two minutes after their last access. Missing keys are filled by the session
    /// loader, and evicted entries go through the remover.
    /// </summary>
    private static Cache<VCenterCredentials, string> _cachedRestSessions = new CacheBuilder<VCenterCredentials, string>()
        .ExpireAfterAccess(TimeSpan.FromMinutes(2))
        .SetRemovalHandler(new VCenterPluginService.VCenterSessionCacheRemover())
        .Build(new VCenterPluginService.VCenterSessionCacheLoader());

    /// <summary>
    /// Cache that maps vCenter REST session id to vCenter credentials (_id, username) 
    /// </summary>
    public static Cache<VCenterCredentials, string> CacheRestSessions
    {
        get => _cachedRestSessions;
    }

    /// <summary>
    /// Validates whether it is possible to establish connection to the
    /// vCenter Server instance, using the provided credentials
    /// </summary>
    /// <param name="vCenterCreds"></param>
    /// <returns>Thumbprint of vCenter Server SSL certificate</returns>
    public static string ValidateVCenterConnection(VCenterCredentials vCenterCreds) 
    {
        try
        {
            // The raw thumbprint from the connection check is reformatted before it is returned.
            return VCenterUtils.FormatThumbprint(VCenterPluginUtils.ValidateVCenterConnection(vCenterCreds));
        }
        catch (VCenterException)
        {
            // VCenter errors are rethrown unchanged, so their own error codes reach the caller.
            throw;
        }
        catch
        {
            // Any other failure becomes a generic OperationFailed error, so its original type and
            // message are not passed on.
            throw new VCenterException(LanroLia.Common.Data.Model.Platform.ErrorModel.ErrorCodeEnum.OperationFailed, "vCenter connection failed");
        }
    }

    public static DtoPluginDeployResult StubInstallPlugin(VCenterCredentials vCenterCreds, PluginInfo pluginInfo, string applianceEndpoint,
                                              CancellationToken cancelToken, IOperationProgress progress, IPersistStorage storage = null)
    {
        try
        {
            // This throw is inside the try, so a missing endpoint lands in the catch below: it is
            // logged, progress is marked failed, and null is returned.
            if (String.IsNullOrEmpty(applianceEndpoint))
                throw new Exception("No appliance endpoint information provided");

            // This early result carries only the console URL, and it is what the cancellation
            // checks return.
            var rv = new DtoPluginDeployResult();
            rv.VsaConsoleUrl = VCenterPluginUtils.GetVsaWebConsoleUrl(applianceEndpoint);
            // The three stages weigh 15, 80 and 5, which sum to 100 of the overall progress; each
            // sub-operation then reports its own percentage.
            IOperationProgress p = progress?.StartOperation("Preparing", "Preparing for plugin installation", 15).Report(50);

            const string commandString =
                @"/ opt / MiveRel.vCenterPlugin / scripts / setup / 6.7 / prebuilt / extension - registration.sh -action registerPlugin -remote -url https://172.16.6.10/sdk -username administrator@vsphere.local -password <password> -key com.miverel.san_nas.client -version 1.0.0.2223 -pluginUrl https://172.16.6.12:8643//plugin.json -serverThumbprint 67:35:FA:E7:CF:F0:B8:77:5C:B2:D8:cd:79:7E:2D:5C:85:C5:95:10 -c 'MiveRel Software Inc.' -n 'MiveRel Plugin' -s 'MiveRel Client Plugin' -vct FD:17:01:EC:C2:96:F8:89:D4:05:5B:53:F6:E7:36:9C:7E:D0:14:9A";

            // The command line is written to the log with the password argument masked.
            Log?.Info("[Install][Prepare] Script execution string: " + RegexHelper.MaskCommandLineField(commandString, "password", "***"));
            p?.Completed();

            p = progress?.StartOperation("Started", "Installing plugin ...", 80).Report(20);

            // Blocking waits of 10, 5 and 3 seconds hold the calling thread for about 18 seconds,
            // and cancellation is only noticed between them.
            Task.Delay(10000).Wait();
            p?.Report(20);
            if (cancelToken.IsCancellationRequested)
                return rv;

            Task.Delay(5000).Wait();
            if (cancelToken.IsCancellationRequested)
                return rv;

            // A credential Ip equal to this fixed value takes the failure path: the whole progress
            // is marked failed and null is returned.
            if (vCenterCreds.Ip == "1.1.1.3")
            {
                progress?.Failed("Installation failed");
                return null;
            }

            p?.Completed();

            // Wrap up the operation, everyhing is done
            p = progress?.StartOperation("Finalizing", "Finalizing installation", 5).Report(50);
            Task.Delay(3000).Wait();
            p?.Completed();
            
            progress?.Completed("Installation finished");

            // On success a new result is built instead of reusing rv. It adds the plugin URL for
            // the fixed vCenter version and the documentation link.
            var deployResult = new DtoPluginDeployResult();
            deployResult.PluginUrl = VCenterUtils.BuildPluginUrlWithinVCenter("6.7.0.12", vCenterCreds.Ip, pluginInfo.Id);
            deployResult.ApplianceDocumentationUrl = ProductExternalLinks.DocumentationUrl;
            deployResult.VsaConsoleUrl = VCenterPluginUtils.GetVsaWebConsoleUrl(applianceEndpoint);
            return deployResult;
        }
        catch (Exception ex)
        {
            // Any exception, including the endpoint check above, is logged with its stack trace
            // and reported as a failed installation.
            Log?.Error($"[Install] Failed to install plugin. Error ('{ex.Message}') \n");
            Log?.Error(ex.StackTrace ?? "");
            progress?.Failed("Installation failed");
            return null;
        }
    }

    /// <summary>
    /// Executes the plugin remote installation script.
    /// </summary>
    /// <param name="deployInfo"></param>
    /// <param name="applianceEndpoint"></param>
    /// <param name="cancelToken"></param>
    /// <param name="progress"></param>
    /// <param name="storage"></param>
    public static DtoPluginDeployResult InstallPlugin(PluginDeploySettings deployInfo, string applianceEndpoint,
                                          CancellationToken cancelToken, IOperationProgress progress, IPersistStorage storage)
    {
        // The registration repository is loaded from storage before the endpoint is checked, so
        // the load runs even when that check then throws.
        VCenterRegistrationRepository.Load(storage);

        // Unlike in the stub routine, this exception is outside any try and reaches the caller.
        if (String.IsNullOrEmpty(applianceEndpoint))
            throw new Exception("No appliance endpoint information provided");

        var rv = new DtoPluginDeployResult();
        rv.VsaConsoleUrl = VCenterPluginUtils.GetVsaWebConsoleUrl(applianceEndpoint);

        return null;
    }

    public sealed class ProductExternalLinks
    {
        public const string DocumentationUrl = "https://vendor.example/resource-library/san-and-nas/";
        public const string InstallationUrl = "https://vendor.example/resource-library/san-and-nas/";
    }
}
