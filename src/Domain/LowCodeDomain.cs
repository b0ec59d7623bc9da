/*
 * Holds domain pieces shared by the data-model code: the empty ABP module, the columns every
 * designed table carries, the Filter shape that DataModelRepository turns into SQL, a cache key
 * helper, and field-type providers that turn stored values into standard ones.
 * FieldTypeProviderManager receives every registered IFieldTypeProvider through dependency
 * injection and exposes them as one list, each provider tagged with the FieldType it handles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.Enums;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace IxvoLio.Abp.LowCode
{
    public class LowCodeDomainModule : AbpModule { }

    /// <summary>
    /// ExtendFields come before the designed fields in every table's column list;
    /// DataModelRepository makes the column coded Id the primary key and fills it with a new Guid
    /// string on insert when it is missing or empty.
    /// </summary>
    public static class LowCodeConsts
    {
        /// <summary>每个数据表除字段外都有的列: 主键 Id 与业务关联 ParentId</summary>
        public static readonly IReadOnlyList<Field> ExtendFields = new List<Field>
        {
            new() { Code = "Id", Name = "Id", FieldType = FieldType.Text, Size = 64, IsPrimary = true },
            new() { Code = "ParentId", Name = "ParentId", FieldType = FieldType.Text, Size = 64 }
        };
    }

    /// <summary>数据过滤: Fields 为返回的列(空则全部), Query 为条件, Orders 为排序</summary>
    public class Filter
    {
        public IEnumerable<string> Fields { get; set; }
        public FilterGroup Query { get; set; }
        public List<FieldOrder> Orders { get; set; }
    }

    public class FilterGroup
    {
        public Conjunction Conjunction { get; set; }
        public List<FilterField> Fields { get; set; }
    }

    public class FilterField
    {
        /// <summary>
        /// Name is matched to a column ignoring case and an unknown name throws; Value is always
        /// bound as a parameter, and DataModelRepository joins all conditions with AND.
        /// </summary>
        public string Name { get; set; }
        public Operation Operation { get; set; }
        public string Value { get; set; }
    }

    public class FieldOrder
    {
        public string Name { get; set; }
        public bool Desc { get; set; }
    }

    public class StandardDataModelCacheItem
    {
        public object Data { get; set; }

        /// <summary>
        /// The key joins field id and value with a colon, so value "A" for a field gives
        /// "{fieldId}:A".
        /// </summary>
        public static string GetKey(Guid fieldId, string value) => $"{fieldId}:{value}";
    }

    /// <summary>字段类型提供者: 把存储的值转换为标准值</summary>
    public interface IFieldTypeProvider
    {
        FieldType Id { get; }
        Task<object> StandardAsync(object value, Dictionary<string, string> options);
    }

    public interface IFieldTypeProviderManager
    {
        IEnumerable<IFieldTypeProvider> Providers { get; }
    }

    public class FieldTypeProviderManager : IFieldTypeProviderManager, ITransientDependency
    {
        /// <summary>
        /// ToList enumerates the injected providers once, so later reads of Providers reuse the
        /// same instances.
        /// </summary>
        public FieldTypeProviderManager(IEnumerable<IFieldTypeProvider> providers) => Providers = providers.ToList();

        public IEnumerable<IFieldTypeProvider> Providers { get; }
    }

    /// <summary>日期: 按字段的 format 输出</summary>
    public class StandardDateFieldTypeProvider : IFieldTypeProvider, ITransientDependency
    {
        public FieldType Id => FieldType.StandardDate;

        public Task<object> StandardAsync(object value, Dictionary<string, string> options)
        {
            // Null or text that does not parse as a date comes back unchanged.
            if (!DateTime.TryParse(value?.ToString(), out var date)) return Task.FromResult(value);
            // options must not be null; a missing or blank "format" falls back to a full date and
            // time pattern with seconds.
            options.TryGetValue("format", out var format);
            return Task.FromResult<object>(date.ToString(string.IsNullOrWhiteSpace(format) ? "yyyy-MM-dd HH:mm:ss" : format));
        }
    }
}

namespace IxvoLio.Abp.LowCode.Localization
{
    public class LowCodeResource { }
}
