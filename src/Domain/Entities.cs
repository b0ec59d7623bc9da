/*
 * Defines the ABP entities, keyed by Guid, that describe a low-code data model and the
 * applications built on it. Packages sit in groups and hold tables, each Table holds Field rows
 * through TableId, and Design rows keep versioned content per table and Code. An Apply nests
 * ApplyTableGroup, ApplyTable, ApplyFieldGroup and ApplyField through Guid foreign keys and
 * navigation lists, and ApplyTable and ApplyField point back at a Table and a Field. Rule is a
 * plain class kept in lists on ApplyTable and ApplyField, not an entity of its own. Every list
 * property starts as an empty list, so a new object never has a null collection.
 */
using System;
using System.Collections.Generic;
using IxvoLio.Abp.LowCode.Enums;
using Volo.Abp.Domain.Entities;

namespace IxvoLio.Abp.LowCode.Entities
{
    /// <summary>分组</summary>
    public class Group : Entity<Guid>
    {
        public Guid? ParentId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public int? Category { get; set; }
        public int? GroupType { get; set; }
        public int? Flag { get; set; }
        public int SortIndex { get; set; }
        public string Remark { get; set; }
    }

    /// <summary>套餐分组</summary>
    public class PackageGroup : Entity<Guid>
    {
        public string Name { get; set; }
        public int Flag { get; set; }
        public int SortIndex { get; set; }
        public string Remark { get; set; }
    }

    /// <summary>数据包</summary>
    public class Package : Entity<Guid>
    {
        public string Name { get; set; }
        /// <summary>
        /// DataModelRepository names a table's physical store "{NameSpace}_{Table.Code}", so
        /// changing the namespace after a build points the tables at a store that does not exist.
        /// </summary>
        public string NameSpace { get; set; }
        public Guid? GroupId { get; set; }
        public int? Flag { get; set; }
        public int SortIndex { get; set; }
        public string Remark { get; set; }
    }

    /// <summary>表格分组</summary>
    public class TableGroup : Entity<Guid>
    {
        public string Name { get; set; }
        public int Flag { get; set; }
        public int SortIndex { get; set; }
        public string Remark { get; set; }
    }

    /// <summary>数据表</summary>
    public class Table : Entity<Guid>
    {
        public Guid PackageId { get; set; }
        public Guid? GroupId { get; set; }
        /// <summary>
        /// Table Code is the second half of the physical table name, after the package namespace
        /// and an underscore.
        /// </summary>
        public string Code { get; set; }
        public string Name { get; set; }
        public int? Category { get; set; }
        public int Flag { get; set; }
        public int SortIndex { get; set; }
        public string Remark { get; set; }
        public bool Published { get; set; }
        /// <summary>单条记录</summary>
        public bool Single { get; set; }
        public bool IsSystem { get; set; }
        public virtual List<Field> Fields { get; set; } = new();
    }

    /// <summary>字段</summary>
    public class Field : Entity<Guid>
    {
        public Guid TableId { get; set; }
        public Guid? GroupId { get; set; }
        /// <summary>
        /// Field Code is the column name in the physical table; names that callers pass are matched
        /// to it ignoring case, and the first match wins.
        /// </summary>
        public string Code { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// FieldType picks the SQLite column type: Int and Boolean give INTEGER, Decimal and Number
        /// give NUMERIC, the rest TEXT; Boolean columns read back as bool.
        /// </summary>
        public FieldType FieldType { get; set; }
        public int? Size { get; set; }
        public int? Scale { get; set; }
        public string DefaultValue { get; set; }
        public string Format { get; set; }
        public int Flag { get; set; }
        public int SortIndex { get; set; }
        public string Remark { get; set; }
        public bool Published { get; set; }
        /// <summary>
        /// The extend field Id sets IsPrimary, but the physical primary key is chosen by the code
        /// Id, not by this flag.
        /// </summary>
        public bool IsPrimary { get; set; }
        public bool IsIdentity { get; set; }
        /// <summary>虚拟字段: 不做标准化</summary>
        public bool Virtually { get; set; }
        public string ProviderName { get; set; }
        public string ProviderKey { get; set; }
    }

    /// <summary>设计(按版本保存)</summary>
    public class Design : Entity<Guid>
    {
        public Guid TableId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Content { get; set; }
        /// <summary>
        /// IDesignRepository looks versions up by TableId and Code: GetLastVersionAsync gives 0
        /// when none exist and UpdateIsLatestFalseAsync clears IsLatest across that pair.
        /// </summary>
        public int Version { get; set; }
        public bool IsLatest { get; set; }
        public bool Published { get; set; }
    }

    /// <summary>应用</summary>
    public class Apply : Entity<Guid>
    {
        public string ProviderKey { get; set; }
        public string Name { get; set; }
        public string Remark { get; set; }
        public virtual List<ApplyTableGroup> ApplyTableGroups { get; set; } = new();
    }

    /// <summary>应用表格分组</summary>
    public class ApplyTableGroup : Entity<Guid>
    {
        public Guid ApplyId { get; set; }
        public string Name { get; set; }
        public int Flag { get; set; }
        public int SortIndex { get; set; }
        public string Remark { get; set; }
        public virtual List<ApplyTable> ApplyTables { get; set; } = new();
    }

    /// <summary>应用表格</summary>
    public class ApplyTable : Entity<Guid>
    {
        public Guid ApplyTableGroupId { get; set; }
        /// <summary>
        /// TableId here and FieldId in ApplyField refer to designer tables and fields, not to other
        /// nodes of the Apply tree.
        /// </summary>
        public Guid TableId { get; set; }
        public int SortIndex { get; set; }
        /// <summary>条数规则</summary>
        public List<Rule> Rules { get; set; } = new();
        public virtual List<ApplyFieldGroup> ApplyFieldGroups { get; set; } = new();
    }

    /// <summary>应用字段分组</summary>
    public class ApplyFieldGroup : Entity<Guid>
    {
        public Guid ApplyTableId { get; set; }
        public string Name { get; set; }
        public string Tips { get; set; }
        public int Flag { get; set; }
        public int SortIndex { get; set; }
        public virtual List<ApplyField> ApplyFields { get; set; } = new();
    }

    /// <summary>应用字段</summary>
    public class ApplyField : Entity<Guid>
    {
        public Guid ApplyFieldGroupId { get; set; }
        public Guid FieldId { get; set; }
        public int SortIndex { get; set; }
        /// <summary>校验规则</summary>
        public List<Rule> Rules { get; set; } = new();
    }

    /// <summary>校验规则, 校验失败时提示 Tip</summary>
    public class Rule
    {
        /// <summary>
        /// VerifyValue is kept as a string whatever the VerifyType, so a bound for Greater or Less
        /// arrives as text.
        /// </summary>
        public VerifyType VerifyType { get; set; }
        public string VerifyValue { get; set; }
        public string Tip { get; set; }
    }
}
