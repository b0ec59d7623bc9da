using System;
using System.Collections.Generic;
using System.ComponentModel;
using IxvoLio.Abp.LowCode.Dtos.ApplyFieldDtos;
using IxvoLio.Abp.LowCode.Dtos.ApplyFieldGroupDtos;
using IxvoLio.Abp.LowCode.Dtos.ApplyTableDtos;
using IxvoLio.Abp.LowCode.Dtos.ApplyTableGroupDtos;
using IxvoLio.Abp.LowCode.Dtos.DataModelDtos;
using IxvoLio.Abp.LowCode.Dtos.FieldDtos;
using IxvoLio.Abp.LowCode.Dtos.GroupDtos;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.Enums;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Content;

namespace IxvoLio.Abp.LowCode.Dtos.GroupDtos
{
    public class GroupDto : EntityDto<Guid>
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

    public class CreateGroupDto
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

    public class UpdateGroupDto : CreateGroupDto { }

    public class GroupListDto : PagedAndSortedResultRequestDto
    {
        public int? Flag { get; set; }
        /// <summary>名称包含或编码等于</summary>
        public string Filter { get; set; }
        public Guid? ParentId { get; set; }
        public int? Category { get; set; }
        public int? GroupType { get; set; }
    }
}

namespace IxvoLio.Abp.LowCode.Dtos.PackageGroupDtos
{
    public class PackageGroupDto : EntityDto<Guid>
    {
        public string Name { get; set; }
        public int Flag { get; set; }
        public int SortIndex { get; set; }
        public string Remark { get; set; }
    }

    public class CreateOrUpdatePackageGroupDto
    {
        public string Name { get; set; }
        public int Flag { get; set; }
        public int SortIndex { get; set; }
        public string Remark { get; set; }
    }

    public class PackageGroupListDto : PagedAndSortedResultRequestDto
    {
        /// <summary>负数: 全部</summary>
        public int Flag { get; set; } = -1;
        public string KeyWord { get; set; }
    }
}

namespace IxvoLio.Abp.LowCode.Dtos.PackageDtos
{
    public class PackageDto : EntityDto<Guid>
    {
        public string Name { get; set; }
        public string NameSpace { get; set; }
        public Guid? GroupId { get; set; }
        public GroupDto Group { get; set; }
        public int? Flag { get; set; }
        public int SortIndex { get; set; }
        public string Remark { get; set; }
    }

    public class CreatePackageDto
    {
        public string Name { get; set; }
        public string NameSpace { get; set; }
        public Guid? GroupId { get; set; }
        public int? Flag { get; set; }
        public int SortIndex { get; set; }
        public string Remark { get; set; }
    }

    public class UpdatePackageDto : CreatePackageDto { }

    public class PackageListDto : PagedAndSortedResultRequestDto
    {
        public string Filter { get; set; }
        public int? Flag { get; set; }
        public Guid? GroupId { get; set; }
    }
}

namespace IxvoLio.Abp.LowCode.Dtos.TableGroupDtos
{
    public class TableGroupDto : EntityDto<Guid>
    {
        public string Name { get; set; }
        public int Flag { get; set; }
        public int SortIndex { get; set; }
        public string Remark { get; set; }
    }

    public class CreateOrUpdateTableGroupDto
    {
        public string Name { get; set; }
        public int Flag { get; set; }
        public int SortIndex { get; set; }
        public string Remark { get; set; }
    }

    public class TableGroupListDto : PagedAndSortedResultRequestDto { }
}

namespace IxvoLio.Abp.LowCode.Dtos.TableDtos
{
    public class TableDto : EntityDto<Guid>
    {
        public Guid PackageId { get; set; }
        public Guid? GroupId { get; set; }
        public GroupDto Group { get; set; }
        [Description("编码")] public string Code { get; set; }
        [Description("名称")] public string Name { get; set; }
        [Description("类别")] public int? Category { get; set; }
        [Description("状态")] public int Flag { get; set; }
        [Description("排序")] public int SortIndex { get; set; }
        [Description("备注")] public string Remark { get; set; }
        [Description("已发布")] public bool Published { get; set; }
        [Description("单条记录")] public bool Single { get; set; }
        [Description("系统表")] public bool IsSystem { get; set; }
    }

