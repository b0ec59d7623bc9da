// Stand-in for Volo.Abp.Ddd.Domain and Volo.Abp.EntityFrameworkCore (not served): entity bases,
// the generic repository and its EF Core implementation, with the members this module calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;

namespace Volo.Abp.Domain.Entities
{
    public interface IEntity { }

    public interface IEntity<TKey> : IEntity
    {
        TKey Id { get; }
    }

    public abstract class Entity<TKey> : IEntity<TKey>
    {
        public virtual TKey Id { get; protected set; }
    }

    public class EntityNotFoundException : AbpException
    {
        public EntityNotFoundException(Type entityType, object id)
            : base($"There is no such an entity. Entity type: {entityType.FullName}, id: {id}") { }
    }
}

namespace Volo.Abp.Linq
{
    public interface IAsyncQueryableExecuter
    {
        Task<List<T>> ToListAsync<T>(IQueryable<T> queryable);
    }

    public class AsyncQueryableExecuter : IAsyncQueryableExecuter, ISingletonDependency
    {
        /// <summary>
        /// Runs the query synchronously with ToList and wraps the list in a completed task. ABP's
        /// EF Core executer uses the provider's asynchronous ToListAsync instead.
        /// </summary>
        public Task<List<T>> ToListAsync<T>(IQueryable<T> queryable) => Task.FromResult(queryable.ToList());
    }
}

namespace Volo.Abp.Domain.Repositories
{
    public interface IRepository<TEntity, TKey> where TEntity : class, IEntity<TKey>
    {
        Task<IQueryable<TEntity>> GetQueryableAsync();
        Task<IQueryable<TEntity>> WithDetailsAsync();
        Task<TEntity> FindAsync(TKey id, bool includeDetails = true);
        Task<TEntity> GetAsync(TKey id, bool includeDetails = true);
        Task<TEntity> FindAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true);
        Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true);
        Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false);
        Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false);
        Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false);
        Task DeleteAsync(TKey id, bool autoSave = false);
    }
}

namespace Volo.Abp.Domain.Repositories.EntityFrameworkCore
{
    /// <summary>
    /// There is no unit of work here: every write is saved at once; after an insert or delete the
    /// change tracker is cleared so that later reads load fresh entities (collections load lazily).
    /// </summary>
    public class EfCoreRepository<TDbContext, TEntity, TKey> : IRepository<TEntity, TKey>
        where TDbContext : DbContext
        where TEntity : class, IEntity<TKey>
    {
        protected TDbContext DbContext { get; }
        protected DbSet<TEntity> DbSet => DbContext.Set<TEntity>();

        public EfCoreRepository(TDbContext dbContext) => DbContext = dbContext;

        public virtual Task<IQueryable<TEntity>> GetQueryableAsync() => Task.FromResult<IQueryable<TEntity>>(DbSet);

        public virtual Task<IQueryable<TEntity>> WithDetailsAsync() => GetQueryableAsync();

        /// <summary>
        /// includeDetails is ignored here, and WithDetailsAsync adds no includes. ABP loads details
        /// when it is true, while here related rows load only lazily on first access.
        /// </summary>
        public virtual async Task<TEntity> FindAsync(TKey id, bool includeDetails = true) => await DbSet.FindAsync(id);

        public virtual async Task<TEntity> GetAsync(TKey id, bool includeDetails = true) =>
            await FindAsync(id) ?? throw new EntityNotFoundException(typeof(TEntity), id);

        public virtual Task<TEntity> FindAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true) =>
            DbSet.Where(predicate).SingleOrDefaultAsync();

        public virtual async Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true) =>
            await FindAsync(predicate) ?? throw new EntityNotFoundException(typeof(TEntity), predicate);

        public virtual Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false) =>
            DbSet.Where(predicate).ToListAsync();

        /// <summary>
        /// The returned entity is detached by the tracker clear in SaveAsync, so a later update of
        /// it is attached again through Update.
        /// </summary>
        public virtual async Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false)
        {
            DbSet.Add(entity);
            await SaveAsync();
            return entity;
        }

        public virtual async Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false)
        {
            DbSet.Update(entity);
            // The updated entity stays tracked, so its collections still load for the result.
            await DbContext.SaveChangesAsync();
            return entity;
        }

        public virtual async Task DeleteAsync(TKey id, bool autoSave = false)
        {
            var entity = await FindAsync(id);
            if (entity == null) return;
            DbSet.Remove(entity);
            await SaveAsync();
        }

        protected async Task SaveAsync()
        {
            await DbContext.SaveChangesAsync();
            DbContext.ChangeTracker.Clear();
        }
    }
}
