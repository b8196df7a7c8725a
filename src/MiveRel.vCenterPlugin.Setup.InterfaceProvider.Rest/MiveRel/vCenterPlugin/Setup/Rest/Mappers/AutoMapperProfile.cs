/*
 * AutoMapper profile registered by the setup web service. It maps vCenter extension info to
 * PluginRegistrationInfo and appliance settings to bind settings by matching member names.
 */
using AutoMapper;


using MiveRel.vCenter.Utils.Models;
using MiveRel.vCenterPlugin.Setup.Rest.Models;

namespace MiveRel.vCenterPlugin.Setup.Rest.Mappers
{
    public sealed class AutoMapperProfile : Profile
    {
        public AutoMapperProfile()
        {
            MapEnums();
            CreateMap<VCenterExtensionInfo, PluginRegistrationInfo>();
            CreateMap<PluginApplianceSettings, VCenterApplianceBindSettings>();
        }
        private void MapEnums()
        {
        }
    }
}
