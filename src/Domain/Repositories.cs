/*
 * Declares the repository contracts of the low-code domain. Most extend the ABP IRepository of one
 * entity with a few lookups by id, code or namespace; the apply repositories add
 * QueryPropertyAsync, which takes an include expression and a predicate and returns an IQueryable
 * the caller can keep composing. IDataModelRepository works on the rows of the designed tables
 * rather than on entities, picking a table by its Guid and passing rows as string-keyed
 * dictionaries; DataModelRepository implements it over SQLite.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.Enums;
using Volo.Abp.Domain.Repositories;

namespace IxvoLio.Abp.LowCode.Repositories
{
    public interface IGroupRepository : IRepository<Group, Guid> { }

    public interface IPackageGroupRepository : IRepository<PackageGroup, Guid>
    {
        Task<PackageGroup> PackageGroupAsync(Guid id);
    }

    public interface IPackageRepository : IRepository<Package, Guid>
    {
        Task<bool> ExistAsync(string nameSpace);
    }

    public interface ITableGroupRepository : IRepository<TableGroup, Guid> { }

    public interface ITableRepository : IRepository<Table, Guid>
    {
        Task<bool> ExistAsync(Guid packageId, string code);
        /// <summary>标记数据表及其字段为已发布</summary>
        Task PublishAsync(Guid id);
        /// <summary>
        /// This namespace and code pair is the same one DataModelRepository joins into a physical
        /// table name.
        /// </summary>
        Task<Table> FindAsync(string packageNameSpace, string code);
    }

    public interface IFieldRepository : IRepository<Field, Guid>
    {
        Task<bool> ExistAsync(Guid tableId, string code);
        Task<List<Field>> GetListAsync(Guid tableId);
    }

    public interface IDesignRepository : IRepository<Design, Guid>
    {
        Task UpdateIsLatestFalseAsync(Guid tableId, string code);
        /// <summary>最新版本号, 没有时为0</summary>
        Task<int> GetLastVersionAsync(Guid tableId, string code);
        Task DeleteAsync(Guid tableId, string code, int version);
    }

    public interface IApplyRepository : IRepository<Apply, Guid>
    {
        Task<Apply> ApplyAsync(Guid id);
    }

    public interface IApplyTableGroupRepository : IRepository<ApplyTableGroup, Guid>
    {
        Task<IQueryable<ApplyTableGroup>> QueryPropertyAsync<TProperty>(Expression<Func<ApplyTableGroup, TProperty>> include, Expression<Func<ApplyTableGroup, bool>> predicate);
    }

    public interface IApplyTableRepository : IRepository<ApplyTable, Guid>
    {
        Task<ApplyTable> ApplyTableAsync(Guid id);
        Task<IQueryable<ApplyTable>> QueryPropertyAsync<TProperty>(Expression<Func<ApplyTable, TProperty>> include, Expression<Func<ApplyTable, bool>> predicate);
    }

    public interface IApplyFieldGroupRepository : IRepository<ApplyFieldGroup, Guid>
    {
        Task<ApplyFieldGroup> ApplyFieldGroupAsync(Guid id);
    }

    public interface IApplyFieldRepository : IRepository<ApplyField, Guid> { }

    /// <summary>
    /// 数据模型: the rows of the tables that the designer defines. A row is a dictionary keyed by
    /// the column codes (the table's fields and <see cref="LowCodeConsts.ExtendFields"/>).
    /// </summary>
    public interface IDataModelRepository
    {
        /// <summary>建表, 或补上新加字段的列</summary>
        Task BuildTableAsync(Guid tableId);
        /// <summary>
        /// In DataModelRepository a missing row gives null, and null or empty fields selects every
        /// column the table has.
        /// </summary>
        Task<IDictionary<string, object>> GetAsync(Guid tableId, string id, string[] fields = null);
        /// <summary>
        /// Returns every matching row; a null filter means no condition and no order.
        /// </summary>
        Task<IEnumerable<IDictionary<string, object>>> GetListAsync(Guid tableId, Filter filter);
        /// <summary>
        /// skipCount and maxResultCount become OFFSET and LIMIT, so a negative maxResultCount
        /// removes the limit in SQLite.
        /// </summary>
        Task<IEnumerable<IDictionary<string, object>>> GetPagedListAsync(Guid tableId, Filter filter, int skipCount, int maxResultCount);
        Task<long> GetCountAsync(Guid tableId, Filter filter);
        /// <summary>
        /// The aggregates give null when no row has a value, for example SUM over an empty table;
        /// field must name an existing column.
        /// </summary>
        Task<object> GetSumAsync(Guid tableId, string field, Filter filter);
        Task<object> GetMaxAsync(Guid tableId, string field, Filter filter);
        Task<object> GetMinAsync(Guid tableId, string field, Filter filter);
        Task<object> GetAverageAsync(Guid tableId, string field, Filter filter);
        /// <summary>返回新数据的ID</summary>
        Task<object> InsertAsync(Guid tableId, Dictionary<string, object> data);
        Task<List<object>> InsertManyAsync(Guid tableId, List<Dictionary<string, object>> list);
        /// <summary>ID不存在则新增, 存在则修改; 返回条数</summary>
        Task<int> InsertAllAsync(Guid tableId, List<Dictionary<string, object>> list);
        /// <summary>
        /// Returns the number of rows changed; the Id key is never written, so data holding only Id
        /// gives 0 without a query.
        /// </summary>
        Task<int> UpdateAsync(Guid tableId, string id, Dictionary<string, object> data);
        /// <summary>按各行的ID修改; 返回修改了的ID</summary>
        Task<List<object>> UpdateManyAsync(Guid tableId, ICollection<Dictionary<string, object>> list);
        /// <summary>
        /// A null filter, or one without conditions, adds no WHERE, so every row is updated.
        /// </summary>
        Task<int> UpdateByFilterAsync(Guid tableId, Dictionary<string, object> data, Filter filter);
        Task<int> DeleteAsync(Guid tableId, string id);
        Task<int> DeleteByFilterAsync(Guid tableId, Filter filter);
        /// <summary>
        /// Deletes the rows whose ParentId column equals parentId, the column every table gets from
        /// ExtendFields.
        /// </summary>
        Task<int> DeleteByParentIdAsync(Guid tableId, string parentId);
        /// <summary>除ID为 excludeData 的行外没有行的该字段等于 data 时为 true</summary>
        Task<bool> VerifyUniqueAsync(Guid tableId, string fieldCode, string data, string excludeData);
        /// <summary>
        /// Columns come from filter.Fields when given, else every column, each typed object with
        /// null stored as DBNull.
        /// </summary>
        Task<DataTable> GetDataTableAsync(Guid tableId, Filter filter);
        /// <summary>导入表格数据, 返回每行的处理结果</summary>
        Task<DataTable> ImportAsync(Guid tableId, DataTable dataTable, string userNameColumn, ImportRepeat repeat);
    }
}