    public class CreateTableDto
    {
        public Guid PackageId { get; set; }
        public Guid? GroupId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public int? Category { get; set; }
        public int Flag { get; set; }
        public int SortIndex { get; set; }
        public string Remark { get; set; }
        public bool Published { get; set; }
        public bool Single { get; set; }
        public bool IsSystem { get; set; }
    }

    public class UpdateTableDto : CreateTableDto { }

    public class TableListDto : PagedAndSortedResultRequestDto
    {
        public int? Category { get; set; }
        public Guid? PackageId { get; set; }
        public Guid? GroupId { get; set; }
        public bool WithDetail { get; set; }
    }
}

namespace IxvoLio.Abp.LowCode.Dtos.FieldDtos
{
    public class FieldDto : EntityDto<Guid>
    {
        public Guid TableId { get; set; }
        public Guid? GroupId { get; set; }
        public GroupDto Group { get; set; }
        [Description("编码")] public string Code { get; set; }
        [Description("名称")] public string Name { get; set; }
        [Description("类型")] public FieldType FieldType { get; set; }
        [Description("长度")] public int? Size { get; set; }
        [Description("小数位")] public int? Scale { get; set; }
        [Description("默认值")] public string DefaultValue { get; set; }
        [Description("格式")] public string Format { get; set; }
        [Description("状态")] public int Flag { get; set; }
        [Description("排序")] public int SortIndex { get; set; }
        [Description("备注")] public string Remark { get; set; }
        [Description("已发布")] public bool Published { get; set; }
        [Description("主键")] public bool IsPrimary { get; set; }
        [Description("自增")] public bool IsIdentity { get; set; }
        public bool Virtually { get; set; }
        public string ProviderName { get; set; }
        public string ProviderKey { get; set; }
    }

    public class CreateFieldDto
    {
        public Guid TableId { get; set; }
        public Guid? GroupId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public FieldType FieldType { get; set; }
        public int? Size { get; set; }
        public int? Scale { get; set; }
        public string DefaultValue { get; set; }
        public string Format { get; set; }
        public int Flag { get; set; }
        public int SortIndex { get; set; }
        public string Remark { get; set; }
        public bool Published { get; set; }
        public bool IsPrimary { get; set; }
        public bool IsIdentity { get; set; }
        public bool Virtually { get; set; }
        public string ProviderName { get; set; }
        public string ProviderKey { get; set; }
    }

    public class UpdateFieldDto : CreateFieldDto { }

    public class FieldListDto : PagedAndSortedResultRequestDto
    {
        public int? Flag { get; set; }
        /// <summary>编码等于或名称包含</summary>
        public string Filter { get; set; }
        public Guid? TableId { get; set; }
        public Guid? GroupId { get; set; }
    }
}

namespace IxvoLio.Abp.LowCode.Dtos.DesignDtos
{
    public class DesignDto : EntityDto<Guid>
    {
        public Guid TableId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Content { get; set; }
        public int Version { get; set; }
        public bool IsLatest { get; set; }
        public bool Published { get; set; }
    }

    /// <summary>Version, IsLatest and Published are set by the service.</summary>
    public class CreateDesignDto
    {
        public Guid TableId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Content { get; set; }
        public int Version { get; set; }
        public bool IsLatest { get; set; }
        public bool Published { get; set; }
    }

    public class DesignListDto : PagedAndSortedResultRequestDto { }
}

namespace IxvoLio.Abp.LowCode.Dtos.ApplyDtos
{
    public class ApplyDto : EntityDto<Guid>
    {
        public string ProviderKey { get; set; }
        public string Name { get; set; }
        public string Remark { get; set; }
        public List<ApplyTableGroupDto> ApplyTableGroups { get; set; }
    }

    /// <summary>The apply with its table groups; given groups replace the stored ones.</summary>
    public class CreateOrUpdateApplyDto
    {
        public string ProviderKey { get; set; }
        public string Name { get; set; }
        public string Remark { get; set; }
        public List<CreateOrUpdateApplyTableGroupDto> ApplyTableGroups { get; set; }
    }

    public class ApplyListDto : PagedAndSortedResultRequestDto
    {
        public string ProviderKey { get; set; }
    }

