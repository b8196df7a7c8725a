/*
 * Stores the vCenter plugin registration in the platform's persistent storage and converts between
 * the stored registration record and the VCenterPluginConfiguration object that callers work with.
 * BindToPlatform finds the storage service and creates the provider. GetConfiguration reads,
 * SaveConfiguration writes and RemoveConfiguration deletes, each passing the same storage instance
 * to VCenterRegistrationRepository. Saving runs host resolution first. As a result, the stored
 * record gains a derived host name or IPv4 addresses, and a vCenter given by name is stored with a
 * resolved IP in its place.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using NLog;
using LanroLia.Common;
using LanroLia.Common.Log;
using LanroLia.Common.Services;
using LanroLia.Common.Storage;
using MiveRel.vCenter.Utils;
using MiveRel.vCenter.Utils.DTO;

namespace MiveRel.vCenterPlugin.Common.Plugin
{
    public sealed class VCenterPluginConfigurationProvider
    {
        private static readonly ILogger Log = PlatformLogManager.GetDefaultLogger("Plugin.Config");
        private IPersistStorage _db;

        public VCenterPluginConfigurationProvider(IPersistStorage storage)
        {
            _db = storage;
        }

        /// <summary>
        /// Returns null when nothing has been stored. Otherwise it builds a fresh object whose
        /// VCenter.Host is the stored VCenterIP. The derived FQDN and alternate IPs are only logged
        /// here and are not copied into the result.
        /// </summary>
        public VCenterPluginConfiguration GetConfiguration()
        {
            var config = VCenterRegistrationRepository.Load(_db);
            if (config == null)
                return null;

            Log.Info($"Read plugin configuration: " +
                     $"ip:'{config.PluginIP}', url:'{config.PluginEndpoint}', thumb:'{config.PluginThumbprint}', ver:'{config.PluginVersion}'" +
                     $"vCenter:'{config.VCenterIP}', vcener_user:'{config.VCenterLogin}', vsa_ver:'{config.VsaVersion}'" +
                     $"fqdn:'{config.VCenterFQDN ?? "undefined"}', alt_ip:'{string.Join(',', config.VCenterAltIP ?? []) ?? "undefined"}'");

            VCenterPluginConfiguration result = new VCenterPluginConfiguration
            {
                VsaVersion = config.VsaVersion,
                PluginThumbprint = config.PluginThumbprint,
                PluginEndpoint = config.PluginEndpoint,
                PluginIP = config.PluginIP,
                PluginVersion = config.PluginVersion,
                VCenter = new MiveRel.vCenter.Utils.VCenterConfiguration
                {
                    GUID = config.VCenterGUID,
                    Host = config.VCenterIP,
                    CertThumbprint = config.VCenterThumbprint,
                    Version = config.VCenterVersion,
                    Authentication = new MiveRel.vCenter.Utils.VCenterConfiguration.VCenterAuth
                    {
                        Pwd = config.VCenterPassword,
                        User = config.VCenterLogin
                    }
                }
            };
            // A missing appliance section is replaced with an empty one. Callers, including a
            // later SaveConfiguration that reads its fields, can then use Appliance without a null
            // check.
            if (config.Appliance != null)
            {
                result.Appliance = new VCenterPluginApplianceConfiguration
                {
                    ApplianceCertThumbprint = config.Appliance.ApplianceCertThumbprint,
                    ApplianceIP = config.Appliance.ApplianceIP,
                    ApplianceName = config.Appliance.ApplianceName,
                    ApplianceUid = config.Appliance.ApplianceUid,
                    ApplianceVersion = config.Appliance.ApplianceVersion,
                };
            }
            else
            {
                Log.Warn("Plugin appliance is not configured!");
                result.Appliance = new VCenterPluginApplianceConfiguration();
            }

            return result;
        }

        /// <summary>
        /// Builds a new record from scratch rather than editing the stored one, so the host name
        /// and alternate IPs come only from the resolver call below. Appliance, VCenter and
        /// VCenter.Authentication must be non-null, because their members are read directly.
        /// </summary>
        public bool SaveConfiguration(VCenterPluginConfiguration pluginConfig)
        {
            var obj = new DtoPluginRegistrationInfo
            {
                Appliance = new DtoPluginApplianceRegistrationInfo
                {
                    ApplianceCertThumbprint = pluginConfig.Appliance.ApplianceCertThumbprint,
                    ApplianceIP = pluginConfig.Appliance.ApplianceIP,
                    ApplianceName = pluginConfig.Appliance.ApplianceName,
                    ApplianceUid = pluginConfig.Appliance.ApplianceUid,
                    ApplianceVersion = pluginConfig.Appliance.ApplianceVersion
                },
                PluginEndpoint = pluginConfig.PluginEndpoint,
                PluginIP = pluginConfig.PluginIP,
                PluginThumbprint = pluginConfig.PluginThumbprint,
                PluginVersion = pluginConfig.PluginVersion,
                VsaVersion = pluginConfig.VsaVersion,
                VCenterVersion = pluginConfig.VCenter.Version,
                VCenterGUID = pluginConfig.VCenter.GUID,
                VCenterIP = pluginConfig.VCenter.Host,
                VCenterLogin = pluginConfig.VCenter.Authentication.User,
                VCenterPassword = pluginConfig.VCenter.Authentication.Pwd,
                VCenterThumbprint = pluginConfig.VCenter.CertThumbprint
            };

            // Changes obj in place and may replace VCenterIP with a resolved IPv4 address. Its
            // bool result is not checked, so the record is saved even when resolution fails, with
            // VCenterIP left as given.
            VCenterHostResolver.PatchVCenterHostConfiguration(obj);
            
            Log.Info($"Update plugin configuration: " +
                     $"ip:'{obj.PluginIP}', url:'{obj.PluginEndpoint}', thumb:'{obj.PluginThumbprint}', ver:'{obj.PluginVersion}'" +
                     $"vCenter:'{obj.VCenterIP}', vcener_user:'{obj.VCenterLogin}', vsa_ver:'{obj.VsaVersion}'");

            // The repository's result is passed straight back, so the caller's success flag
            // reflects only the storage write.
            return VCenterRegistrationRepository.Save(obj, _db);
        }

        public bool RemoveConfiguration() => VCenterRegistrationRepository.Remove(_db);

        public static VCenterPluginConfigurationProvider BindToPlatform(IPlatform platform)
        {
            // If the platform is null, has no IPersistService, or that service has no storage, the
            // chain yields null and an exception is thrown. A provider is therefore never created
            // without storage.
            var persistStorage = platform?.Services.GetService<IPersistService>()?.Storage;
            if (persistStorage == null)
                throw new Exception("No persist storage found in platform.");

            return new VCenterPluginConfigurationProvider(persistStorage);
        }
    }
}
