using AutoMapper;
using IxvoLio.Abp.LowCode.BackgroundJobs;
using IxvoLio.Abp.LowCode.Dtos.DataModelDtos;
using IxvoLio.Abp.LowCode.Dtos.DesignDtos;
using IxvoLio.Abp.LowCode.Dtos.FieldDtos;
using IxvoLio.Abp.LowCode.Dtos.GroupDtos;
using IxvoLio.Abp.LowCode.Dtos.PackageDtos;
using IxvoLio.Abp.LowCode.Dtos.ReadDataDtos;
using IxvoLio.Abp.LowCode.Dtos.TableDtos;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.Enums;

namespace IxvoLio.Abp.LowCode;

/// <summary>
/// Maps stored groups, packages, tables, fields, designs, query filters and import job settings to
/// and from service data objects.
/// </summary>
public class LowCodeApplicationAutoMapperProfile : Profile
{
    public LowCodeApplicationAutoMapperProfile()
    {
        // Group maps both ways with every member; the other entities below ignore their Group
        // member instead.
        CreateMap<Group, GroupDto>().ReverseMap();
        // MemberList.Destination makes configuration validation require every Group member to be
        // mapped or ignored, not every input member.
        CreateMap<UpdateGroupDto, Group>(MemberList.Destination);
        CreateMap<CreateGroupDto, Group>(MemberList.Destination);
        // Group is ignored on the way to the data object, so it must be filled by the service;
        // ReverseMap copies the other members back.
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
        CreateMap<QueryGroup, QueryGroupDto>().ReverseMap();
        CreateMap<QueryField, QueryFieldDto>().ReverseMap();
        CreateMap<FieldOrder, FieldOrderDto>().ReverseMap();
        CreateMap<Design, DesignDto>().ReverseMap();
        CreateMap<CreateDesignDto, Design>(MemberList.Destination);
        // The import job settings and the blob import data object map both ways so a request can
        // become job arguments and back.
        CreateMap<DataModelImportArgs, DataModelImportByBlobDto>().ReverseMap();
    }
}
