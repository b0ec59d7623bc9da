// Stand-ins for ABP's run-time services that no registry serves: background jobs (run at once,
// in-process), the distributed event bus (in-process handlers), the distributed cache (in memory),
// guids, json, and the sign-in side (current user, identity users), which reads the host's settings.
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.BackgroundJobs
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BackgroundJobNameAttribute : Attribute
    {
        public BackgroundJobNameAttribute(string name) => Name = name;
        public string Name { get; }
    }

    public abstract class AsyncBackgroundJob<TArgs>
    {
        public abstract Task ExecuteAsync(TArgs args);
    }

    public interface IBackgroundJobManager
    {
        Task<string> EnqueueAsync<TArgs>(TArgs args);
    }

    public class BackgroundJobManager : IBackgroundJobManager, ITransientDependency
    {
        private readonly IServiceProvider _serviceProvider;

        public BackgroundJobManager(IServiceProvider serviceProvider) => _serviceProvider = serviceProvider;

        public async Task<string> EnqueueAsync<TArgs>(TArgs args)
        {
            // ABP stores the job and runs it later in a worker. Here the job runs before this
            // returns, so its exceptions reach the caller, and the returned id is a fresh guid
            // that is tied to no stored job.
            await _serviceProvider.GetRequiredService<AsyncBackgroundJob<TArgs>>().ExecuteAsync(args);
            return Guid.NewGuid().ToString();
        }
    }
}

namespace Volo.Abp.EventBus.Distributed
{
    public interface IDistributedEventHandler<in TEvent>
    {
        Task HandleEventAsync(TEvent eventData);
    }

    public interface IDistributedEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData) where TEvent : class;
    }

    public class DistributedEventBus : IDistributedEventBus, ITransientDependency
    {
        private readonly IServiceProvider _serviceProvider;

        public DistributedEventBus(IServiceProvider serviceProvider) => _serviceProvider = serviceProvider;

        public async Task PublishAsync<TEvent>(TEvent eventData) where TEvent : class
        {
            foreach (var handler in _serviceProvider.GetServices<IDistributedEventHandler<TEvent>>())
                await handler.HandleEventAsync(eventData);
        }
    }
}

namespace Volo.Abp.Caching
{
    public interface IDistributedCache<TCacheItem> where TCacheItem : class
    {
        Task<TCacheItem> GetOrAddAsync(string key, Func<Task<TCacheItem>> factory, Func<DistributedCacheEntryOptions> optionsFactory = null);
    }

    public class DistributedCache<TCacheItem> : IDistributedCache<TCacheItem> where TCacheItem : class
    {
        private readonly IMemoryCache _cache;

        public DistributedCache(IMemoryCache cache) => _cache = cache;

        public async Task<TCacheItem> GetOrAddAsync(string key, Func<Task<TCacheItem>> factory, Func<DistributedCacheEntryOptions> optionsFactory = null)
        {
            key = typeof(TCacheItem).FullName + ":" + key;
            if (_cache.TryGetValue(key, out TCacheItem item)) return item;
            item = await factory();
            var options = optionsFactory?.Invoke();
            return _cache.Set(key, item, new MemoryCacheEntryOptions
            {
                AbsoluteExpiration = options?.AbsoluteExpiration,
                AbsoluteExpirationRelativeToNow = options?.AbsoluteExpirationRelativeToNow,
                SlidingExpiration = options?.SlidingExpiration
            });
        }
    }
}

namespace Volo.Abp.Guids
{
    public interface IGuidGenerator
    {
        Guid Create();
    }

    public class GuidGenerator : IGuidGenerator, ITransientDependency
    {
        /// <summary>
        /// ABP's default generator makes sequential guids. This one returns random ones from
        /// Guid.NewGuid.
        /// </summary>
        public Guid Create() => Guid.NewGuid();
    }
}

namespace Volo.Abp.Json
{
    /// <summary>Injected by the import job; no member of it is called.</summary>
    public interface IJsonSerializer { }

    public class AbpJsonSerializer : IJsonSerializer, ITransientDependency { }
}

namespace Volo.Abp.Users
{
    public interface ICurrentUser
    {
        bool IsAuthenticated { get; }
        Guid? Id { get; }
    }

    /// <summary>Sign-in is not rebuilt: the signed-in user is the one the settings name (CurrentUser:Id).</summary>
    public class CurrentUser : ICurrentUser, ITransientDependency
    {
        private readonly IConfiguration _configuration;

        public CurrentUser(IConfiguration configuration) => _configuration = configuration;

        public bool IsAuthenticated => Id.HasValue;
        /// <summary>
        /// The setting is read again on every access. A missing or non-guid value gives null, which
        /// makes IsAuthenticated false.
        /// </summary>
        public Guid? Id => Guid.TryParse(_configuration["CurrentUser:Id"], out var id) ? id : null;
    }
}

namespace Volo.Abp.Identity
{
    public class IdentityUserDto
    {
        public Guid Id { get; set; }
    }

    public interface IIdentityUserAppService
    {
        Task<IdentityUserDto> FindByUsernameAsync(string userName);
    }

    /// <summary>The identity store is not rebuilt: users are the settings' Identity:Users (name: id).</summary>
    public class IdentityUserAppService : IIdentityUserAppService, ITransientDependency
    {
        private readonly IConfiguration _configuration;

        public IdentityUserAppService(IConfiguration configuration) => _configuration = configuration;

        public Task<IdentityUserDto> FindByUsernameAsync(string userName) =>
            Task.FromResult(Guid.TryParse(_configuration[$"Identity:Users:{userName}"], out var id)
                ? new IdentityUserDto { Id = id }
                : null);
    }
}
