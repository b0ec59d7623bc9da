/*
 * Enums used by entities and messages: field kinds, which DataModelRepository maps to SQLite
 * column types, rule kinds, import handling of existing rows, and filter conjunction and
 * comparison.
 */
namespace IxvoLio.Abp.LowCode.Enums
{
    /// <summary>字段类型</summary>
    public enum FieldType
    {
        Text,
        LongText,
        Int,
        Decimal,
        Number,
        Boolean,
        StandardDate
    }

    /// <summary>校验类型</summary>
    public enum VerifyType
    {
        Required,
        Regular,
        Equal,
        Greater,
        Less
    }

    /// <summary>导入时已存在的数据: 忽略或更新</summary>
    public enum ImportRepeat
    {
        Ignore,
        Update
    }

    public enum Conjunction
    {
        And
    }

    public enum Operation
    {
        Equal,
        NotEqual
    }
}