    public class DownLoadTemplateDto
    {
        public string ProviderKey { get; set; }
        /// <summary>Word(.docx)模板</summary>
        public byte[] WordTemplateBytes { get; set; }
        public string BussinessKey { get; set; } = "ParentId";
        public string BussinessValue { get; set; }
    }
}

namespace IxvoLio.Abp.LowCode.Dtos.ApplyTableGroupDtos
{
    public class ApplyTableGroupDto : EntityDto<Guid>
    {
        public Guid ApplyId { get; set; }
        public string Name { get; set; }
        public int Flag { get; set; }
        public int SortIndex { get; set; }
        public string Remark { get; set; }
        public List<ApplyTableDto> ApplyTables { get; set; }
    }

    public class CreateOrUpdateApplyTableGroupDto
    {
        public string Name { get; set; }
        public int Flag { get; set; }
        public int SortIndex { get; set; }
        public string Remark { get; set; }
    }
}

namespace IxvoLio.Abp.LowCode.Dtos.ApplyTableDtos
{
    public class ApplyTableDto : EntityDto<Guid>
    {
        public Guid ApplyTableGroupId { get; set; }
        public Guid TableId { get; set; }
        public int SortIndex { get; set; }
        public List<Rule> Rules { get; set; }
        public List<ApplyFieldGroupDto> ApplyFieldGroups { get; set; }
    }

    public class CreateOrUpdateApplyTableDto
    {
        public Guid ApplyTableGroupId { get; set; }
        public Guid TableId { get; set; }
        public int SortIndex { get; set; }
        public List<Rule> Rules { get; set; }
    }

    public class ApplyTableListDto : PagedAndSortedResultRequestDto { }
}

namespace IxvoLio.Abp.LowCode.Dtos.ApplyFieldGroupDtos
{
    public class ApplyFieldGroupDto : EntityDto<Guid>
    {
        public Guid ApplyTableId { get; set; }
        public string Name { get; set; }
        public string Tips { get; set; }
        public int Flag { get; set; }
        public int SortIndex { get; set; }
        public List<ApplyFieldDto> ApplyFields { get; set; }
    }

    public class CreateOrUpdateApplyFieldGroupDto
    {
        public Guid ApplyTableId { get; set; }
        public string Name { get; set; }
        public string Tips { get; set; }
        public int Flag { get; set; }
        public int SortIndex { get; set; }
    }

    public class ApplyFieldGroupListDto : PagedAndSortedResultRequestDto
    {
        /// <summary>负数: 全部</summary>
        public int Flag { get; set; } = -1;
        public Guid? ApplyTableId { get; set; }
        /// <summary>名称或提示包含</summary>
        public string KeyWord { get; set; }
    }
}

namespace IxvoLio.Abp.LowCode.Dtos.ApplyFieldDtos
{
    public class ApplyFieldDto : EntityDto<Guid>
    {
        public Guid ApplyFieldGroupId { get; set; }
        public Guid FieldId { get; set; }
        public int SortIndex { get; set; }
        public List<Rule> Rules { get; set; }
    }

    public class CreateOrUpdateApplyFieldDto
    {
        public Guid ApplyFieldGroupId { get; set; }
        public Guid FieldId { get; set; }
        public int SortIndex { get; set; }
        public List<Rule> Rules { get; set; }
    }

    public class ApplyFieldListDto : PagedAndSortedResultRequestDto { }

    public class FieldDetailDto : EntityDto<Guid>
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public int Flag { get; set; }
        public int SortIndex { get; set; }
        public string Remark { get; set; }
        public bool Published { get; set; }
        public int? Size { get; set; }
        public int? Scale { get; set; }
        public string DefaultValue { get; set; }
        public FieldType FieldType { get; set; }
        public string Format { get; set; }
        public bool IsPrimary { get; set; }
        public bool IsIdentity { get; set; }
        public Guid ApplyFieldId { get; set; }
        public Guid TableId { get; set; }
    }
}

