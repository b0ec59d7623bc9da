/*
 * Gives each low-code entity a repository over LowCodeDbContext, built on the generic EF Core
 * repository and adding the lookups the module's services call. Existence checks and lookups
 * filter by package, table and code. The publish, IsLatest and version-delete methods run as
 * single SQL statements against the database, outside the change tracker, so entities already
 * loaded into the same context keep their old values until read again. The QueryPropertyAsync
 * methods hand back an unexecuted query with one eager include, which runs only when the caller
 * enumerates it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.Repositories;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;

namespace IxvoLio.Abp.LowCode.EntityFrameworkCore
{
    public class GroupRepository : EfCoreRepository<LowCodeDbContext, Group, Guid>, IGroupRepository, ITransientDependency
    {
        public GroupRepository(LowCodeDbContext dbContext) : base(dbContext) { }
    }

    public class PackageGroupRepository : EfCoreRepository<LowCodeDbContext, PackageGroup, Guid>, IPackageGroupRepository, ITransientDependency
    {
        public PackageGroupRepository(LowCodeDbContext dbContext) : base(dbContext) { }

        /// <summary>
        /// Goes through FindAsync, so an unknown id gives null instead of an
        /// EntityNotFoundException.
        /// </summary>
        public Task<PackageGroup> PackageGroupAsync(Guid id) => FindAsync(id);
    }

    public class PackageRepository : EfCoreRepository<LowCodeDbContext, Package, Guid>, IPackageRepository, ITransientDependency
    {
        public PackageRepository(LowCodeDbContext dbContext) : base(dbContext) { }

        /// <summary>
        /// Compares the namespace exactly as given, and SQLite's default text comparison is
        /// case-sensitive, so "My.Ns" and "MY.NS" count as different packages here.
        /// </summary>
        public Task<bool> ExistAsync(string nameSpace) => DbSet.AnyAsync(x => x.NameSpace == nameSpace);
    }

    public class TableGroupRepository : EfCoreRepository<LowCodeDbContext, TableGroup, Guid>, ITableGroupRepository, ITransientDependency
    {
        public TableGroupRepository(LowCodeDbContext dbContext) : base(dbContext) { }
    }

    public class TableRepository : EfCoreRepository<LowCodeDbContext, Table, Guid>, ITableRepository, ITransientDependency
    {
        public TableRepository(LowCodeDbContext dbContext) : base(dbContext) { }

        /// <summary>
        /// The code is checked only within one package, so the same code may exist in other
        /// packages, and case matters as in the package check.
        /// </summary>
        public Task<bool> ExistAsync(Guid packageId, string code) => DbSet.AnyAsync(x => x.PackageId == packageId && x.Code == code);

        /// <summary>
        /// The two updates run one after the other as separate statements, first the table row and
        /// then every field whose TableId matches. An id that matches no row updates nothing and
        /// raises no error.
        /// </summary>
        public async Task PublishAsync(Guid id)
        {
            await DbSet.Where(x => x.Id == id).ExecuteUpdateAsync(s => s.SetProperty(x => x.Published, true));
            await DbContext.Fields.Where(x => x.TableId == id).ExecuteUpdateAsync(s => s.SetProperty(x => x.Published, true));
        }

        /// <summary>
        /// Both inputs are upper-cased before comparing, so only rows stored in upper case can
        /// match: ("my.ns", "orders") finds table ORDERS in package MY.NS. The Any subquery ties
        /// the table to its package, and SingleOrDefault throws if more than one table matches.
        /// </summary>
        public Task<Table> FindAsync(string packageNameSpace, string code) =>
            DbSet.Where(t => t.Code == code.ToUpper() && DbContext.Packages.Any(p => p.Id == t.PackageId && p.NameSpace == packageNameSpace.ToUpper()))
                .SingleOrDefaultAsync();
    }

    public class FieldRepository : EfCoreRepository<LowCodeDbContext, Field, Guid>, IFieldRepository, ITransientDependency
    {
        public FieldRepository(LowCodeDbContext dbContext) : base(dbContext) { }

        /// <summary>
        /// The code is unique only within one table, and it is compared exactly as given.
        /// </summary>
        public Task<bool> ExistAsync(Guid tableId, string code) => DbSet.AnyAsync(x => x.TableId == tableId && x.Code == code);

        /// <summary>
        /// Results are ordered by SortIndex ascending, which gives the display order of a table's
        /// fields.
        /// </summary>
        public Task<List<Field>> GetListAsync(Guid tableId) => DbSet.Where(x => x.TableId == tableId).OrderBy(x => x.SortIndex).ToListAsync();
    }

    public class DesignRepository : EfCoreRepository<LowCodeDbContext, Design, Guid>, IDesignRepository, ITransientDependency
    {
        public DesignRepository(LowCodeDbContext dbContext) : base(dbContext) { }

        /// <summary>
        /// Sets IsLatest to false on every version for this table and code in one statement,
        /// including the current one.
        /// </summary>
        public Task UpdateIsLatestFalseAsync(Guid tableId, string code) =>
            DbSet.Where(x => x.TableId == tableId && x.Code == code).ExecuteUpdateAsync(s => s.SetProperty(x => x.IsLatest, false));

        /// <summary>
        /// The cast to int? makes MaxAsync give null instead of throwing when no version exists,
        /// and the ?? turns that into 0. With versions 1, 2 and 3 the result is 3, and with none it
        /// is 0.
        /// </summary>
        public async Task<int> GetLastVersionAsync(Guid tableId, string code) =>
            await DbSet.Where(x => x.TableId == tableId && x.Code == code).MaxAsync(x => (int?)x.Version) ?? 0;

        /// <summary>
        /// Deletes at most the one row with this table, code and version. When no row matches,
        /// nothing happens.
        /// </summary>
        public Task DeleteAsync(Guid tableId, string code, int version) =>
            DbSet.Where(x => x.TableId == tableId && x.Code == code && x.Version == version).ExecuteDeleteAsync();
    }

    public class ApplyRepository : EfCoreRepository<LowCodeDbContext, Apply, Guid>, IApplyRepository, ITransientDependency
    {
        public ApplyRepository(LowCodeDbContext dbContext) : base(dbContext) { }

        public Task<Apply> ApplyAsync(Guid id) => FindAsync(id);
    }

    public class ApplyTableGroupRepository : EfCoreRepository<LowCodeDbContext, ApplyTableGroup, Guid>, IApplyTableGroupRepository, ITransientDependency
    {
        public ApplyTableGroupRepository(LowCodeDbContext dbContext) : base(dbContext) { }

        /// <summary>
        /// Task.FromResult wraps a query that has not run yet. The predicate is applied after the
        /// include, and nothing is read until the caller enumerates the query.
        /// </summary>
        public Task<IQueryable<ApplyTableGroup>> QueryPropertyAsync<TProperty>(Expression<Func<ApplyTableGroup, TProperty>> include, Expression<Func<ApplyTableGroup, bool>> predicate) =>
            Task.FromResult(DbSet.Include(include).Where(predicate));
    }

    public class ApplyTableRepository : EfCoreRepository<LowCodeDbContext, ApplyTable, Guid>, IApplyTableRepository, ITransientDependency
    {
        public ApplyTableRepository(LowCodeDbContext dbContext) : base(dbContext) { }

        public Task<ApplyTable> ApplyTableAsync(Guid id) => FindAsync(id);

        /// <summary>
        /// Works like the ApplyTableGroup version: the query is only composed here, with the
        /// included navigation loaded in the same query when it runs.
        /// </summary>
        public Task<IQueryable<ApplyTable>> QueryPropertyAsync<TProperty>(Expression<Func<ApplyTable, TProperty>> include, Expression<Func<ApplyTable, bool>> predicate) =>
            Task.FromResult(DbSet.Include(include).Where(predicate));
    }

    public class ApplyFieldGroupRepository : EfCoreRepository<LowCodeDbContext, ApplyFieldGroup, Guid>, IApplyFieldGroupRepository, ITransientDependency
    {
        public ApplyFieldGroupRepository(LowCodeDbContext dbContext) : base(dbContext) { }

        public Task<ApplyFieldGroup> ApplyFieldGroupAsync(Guid id) => FindAsync(id);
    }

    public class ApplyFieldRepository : EfCoreRepository<LowCodeDbContext, ApplyField, Guid>, IApplyFieldRepository, ITransientDependency
    {
        public ApplyFieldRepository(LowCodeDbContext dbContext) : base(dbContext) { }
    }
}
