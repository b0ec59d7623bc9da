/*
 * Registers the AutoMapper maps between the low-code entities, background job arguments and their
 * DTOs, which the application services reach through the object mapper. Most read maps also run in
 * reverse, while create and update DTOs map only onto entities. The module validates this profile,
 * so each destination member must be mapped or explicitly ignored, or configuration fails.
 */
using AutoMapper;
using IxvoLio.Abp.LowCode.BackgroundJobs;
using IxvoLio.Abp.LowCode.Dtos;
using IxvoLio.Abp.LowCode.Dtos.ApplyDtos;
using IxvoLio.Abp.LowCode.Dtos.ApplyFieldDtos;
using IxvoLio.Abp.LowCode.Dtos.ApplyFieldGroupDtos;
using IxvoLio.Abp.LowCode.Dtos.ApplyTableDtos;
using IxvoLio.Abp.LowCode.Dtos.ApplyTableGroupDtos;
using IxvoLio.Abp.LowCode.Dtos.DataModelDtos;
using IxvoLio.Abp.LowCode.Dtos.DesignDtos;
using IxvoLio.Abp.LowCode.Dtos.FieldDtos;
using IxvoLio.Abp.LowCode.Dtos.GroupDtos;
using IxvoLio.Abp.LowCode.Dtos.PackageDtos;
using IxvoLio.Abp.LowCode.Dtos.PackageGroupDtos;
using IxvoLio.Abp.LowCode.Dtos.TableDtos;
using IxvoLio.Abp.LowCode.Dtos.TableGroupDtos;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.Enums;

namespace IxvoLio.Abp.LowCode;

public class LowCodeApplicationAutoMapperProfile : Profile
{
    public LowCodeApplicationAutoMapperProfile()
    {
        CreateMap<Group, GroupDto>().ReverseMap();
        // Create and update DTOs map one way only, so this profile never turns an entity back into
        // them.
        CreateMap<UpdateGroupDto, Group>(MemberList.Destination);
        CreateMap<CreateGroupDto, Group>(MemberList.Destination);
        // The DTO's Group is not copied from the package, and the table and field maps below do
        // the same.
        CreateMap<Package, PackageDto>()
            .Ignore(x => x.Group)
            .ReverseMap();
        CreateMap<UpdatePackageDto, Package>(MemberList.Destination);
        CreateMap<CreatePackageDto, Package>(MemberList.Destination);
        CreateMap<Table, TableDto>()
            .Ignore(x => x.Group)
            .ReverseMap();
        CreateMap<UpdateTableDto, Table>(MemberList.Destination);
        CreateMap<CreateTableDto, Table>(MemberList.Destination);
        CreateMap<Field, FieldDto>()
            .Ignore(x => x.Group)
            .ReverseMap();
        CreateMap<CreateFieldDto, Field>(MemberList.Destination);
        CreateMap<UpdateFieldDto, Field>(MemberList.Destination);
        //DataModelDto
        CreateMap<Filter, FilterDto>().ReverseMap();
        CreateMap<FilterGroup, QueryGroupDto>().ReverseMap();
        CreateMap<FilterField, QueryFieldDto>().ReverseMap();
        CreateMap<FieldOrder, FieldOrderDto>().ReverseMap();
        CreateMap<Design, DesignDto>().ReverseMap();
        CreateMap<CreateDesignDto, Design>(MemberList.Destination);
        // Both directions are registered between the blob import DTO and the import job's
        // arguments.
        CreateMap<DataModelImportArgs, DataModelImportByBlobDto>().ReverseMap();
        // Package and table groups map one way each: from entity to DTO for reads, and from one
        // shared create-or-update DTO onto the entity for writes.
        CreateMap<PackageGroup, PackageGroupDto>();
        CreateMap<CreateOrUpdatePackageGroupDto, PackageGroup>();
        CreateMap<TableGroup, TableGroupDto>();
        CreateMap<CreateOrUpdateTableGroupDto, TableGroup>();
        // An apply is written with its table groups; an update that gives none keeps the stored ones.
        CreateMap<Apply, ApplyDto>();
        CreateMap<CreateOrUpdateApplyDto, Apply>()
            .ForMember(x => x.ApplyTableGroups, o => o.PreCondition(s => s.ApplyTableGroups != null));
        CreateMap<ApplyTableGroup, ApplyTableGroupDto>();
        // ApplyId is not taken from the DTO, so a group keeps the ApplyId it already holds, or the
        // type's default on a new object.
        CreateMap<CreateOrUpdateApplyTableGroupDto, ApplyTableGroup>().Ignore(x => x.ApplyId);
        CreateMap<ApplyTable, ApplyTableDto>();
        CreateMap<CreateOrUpdateApplyTableDto, ApplyTable>();
        CreateMap<ApplyFieldGroup, ApplyFieldGroupDto>();
        CreateMap<CreateOrUpdateApplyFieldGroupDto, ApplyFieldGroup>();
        CreateMap<ApplyField, ApplyFieldDto>();
        CreateMap<CreateOrUpdateApplyFieldDto, ApplyField>();
        // StructDataAsync fills the rows and the field groups itself.
        CreateMap<ApplyTableGroup, StructDataDto>().Ignore(x => x.TableStructAndData);
        CreateMap<Table, TableStructAndData>().Ignore(x => x.Data).Ignore(x => x.FieldGroupStruct);
        // Field group structures are built from the field group DTO rather than the entity, so the
        // source must already be an ApplyFieldGroupDto.
        CreateMap<ApplyFieldGroupDto, FieldGroupStruct>().Ignore(x => x.FieldStruct);
        // Rules on each field structure are left unset by this map.
        CreateMap<Field, FieldStruct>().Ignore(x => x.Rules);
    }
}
