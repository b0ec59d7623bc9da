// Stand-in for Volo.Abp.AutoMapper and Volo.Abp.ObjectMapping (not served): one AutoMapper
// configuration from the modules' profiles, behind IObjectMapper and IObjectMapper<TContext>.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using AutoMapper;
using AutoMapper.Internal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Modularity;
using Volo.Abp.ObjectMapping;

namespace Volo.Abp.ObjectMapping
{
    public interface IObjectMapper
    {
        TDestination Map<TSource, TDestination>(TSource source);
        TDestination Map<TSource, TDestination>(TSource source, TDestination destination);
    }

    public interface IObjectMapper<TContext> : IObjectMapper { }
}

namespace Volo.Abp.AutoMapper
{
    public class AbpAutoMapperOptions
    {
        internal List<(Type Module, bool Validate)> Maps { get; } = new();

        public void AddMaps<TModule>(bool validate = false) => Maps.Add((typeof(TModule), validate));
    }

    public class AutoMapperObjectMapper : IObjectMapper
    {
        private readonly IMapper _mapper;

        public AutoMapperObjectMapper(IMapper mapper) => _mapper = mapper;

        public TDestination Map<TSource, TDestination>(TSource source) => _mapper.Map<TSource, TDestination>(source);

        public TDestination Map<TSource, TDestination>(TSource source, TDestination destination) => _mapper.Map(source, destination);
    }

    public class AutoMapperObjectMapper<TContext> : AutoMapperObjectMapper, IObjectMapper<TContext>
    {
        public AutoMapperObjectMapper(IMapper mapper) : base(mapper) { }
    }

    public class AbpAutoMapperModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddSingleton<IMapper>(sp =>
            {
                var options = sp.GetRequiredService<IOptions<AbpAutoMapperOptions>>().Value;
                var configuration = new MapperConfiguration(cfg =>
                {
                    foreach (var map in options.Maps) cfg.AddMaps(map.Module.Assembly);
                    // An input never writes an entity's key or its child collections unless it has them.
                    cfg.Internal().ForAllMaps((typeMap, expression) =>
                    {
                        if (!typeof(IEntity).IsAssignableFrom(typeMap.DestinationType)) return;
                        foreach (var property in typeMap.DestinationType.GetProperties())
                        {
                            if ((property.Name == nameof(IEntity<int>.Id) || IsEntityCollection(property.PropertyType)) &&
                                !typeMap.PropertyMaps.Any(pm => pm.DestinationName == property.Name && pm.IsMapped))
                                expression.ForMember(property.Name, o => o.Ignore());
                        }
                    });
                });
                // Once any module asks for validation, the whole configuration is checked,
                // including profiles from modules that did not ask. ABP checks only the profiles
                // of modules added with validate set to true.
                if (options.Maps.Any(m => m.Validate)) configuration.AssertConfigurationIsValid();
                return configuration.CreateMapper();
            });
            context.Services.AddSingleton<IObjectMapper, AutoMapperObjectMapper>();
        }

        private static bool IsEntityCollection(Type type) =>
            type.IsGenericType && type.GetGenericArguments().Any(a => typeof(IEntity).IsAssignableFrom(a));
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpAutoMapperServiceCollectionExtensions
    {
        public static IServiceCollection AddAutoMapperObjectMapper<TContext>(this IServiceCollection services) =>
            services.AddSingleton<IObjectMapper<TContext>, Volo.Abp.AutoMapper.AutoMapperObjectMapper<TContext>>();
    }
}

namespace AutoMapper
{
    public static class AbpAutoMapperExpressionExtensions
    {
        public static IMappingExpression<TSource, TDestination> Ignore<TSource, TDestination, TMember>(
            this IMappingExpression<TSource, TDestination> mappingExpression, Expression<Func<TDestination, TMember>> destinationMember) =>
            mappingExpression.ForMember(destinationMember, o => o.Ignore());
    }
}
