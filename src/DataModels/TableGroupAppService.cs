using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using IxvoLio.Abp.LowCode.Dtos.TableGroupDtos;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.Repositories;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace IxvoLio.Abp.LowCode.DataModels;


/// <summary>
/// 表格分组
/// </summary>
public class TableGroupAppService
    : CrudAppService<
            TableGroup, //The TableGroup entity
            TableGroupDto, //Used to show TableGroups
            Guid, //Primary key of the TableGroup entity
            TableGroupListDto, //Used for paging/sorting
            CreateOrUpdateTableGroupDto >, //Used to create/update a TableGroup
    ITableGroupAppService //implement the ITableGroupAppService
{
    /// <summary>
    /// Kept alongside the base repository so the typed ITableGroupRepository can be queried
    /// directly.
    /// </summary>
    private readonly ITableGroupRepository _repository;

    public TableGroupAppService(ITableGroupRepository repository)
        : base(repository)
    {
        _repository = repository;
    }

    public async Task<List<TableGroupDto>> TableGroupListAsync(IEnumerable<Guid> tableGroupIdList)
    {
        // Only groups whose Flag is 1 are fetched; other rows are skipped even when their id is
        // requested. Duplicate ids yield each group once.
        var lst = await _repository.GetListAsync(tg => tableGroupIdList.Contains(tg.Id) && tg.Flag == 1).ConfigureAwait(false);
        // Returns null rather than an empty list when no group matches, so callers must check for
        // null before iterating. The mapped list keeps the order the repository returned, not the
        // order of the requested ids.
        return lst.IsNullOrEmpty() ? null : ObjectMapper.Map<List<TableGroup>, List<TableGroupDto>>(lst);
    }
}
