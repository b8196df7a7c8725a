/*
 * Builds one shared AutoMapper instance from AutoMapperProfile the first time Mapper is read,
 * using Lazy's default thread-safe initialization.
 */
namespace MiveRel.vCenterPlugin.Common.Mappers
{
    using System;
    using AutoMapper;

    public static class Mapping
    {
        public static IMapper Mapper => Lazy.Value;

        private static readonly Lazy<IMapper> Lazy =
            new Lazy<IMapper>(() => new MapperConfiguration(cfg => { cfg.AddProfile<AutoMapperProfile>(); }).
                                    CreateMapper());
    }
}
