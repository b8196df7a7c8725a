/*
 * Defines the AutoMapper mappings that WebServiceConfigurator.ConfigureModelMappers registers. It
 * maps task DTOs to task models, and maps the REST layer's datastore and datastore-create models
 * to their vCenter utility DTOs.
 */
using AutoMapper;
using LanroLia.Common.Data.Model.Platform;
using LanroLia.Common.DTO;
using LanroLia.Utils.Extensions;

namespace LanroLia.Platform.InterfaceProvider.vCenter.Mappers
{
    /// <summary>
    /// AutoMapper profile.
    /// </summary>
    public sealed class AutoMapperProfile : Profile
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AutoMapperProfile"/> class.
        /// </summary>
        public AutoMapperProfile()
        {
            MapEnums();

            this.CreateMap<DtoTask, TaskModel>()
                .IgnoreMember<DtoTask, TaskModel, TaskResultModel>(m => m.Result);

            this.CreateMap<MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models.DatastoreCreateConfig, MiveRel.vCenter.Utils.DTO.DtoDatastoreCreateConfig>();

            // Id on the source becomes Uid on the destination. Other members map by matching
            // names, as AutoMapper does by default.
            this.CreateMap<MiveRel.vCenterPlugin.InterfaceProvider.Rest.Models.Datastore, MiveRel.vCenter.Utils.DTO.DtoDatastore>()
                .ForMember(dst => dst.Uid, opts => opts.MapFrom(src => src.Id));
        }

        private void MapEnums()
        {
        }
    }
}
