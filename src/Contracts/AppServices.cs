using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using IxvoLio.Abp.LowCode.Dtos;
using IxvoLio.Abp.LowCode.Dtos.ApplyDtos;
using IxvoLio.Abp.LowCode.Dtos.ApplyFieldDtos;
using IxvoLio.Abp.LowCode.Dtos.ApplyFieldGroupDtos;
using IxvoLio.Abp.LowCode.Dtos.ApplyTableDtos;
using IxvoLio.Abp.LowCode.Dtos.ApplyTableGroupDtos;
using IxvoLio.Abp.LowCode.Dtos.DesignDtos;
using IxvoLio.Abp.LowCode.Dtos.FieldDtos;
using IxvoLio.Abp.LowCode.Dtos.GroupDtos;
using IxvoLio.Abp.LowCode.Dtos.PackageDtos;
using IxvoLio.Abp.LowCode.Dtos.PackageGroupDtos;
using IxvoLio.Abp.LowCode.Dtos.TableDtos;
using IxvoLio.Abp.LowCode.Dtos.TableGroupDtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Modularity;

namespace IxvoLio.Abp.LowCode
{
    public class LowCodeApplicationContractsModule : AbpModule { }

    public interface IGroupAppService : ICrudAppService<GroupDto, Guid, GroupListDto, CreateGroupDto, UpdateGroupDto>
    {
        Task<List<GroupDto>> GetAllListAsync(GroupListDto input);
        Task<GroupDto> FindAsync(Guid? parentId, string code);
    }

    public interface IPackageGroupAppService : ICrudAppService<PackageGroupDto, Guid, PackageGroupListDto, CreateOrUpdatePackageGroupDto>
    {
        Task<bool> CheckAsync(Guid packageGroupId);
        Task<PackageGroupDto> PackageGroupAsync(Guid packageGroupId);
        Task<List<PackageGroupDto>> List(int flag);
    }

    public interface IPackageAppService : ICrudAppService<PackageDto, Guid, PackageListDto, CreatePackageDto, UpdatePackageDto>
    {
        Task<bool> ExistAsync(string nameSpace);
        Task<PackageDto> FindAsync(string nameSpace);
    }

    public interface ITableGroupAppService : ICrudAppService<TableGroupDto, Guid, TableGroupListDto, CreateOrUpdateTableGroupDto>
    {
        Task<List<TableGroupDto>> TableGroupListAsync(IEnumerable<Guid> tableGroupIdList);
    }

    public interface ITableAppService : ICrudAppService<TableDto, Guid, TableListDto, CreateTableDto, UpdateTableDto>
    {
        Task<List<TableDto>> GetAllListAsync(TableListDto input);
        Task PublishAsync(Guid id);
        Task<TableDto> GetAsync(Guid packageId, string code);
        Task<TableDto> FindAsync(Guid packageId, string code);
        Task<TableDto> FindAsync(string packageNameSpace, string code);
        Task<List<TableDto>> GetListAsync(Guid packageId);
        Task<List<TableDto>> GetListAsync(ICollection<Guid> ids);
        Task<bool> ExistAsync(Guid packageId, string code);
    }

    public interface IFieldAppService : ICrudAppService<FieldDto, Guid, FieldListDto, CreateFieldDto, UpdateFieldDto>
    {
        Task<bool> ExistAsync(Guid tableId, string code);
        Task<FieldDto> GetAsync(Guid tableId, string code);
        Task<FieldDto> FindAsync(Guid tableId, string code);
        Task<List<FieldDto>> GetListAsync(Guid tableId);
        Task<List<FieldDto>> GetListAsync(ICollection<Guid> ids);
    }

    public interface IDesignAppService : IReadOnlyAppService<DesignDto, Guid, DesignListDto>
    {
        Task<DesignDto> SaveAsync(CreateDesignDto input);
        Task<DesignDto> PublishAsync(CreateDesignDto input);
        Task<DesignDto> PublishAsync(Guid id);
    }

    public interface IApplyAppService : ICrudAppService<ApplyDto, Guid, ApplyListDto, CreateOrUpdateApplyDto>
    {
        Task<List<ApplyDto>> ApplyListAsync(IEnumerable<string> providerKeys);
        Task<ApplyDto> ApplyAsync(Guid applyId);
        Task<List<ApplyTableGroupDto>> AppTableGroupListAsync(string providerKey);
    }

