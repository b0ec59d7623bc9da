/*
 * Serves CRUD for package groups through the base service, with permission names set in the
 * constructor, plus extra reads through the same repository. Flag is the common filter: a negative
 * flag means no Flag filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Services;
using IxvoLio.Abp.LowCode.Dtos;
using IxvoLio.Abp.LowCode.Dtos.PackageGroupDtos;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.Repositories;

namespace IxvoLio.Abp.LowCode;

/// <summary>
/// 套餐分组
/// </summary>
public class PackageGroupAppService :
    CrudAppService<PackageGroup, PackageGroupDto, Guid, PackageGroupListDto, CreateOrUpdatePackageGroupDto>,
    IPackageGroupAppService
{
    /// <summary>
    /// Same instance the base service gets, kept under its own type for the custom
    /// PackageGroupAsync query.
    /// </summary>
    private readonly IPackageGroupRepository _packageGroupRepository;

    public PackageGroupAppService(IPackageGroupRepository repository) : base(repository)
    {
        _packageGroupRepository = repository;
        // Both reads share one permission, while create, edit and delete each need their own.
        GetPolicyName = "LowCode.PackageGroup";
        GetListPolicyName = "LowCode.PackageGroup";
        CreatePolicyName = "LowCode.PackageGroup.Create";
        UpdatePolicyName = "LowCode.PackageGroup.Edit";
        DeletePolicyName = "LowCode.PackageGroup.Delete";
    }

    public async Task<bool> CheckAsync(Guid packageGroupId)
    {
        var result = await _packageGroupRepository.FindAsync(packageGroupId);
        // False both when no row is found (null) and when Flag is anything but 1.
        return result is { Flag: 1 };
    }
        
    [Authorize("LowCode.PackageGroup")]
    public async Task<PackageGroupDto> PackageGroupAsync(Guid packageGroupId)
    {
        var result = await _packageGroupRepository.PackageGroupAsync(packageGroupId);
        return ObjectMapper.Map<PackageGroup, PackageGroupDto>(result);
    }

    [Authorize("LowCode.PackageGroup")]
    public async Task<List<PackageGroupDto>> List(int flag)
    {
        var queryable = await _packageGroupRepository.GetQueryableAsync();

        // For example, flag -1 returns every group and flag 0 returns only groups with Flag 0.
        var data = queryable.WhereIf(flag >= 0, pg => pg.Flag == flag).ToList();
        return ObjectMapper.Map<List<PackageGroup>, List<PackageGroupDto>>(data);
    }

    [Authorize("LowCode.PackageGroup")]
    protected override async Task<IQueryable<PackageGroup>> CreateFilteredQueryAsync(PackageGroupListDto input)
    {
        var queryable = await _packageGroupRepository.GetQueryableAsync();

        // A blank or whitespace keyword skips the name filter; otherwise Name must contain it.
        return queryable
            .WhereIf(input.Flag >= 0, pg => pg.Flag == input.Flag)
            .WhereIf(!string.IsNullOrWhiteSpace(input.KeyWord), pg => pg.Name.Contains(input.KeyWord));
    }
}
