// Stand-in for Volo.Abp.Ddd.Application (not served): the application service bases, their
// interfaces and DTO bases, with the members this module calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application.Dtos;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Linq;
using Volo.Abp.Modularity;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Users;

namespace Volo.Abp.Application
{
    public class AbpDddApplicationModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddMemoryCache();
            context.Services.AddSingleton(typeof(IDistributedCache<>), typeof(DistributedCache<>));
        }

        public override void PostConfigureServices(ServiceConfigurationContext context)
        {
            var services = context.Services;
            foreach (var (descriptor, index) in services.Select((d, i) => (d, i)).ToList())
            {
                var type = descriptor.ImplementationType;
                if (type == null) continue;
                // ABP fills an app service's helpers by property injection, which the plain
                // container lacks: the factory hands the lazy provider in.
                if (typeof(Services.ApplicationService).IsAssignableFrom(type))
                {
                    services[index] = new ServiceDescriptor(descriptor.ServiceType, sp =>
                    {
                        var service = (Services.ApplicationService)ActivatorUtilities.CreateInstance(sp, type);
                        service.LazyServiceProvider = new AbpLazyServiceProvider(sp);
                        return service;
                    }, descriptor.Lifetime);
                }
                // A job is found by its args type when it is enqueued.
                for (var t = type.BaseType; t != null; t = t.BaseType)
                {
                    if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(AsyncBackgroundJob<>))
                        services.AddTransient(t, type);
                }
            }
        }
    }
}

namespace Volo.Abp.Application.Dtos
{
    public class EntityDto<TKey>
    {
        public TKey Id { get; set; }
    }

    public class PagedAndSortedResultRequestDto
    {
        public string Sorting { get; set; }
        public int SkipCount { get; set; }
        public int MaxResultCount { get; set; } = 10;
    }

    public class PagedResultDto<T>
    {
        public PagedResultDto(long totalCount, IReadOnlyList<T> items)
        {
            TotalCount = totalCount;
            Items = items;
        }

        public long TotalCount { get; set; }
        public IReadOnlyList<T> Items { get; set; }
    }
}

namespace Volo.Abp.Application.Services
{
    public interface IApplicationService { }

    public interface IReadOnlyAppService<TEntityDto, in TKey, in TGetListInput> : IApplicationService
    {
        Task<TEntityDto> GetAsync(TKey id);
        Task<PagedResultDto<TEntityDto>> GetListAsync(TGetListInput input);
    }

    public interface ICrudAppService<TEntityDto, in TKey, in TGetListInput, in TCreateInput, in TUpdateInput>
        : IReadOnlyAppService<TEntityDto, TKey, TGetListInput>
    {
        Task<TEntityDto> CreateAsync(TCreateInput input);
        Task<TEntityDto> UpdateAsync(TKey id, TUpdateInput input);
        Task DeleteAsync(TKey id);
    }

    public interface ICrudAppService<TEntityDto, in TKey, in TGetListInput, in TCreateInput>
        : ICrudAppService<TEntityDto, TKey, TGetListInput, TCreateInput, TCreateInput> { }