namespace IxvoLio.Abp.LowCode.Dtos
{
    public class TableDetailDto : EntityDto<Guid>
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public int? Category { get; set; }
        public int Flag { get; set; }
        public int SortIndex { get; set; }
        public string Remark { get; set; }
        public bool Published { get; set; }
        public bool Single { get; set; }
        public bool IsSystem { get; set; }
        public Guid ApplyTableId { get; set; }
        public List<Rule> Rules { get; set; }
        public Guid ApplyTableGroupId { get; set; }
    }

    /// <summary>结构化数据: 表格分组及其数据表</summary>
    public class StructDataDto : EntityDto<Guid>
    {
        public Guid ApplyId { get; set; }
        public string Name { get; set; }
        public int Flag { get; set; }
        public int SortIndex { get; set; }
        public string Remark { get; set; }
        public List<TableStructAndData> TableStructAndData { get; set; }
    }

    public class TableStructAndData : EntityDto<Guid>
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public bool Single { get; set; }
        public int SortIndex { get; set; }
        public IEnumerable<IDictionary<string, object>> Data { get; set; }
        public List<FieldGroupStruct> FieldGroupStruct { get; set; }
    }

    public class FieldGroupStruct : EntityDto<Guid>
    {
        public string Name { get; set; }
        public string Tips { get; set; }
        public int SortIndex { get; set; }
        public List<FieldStruct> FieldStruct { get; set; }
    }

    public class FieldStruct : EntityDto<Guid>
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public int Flag { get; set; }
        public string Remark { get; set; }
        public int SortIndex { get; set; }
        public bool Published { get; set; }
        public int? Size { get; set; }
        public int? Scale { get; set; }
        public string DefaultValue { get; set; }
        public FieldType FieldType { get; set; }
        public string Format { get; set; }
        public List<Rule> Rules { get; set; }
    }

    public class CheckDataDto
    {
        public Guid TableGroupId { get; set; }
        public Guid TableId { get; set; }
        public IDictionary<string, object> Data { get; set; }
    }
}

namespace IxvoLio.Abp.LowCode.Dtos.DataModelDtos
{
    public class QueryGroupDto
    {
        public Conjunction Conjunction { get; set; }
        public List<QueryFieldDto> Fields { get; set; }
    }

    public class QueryFieldDto
    {
        public string Name { get; set; }
        public Operation Operation { get; set; }
        public string Value { get; set; }
    }

    public class FieldOrderDto
    {
        public string Name { get; set; }
        public bool Desc { get; set; }
    }
}

namespace IxvoLio.Abp.LowCode
{
    public class FilterDto
    {
        public List<string> Fields { get; set; }
        public QueryGroupDto Query { get; set; }
        public List<FieldOrderDto> Orders { get; set; }
    }

    /// <summary>原数据与标准数据</summary>
    public class StandardDataModelDto
    {
        public object Original { get; set; }
        public object Standard { get; set; }
    }

    public class VerifyUniqueDto
    {
        public Guid TableId { get; set; }
        public string FieldCode { get; set; }
        public string Data { get; set; }
        /// <summary>不参与比较的数据ID</summary>
        public string ExcludeData { get; set; }
    }

    public class ConvertDataModelDto
    {
        public FieldDto Field { get; set; }
        public object Data { get; set; }
    }

    public class ConvertDataModelByFieldIdDto
    {
        public Guid FieldId { get; set; }
        public object Data { get; set; }
    }

    public class DataModelImportDto
    {
        public Guid TableId { get; set; }
        public IRemoteStreamContent File { get; set; }
        public string UserNameColumn { get; set; }
        public ImportRepeat Repeat { get; set; }
        public int StartRow { get; set; }
        public int StartColumn { get; set; }
    }

    public class DataModelImportByBlobDto
    {
        public Guid TableId { get; set; }
        public Guid BlobId { get; set; }
        public int StartRow { get; set; }
        public int StartColumn { get; set; }
        public ImportRepeat Repeat { get; set; }
        public Guid? UserId { get; set; }
        public string userNameColumn { get; set; }
    }

    public class DataModelExportExportDto
    {
        public Guid TableId { get; set; }
        public FilterDto Filter { get; set; }
        public Guid? UserId { get; set; }
    }

    public class DataModelExportByTemplateDto : DataModelExportExportDto
    {
        public Guid? TemplateBlobId { get; set; }
    }

    public class UpdateManyDto
    {
        public Dictionary<string, string> Data { get; set; }
        public FilterDto Filter { get; set; }
    }
}
