/*
 * Maps vCenter extension server entries to appliance models and back into an extension server type
 * string. It also formats appliances, bind settings and server entries as single-line or
 * multi-line log text. For an API session it reads the vCenter version and instance UUID, falling
 * back to a default value or null instead of failing. ToAppliance and GetApplianceTypeValue are a
 * pair: one parses the type value that the other builds.
 */
using LanroLia.Common.Log;
using MiveRel.vCenter.Utils.Appliance;
using MiveRel.vCenter.Utils.Models;
using MiveRel.vCenter.Utils.Sessions;
using VMware.Vim;

namespace MiveRel.vCenter.Utils.Extensions;

public static class VCenterExtensions
{
    private static readonly NLog.ILogger Log = PlatformLogManager.GetDefaultLogger("VCenter");

    #region APPLIANCE

    /// <summary>
    /// Appliance registered as the extension server item
    /// </summary>
    public static VCenterApplianceInfo ToAppliance(this ExtensionServerInfo srv)
    {
        // The extension server Type string carries the appliance UID, name and version;
        // ParseApplianceTypeValue reverses ToApplianceTypeValue below.
        var applianceType = VCenterApplianceType.ParseApplianceTypeValue(srv.Type);

        return new VCenterApplianceInfo
        {
            Url = srv.Url,
            Ip = Uri.TryCreate(srv.Url, UriKind.Absolute, out var url) ? url.Host : null,
            CertThumbprint = srv.ServerThumbprint,
            Uid = applianceType.ApplianceUID,
            Name = applianceType.ApplianceName,
            Version = applianceType.ApplianceVersion,
            State = ApplianceState.READY
        };
    }

    /// <summary>
    /// Extension server item type value of the appliance
    /// </summary>
    public static string GetApplianceTypeValue(this VCenterApplianceBindSettings settings) =>
        new VCenterApplianceType
        {
            ApplianceUID = settings.Uid,
            ApplianceName = settings.Name,
            ApplianceVersion = settings.Version,
            ApplianceIp = settings.Ip
        }.ToApplianceTypeValue();

    #endregion

    #region LOG_MESSAGES

    /// <summary>
    /// Single-line form used inside the bracketed lists below; null fields print as empty quotes.
    /// </summary>
    public static string ToLogMessage(this VCenterApplianceInfo info) =>
        $"uid:'{info.Uid}', name:'{info.Name}', ip:'{info.Ip}', url:'{info.Url}', " +
        $"ver:'{info.Version}', thumb:'{info.CertThumbprint}'";

    public static string ToLogMessage(this VCenterApplianceBindSettings settings) =>
        $"uid:'{settings.Uid}', name:'{settings.Name}', ip:'{settings.Ip}', url:'{settings.Url}', " +
        $"ver:'{settings.Version}', thumb:'{settings.CertThumbprint}'";

    public static string ToLogMessage(this ExtensionServerInfo srv) =>
        $"type:'{srv.Type}', url:'{srv.Url}', thumb:'{srv.ServerThumbprint}'";

    /// <summary>
    /// The method group resolves to the single-item overload for the same element type, so each
    /// item is formatted as shown above.
    /// </summary>
    public static string ToLogMessage(this IEnumerable<VCenterApplianceInfo> items) =>
        JoinLogMessages(items, ToLogMessage);

    public static string ToLogMessage(this IEnumerable<VCenterApplianceBindSettings> items) =>
        JoinLogMessages(items, ToLogMessage);

    public static string ToLogMessage(this IEnumerable<ExtensionServerInfo> items) =>
        JoinLogMessages(items, ToLogMessage);

    /// <summary>
    /// A null sequence gives "none". An empty one gives an empty string. Two items give "[a]" and
    /// "[b]" on separate lines, using Environment.NewLine as the separator.
    /// </summary>
    private static string JoinLogMessages<T>(IEnumerable<T> items, Func<T, string> toLogMessage) =>
        items == null
            ? "none"
            : string.Join(Environment.NewLine, items.Select(t => "[" + toLogMessage(t) + "]"));

    #endregion

    #region SESSION

    /// <summary>
    /// vCenter version of the session or the default one when not available
    /// </summary>
    public static string GetVCenterVersion(this VCenterApiSession session, string defaultVersion)
    {
        // A null info object and a missing version both lead to the default. For example, a
        // version of "" returns defaultVersion and logs a warning.
        var version = VCenterUtils.GetVCenterInfo(session)?.Version;
        if (string.IsNullOrEmpty(version))
        {
            Log.Warn($"No vCenter version available. Default version '{defaultVersion}' is used");
            return defaultVersion;
        }

        return version;
    }

    /// <summary>
    /// vCenter instance UUID of the session or null when not available
    /// </summary>
    public static string TryGetVCenterGuid(this VCenterApiSession session)
    {
        // Unlike GetVCenterVersion, any exception while reading the UUID is swallowed: a warning
        // is logged and null is returned, so callers must handle null.
        try
        {
            return VCenterUtils.GetVCenterGUID(session.Api);
        }
        catch (Exception e)
        {
            Log.Warn($"Failed to get vCenter instance UUID. Error ('{e.Message}')");
            return null;
        }
    }

    #endregion
}