    public abstract class ApplicationService : IApplicationService, ITransientDependency
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; }
        protected Type ObjectMapperContext { get; set; }
        protected Type LocalizationResource { get; set; }

        protected IObjectMapper ObjectMapper => (IObjectMapper)LazyServiceProvider.LazyGetRequiredService(
            ObjectMapperContext == null ? typeof(IObjectMapper) : typeof(IObjectMapper<>).MakeGenericType(ObjectMapperContext));
        protected ICurrentUser CurrentUser => LazyServiceProvider.LazyGetRequiredService<ICurrentUser>();
        protected IAsyncQueryableExecuter AsyncExecuter => LazyServiceProvider.LazyGetRequiredService<IAsyncQueryableExecuter>();

        /// <summary>The permission store is not rebuilt: a named policy needs a signed-in user.</summary>
        protected virtual Task CheckPolicyAsync(string policyName)
        {
            // ABP evaluates the named policy through its authorization service and throws
            // AbpAuthorizationException. Here the name is never evaluated, so any signed-in user
            // passes every policy, and a failure throws UnauthorizedAccessException.
            if (!string.IsNullOrEmpty(policyName) && !CurrentUser.IsAuthenticated)
                throw new UnauthorizedAccessException($"Policy {policyName}: no signed-in user");
            return Task.CompletedTask;
        }
    }

    public abstract class AbstractKeyReadOnlyAppService<TEntity, TEntityDto, TKey, TGetListInput>
        : ApplicationService, IReadOnlyAppService<TEntityDto, TKey, TGetListInput>
        where TEntity : class, IEntity<TKey>
    {
        protected IRepository<TEntity, TKey> ReadOnlyRepository { get; }
        protected string GetPolicyName { get; set; }
        protected string GetListPolicyName { get; set; }

        protected AbstractKeyReadOnlyAppService(IRepository<TEntity, TKey> repository) => ReadOnlyRepository = repository;

        public virtual async Task<TEntityDto> GetAsync(TKey id)
        {
            await CheckGetPolicyAsync();
            return await MapToGetOutputDtoAsync(await GetEntityByIdAsync(id));
        }

        public virtual async Task<PagedResultDto<TEntityDto>> GetListAsync(TGetListInput input)
        {
            await CheckGetListPolicyAsync();
            var query = await CreateFilteredQueryAsync(input);
            var totalCount = query.LongCount();
            query = ApplyPaging(ApplySorting(query, input), input);
            var entities = await AsyncExecuter.ToListAsync(query);
            return new PagedResultDto<TEntityDto>(totalCount, await MapToGetListOutputDtosAsync(entities));
        }

        protected abstract Task<TEntity> GetEntityByIdAsync(TKey id);

        protected virtual Task CheckGetPolicyAsync() => CheckPolicyAsync(GetPolicyName);
        protected virtual Task CheckGetListPolicyAsync() => CheckPolicyAsync(GetListPolicyName);

        protected virtual Task<IQueryable<TEntity>> CreateFilteredQueryAsync(TGetListInput input) => ReadOnlyRepository.GetQueryableAsync();

        protected virtual IQueryable<TEntity> ApplySorting(IQueryable<TEntity> query, TGetListInput input) =>
            input is PagedAndSortedResultRequestDto { Sorting: { Length: > 0 } sorting } ? query.OrderBy(sorting) : query;

        protected virtual IQueryable<TEntity> ApplyPaging(IQueryable<TEntity> query, TGetListInput input) =>
            input is PagedAndSortedResultRequestDto paged ? query.PageBy(paged.SkipCount, paged.MaxResultCount) : query;

        protected virtual Task<TEntityDto> MapToGetOutputDtoAsync(TEntity entity) => Task.FromResult(ObjectMapper.Map<TEntity, TEntityDto>(entity));

        protected virtual Task<List<TEntityDto>> MapToGetListOutputDtosAsync(List<TEntity> entities) =>
            Task.FromResult(ObjectMapper.Map<List<TEntity>, List<TEntityDto>>(entities));
    }

    public abstract class CrudAppService<TEntity, TEntityDto, TKey, TGetListInput, TCreateInput, TUpdateInput>
        : AbstractKeyReadOnlyAppService<TEntity, TEntityDto, TKey, TGetListInput>,
          ICrudAppService<TEntityDto, TKey, TGetListInput, TCreateInput, TUpdateInput>
        where TEntity : class, IEntity<TKey>
    {
        protected IRepository<TEntity, TKey> Repository { get; }
        protected string CreatePolicyName { get; set; }
        protected string UpdatePolicyName { get; set; }
        protected string DeletePolicyName { get; set; }

        protected CrudAppService(IRepository<TEntity, TKey> repository) : base(repository) => Repository = repository;

        public virtual async Task<TEntityDto> CreateAsync(TCreateInput input)
        {
            await CheckPolicyAsync(CreatePolicyName);
            var entity = await Repository.InsertAsync(ObjectMapper.Map<TCreateInput, TEntity>(input), autoSave: true);
            return await MapToGetOutputDtoAsync(entity);
        }

        public virtual async Task<TEntityDto> UpdateAsync(TKey id, TUpdateInput input)
        {
            await CheckPolicyAsync(UpdatePolicyName);
            var entity = await GetEntityByIdAsync(id);
            ObjectMapper.Map(input, entity);
            await Repository.UpdateAsync(entity, autoSave: true);
            return await MapToGetOutputDtoAsync(entity);
        }

        public virtual async Task DeleteAsync(TKey id)
        {
            await CheckPolicyAsync(DeletePolicyName);
            await Repository.DeleteAsync(id);
        }

        protected override Task<TEntity> GetEntityByIdAsync(TKey id) => Repository.GetAsync(id);
    }

    public abstract class CrudAppService<TEntity, TEntityDto, TKey, TGetListInput, TCreateInput>
        : CrudAppService<TEntity, TEntityDto, TKey, TGetListInput, TCreateInput, TCreateInput>,
          ICrudAppService<TEntityDto, TKey, TGetListInput, TCreateInput>
        where TEntity : class, IEntity<TKey>
    {
        protected CrudAppService(IRepository<TEntity, TKey> repository) : base(repository) { }
    }
}