    public interface IApplyTableAppService : ICrudAppService<ApplyTableDto, Guid, ApplyTableListDto, CreateOrUpdateApplyTableDto>
    {
        Task<ApplyTableDto> ApplyTableAsync(Guid applyTableId);
        Task<List<TableDetailDto>> TableListAsync(Guid appTableGroupId);
        Task<object> StructDataAsync(string providerKey, Guid tableGroupId, string bussinessVal, string bussinessKey = "ParentId");
        Task<List<string>> CheckDataAsync(CheckDataDto checkDataDto);
        Task<List<string>> SpeedCheckDataAsync(string providerKey, string bussinessVal, string bussinessKey = "ParentId");
    }

    public interface IApplyFieldGroupAppService : ICrudAppService<ApplyFieldGroupDto, Guid, ApplyFieldGroupListDto, CreateOrUpdateApplyFieldGroupDto>
    {
        Task<ApplyFieldGroupDto> ApplyFieldGroupAsync(Guid applyFieldGroupId);
    }

    public interface IApplyFieldAppService : ICrudAppService<ApplyFieldDto, Guid, ApplyFieldListDto, CreateOrUpdateApplyFieldDto>
    {
        Task<List<FieldDetailDto>> FieldListAsync(Guid appFieldGroupId);
    }

    public interface IOfficeAppService : IApplicationService
    {
        Task<Stream> ExportTableAsync(Guid? packageId);
        Task<Stream> ExportFieldAsync(Guid? tableId);
        Task<Stream> DownLoadTemplateAsync(DownLoadTemplateDto downLoadTemplateDto);
    }

    public interface IDataModelAppService : IApplicationService
    {
        Task<int> DeleteByParentIdAsync(Guid tableId, string parentId);
        Task<int> DeleteByFilterAsync(Guid tableId, FilterDto filter = null);
        Task<IDictionary<string, object>> GetAsync(Guid tableId, string id, string[] fields = null);
        Task<IEnumerable<IDictionary<string, object>>> GetListAsync(Guid tableId, FilterDto filter = null);
        Task<long> GetCountAsync(Guid tableId, FilterDto filter = null);
        Task<string> GetSumAsync(Guid tableId, string field, FilterDto filter = null);
        Task<string> GetMaxAsync(Guid tableId, string field, FilterDto filter = null);
        Task<string> GetMinAsync(Guid tableId, string field, FilterDto filter = null);
        Task<string> GetAverageAsync(Guid tableId, string field, FilterDto filter = null);
        Task<PagedResultDto<IDictionary<string, object>>> GetPagedListAsync(Guid tableId, FilterDto filter = null, int skipCount = 0, int maxResultCount = 10);
        Task<IDictionary<string, StandardDataModelDto>> GetStandardAsync(Guid tableId, string id, string[] fields = null);
        Task<IEnumerable<IDictionary<string, StandardDataModelDto>>> GetStandardListAsync(Guid tableId, FilterDto filter = null);
        Task<PagedResultDto<IDictionary<string, StandardDataModelDto>>> GetStandardPagedListAsync(Guid tableId, FilterDto filter = null, int skipCount = 0, int maxResultCount = 10);
        Task<bool> VerifyUniqueAsync(VerifyUniqueDto input);
        Task<StandardDataModelDto> ConvertDataModelAsync(ConvertDataModelDto input);
        Task<StandardDataModelDto> ConvertDataModelAsync(ConvertDataModelByFieldIdDto input);
        Task ImportAsync(DataModelImportDto input);
        Task ImportAsync(DataModelImportByBlobDto input);
        Task ExportAsync(DataModelExportExportDto input);
        Task ExportAsync(DataModelExportByTemplateDto input);
        Task<string> InsertAsync(Guid tableId, Dictionary<string, string> data);
        Task<List<string>> InsertManyAsync(Guid tableId, List<Dictionary<string, string>> list);
        Task<int> InsertAllAsync(Guid tableId, List<Dictionary<string, string>> list);
        Task<int> UpdateAsync(Guid tableId, string id, Dictionary<string, string> data);
        Task<List<object>> UpdateManyAsync(Guid tableId, ICollection<Dictionary<string, object>> list);
        Task<int> UpdateByFilterAsync(Guid tableId, UpdateManyDto input);
        Task<int> DeleteAsync(Guid tableId, string id);
    }
}
