// Stand-in for the maker's IxvoLio.Abp.Common package (not published): the DataTable conversions this module uses.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;

namespace IxvoLio.Abp.Common.Extenssions;

public static class DataTableExtensions
{
    /// <summary>One column per public property, headed by the DescriptionAttribute text (property name otherwise);
    /// with onlyWithAttribute, properties without TAttribute are left out. Nulls become DBNull.</summary>
    public static DataTable ToTable<T, TAttribute>(this IEnumerable<T> list, bool onlyWithAttribute) where TAttribute : Attribute
    {
        var dt = new DataTable();
        var props = new List<PropertyInfo>();
        foreach (var p in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
        {
            var attr = p.GetCustomAttribute<TAttribute>(true);
            if (attr == null && onlyWithAttribute) continue;
            var name = (attr as DescriptionAttribute)?.Description;
            if (string.IsNullOrEmpty(name)) name = p.Name;
            while (dt.Columns.Contains(name)) name += "_";
            var type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
            dt.Columns.Add(name, type.IsEnum ? typeof(object) : type);
            props.Add(p);
        }
        foreach (var item in list ?? Enumerable.Empty<T>())
            dt.Rows.Add(props.Select(p => item == null ? DBNull.Value : p.GetValue(item) ?? DBNull.Value).ToArray());
        return dt;
    }

    /// <summary>Columns = union of the keys in first-seen order; missing keys and nulls become DBNull.</summary>
    public static DataTable ToTable(this IEnumerable<Dictionary<string, object>> list)
    {
        var dt = new DataTable();
        var rows = (list ?? Enumerable.Empty<Dictionary<string, object>>()).Where(d => d != null).ToList();
        foreach (var key in rows.SelectMany(d => d.Keys).Distinct()) dt.Columns.Add(key, typeof(object));
        foreach (var d in rows)
            dt.Rows.Add(dt.Columns.Cast<DataColumn>().Select(c => d.TryGetValue(c.ColumnName, out var v) && v != null ? v : DBNull.Value).ToArray());
        return dt;
    }
}
