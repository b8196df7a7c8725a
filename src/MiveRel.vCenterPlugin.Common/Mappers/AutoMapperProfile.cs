/*
 * Defines the AutoMapper conversions between deploy settings, extension and appliance bind
 * settings, registration DTOs and the deploy result. Only members whose names differ, or whose
 * values are computed, are configured explicitly. AutoMapper matches the remaining members by
 * name.
 */
using System;
using LanroLia.Utils.Extensions;
using AutoMapper;
using MiveRel.vCenter.Utils.DTO;
using MiveRel.vCenter.Utils.Models;
using MiveRel.vCenterPlugin.Common.Plugin;
using MiveRel.vCenterPlugin.Common.Plugin.Models;

namespace MiveRel.vCenterPlugin.Common.Mappers;

internal sealed class AutoMapperProfile : Profile
{
    public AutoMapperProfile()
    {
        // The plugin-side thumbprint and manifest URL are renamed here. Appliances is left unset
        // by this map, so callers must fill it themselves.
        this.CreateMap<VCenterPluginDeploySettings, VCenterExtensionDeploySettings>()
            .ForMember(dst => dst.CertThumbprint, opts => opts.MapFrom(src => src.PluginCertThumbprint))
            .ForMember(dst => dst.PluginUrl, opts => opts.MapFrom(src => src.PluginManifestUrl))
            .IgnoreMember(t => t.Appliances);

        this.CreateMap<VCenterPluginDeploySettings, VCenterApplianceBindSettings>()
            .ForMember(dst => dst.CertThumbprint, opts => opts.MapFrom(src => src.ApplianceCertThumbprint))
            .ForMember(dst => dst.Url, opts => opts.MapFrom(src => src.ApplianceUrl))
            .ForMember(dst => dst.Uid, opts => opts.MapFrom(src => src.ApplianceUid))
            .ForMember(dst => dst.Name, opts => opts.MapFrom(src => src.ApplianceName))
            .ForMember(dst => dst.Ip, opts => opts.MapFrom(src => new Uri(src.ApplianceUrl).Host));

        // PluginIP is parsed from PluginUrl the same way, so a bad PluginUrl fails the mapping.
        this.CreateMap<VCenterExtensionDeploySettings, DtoPluginRegistrationInfo>()
            .ForMember(dst => dst.PluginEndpoint, opts => opts.MapFrom(src => src.PluginUrl))
            .ForMember(dst => dst.PluginIP, opts => opts.MapFrom(src => new Uri(src.PluginUrl).Host))
            .ForMember(dst => dst.PluginThumbprint, opts => opts.MapFrom(src => src.CertThumbprint))
            .ForMember(dst => dst.PluginVersion, opts => opts.MapFrom(src => src.Version));

        // Only the vCenter thumbprint needs renaming. All other result members come from
        // same-named properties.
        this.CreateMap<DtoPluginRegistrationInfo, VCenterPluginDeployResult>()
            .ForMember(dst => dst.VCenterCertThumbprint, opts => opts.MapFrom(src => src.VCenterThumbprint));

        // Unlike the extension-settings map, PluginIP is copied from PluginIp instead of being
        // parsed from the manifest URL, and VCenterThumbprint comes from Vct.
        this.CreateMap<VCenterPluginDeploySettings, DtoPluginRegistrationInfo>()
            .ForMember(dst => dst.PluginThumbprint, opts => opts.MapFrom(src => src.PluginCertThumbprint))
            .ForMember(dst => dst.PluginEndpoint, opts => opts.MapFrom(src => src.PluginManifestUrl))
            .ForMember(dst => dst.PluginIP, opts => opts.MapFrom(src => src.PluginIp))
            .ForMember(dst => dst.PluginVersion, opts => opts.MapFrom(src => src.Version))
            .ForMember(dst => dst.VCenterThumbprint, opts => opts.MapFrom(src => src.Vct));

        // ApplianceVersion reuses the same Version that the plugin maps use.
        this.CreateMap<VCenterPluginDeploySettings, DtoPluginApplianceRegistrationInfo>()
            .ForMember(dst => dst.ApplianceIP, opts => opts.MapFrom(src => new Uri(src.ApplianceUrl).Host))
            .ForMember(dst => dst.ApplianceUid, opts => opts.MapFrom(src => src.ApplianceUid))
            .ForMember(dst => dst.ApplianceCertThumbprint, opts => opts.MapFrom(src => src.ApplianceCertThumbprint))
            .ForMember(dst => dst.ApplianceName, opts => opts.MapFrom(src => src.ApplianceName))
            .ForMember(dst => dst.ApplianceVersion, opts => opts.MapFrom(src => src.Version));

        // No member is configured here, so every member is matched by name only.
        this.CreateMap<VCenterPluginApplianceConfiguration, DtoPluginApplianceRegistrationInfo>();
    }
}
