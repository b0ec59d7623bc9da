/*
 * Application service for the links that tie fields to an apply field group: standard create,
 * read, update and delete on those link rows, plus a query that returns field details for one
 * group. That query joins the link rows to the field rows, so it relies on both repositories
 * passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IxvoLio.Abp.LowCode.Dtos.ApplyFieldDtos;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.Repositories;
using Volo.Abp.Application.Services;

namespace IxvoLio.Abp.LowCode;

// 应用字段
public class ApplyFieldAppService :
    CrudAppService<
        ApplyField,
        ApplyFieldDto,
        Guid,
        ApplyFieldListDto,
        CreateOrUpdateApplyFieldDto>,
    IApplyFieldAppService
{
    private readonly IApplyFieldRepository _applyFieldRepository;
    private readonly IFieldRepository _fieldRepository;

    /// <summary>
    /// The same repository instance feeds the base CRUD operations and the typed field used by
    /// FieldListAsync.
    /// </summary>
    public ApplyFieldAppService(
        IApplyFieldRepository repository,
        IFieldRepository fieldRepository)
        : base(repository)
    {
        _applyFieldRepository = repository;
        _fieldRepository = fieldRepository;

        // Reading a single link and reading the list share one permission, while create, edit and
        // delete each require their own.
        GetPolicyName = "LowCode.ApplyField";
        GetListPolicyName = "LowCode.ApplyField";
        CreatePolicyName = "LowCode.ApplyField.Create";
        UpdatePolicyName = "LowCode.ApplyField.Edit";
        DeletePolicyName = "LowCode.ApplyField.Delete";
    }

    /// <summary>
    /// Returns only published fields linked to the given group, as an inner join: links whose field
    /// is missing or unpublished are dropped, an unknown group yields an empty list, and a field
    /// linked twice appears twice.
    /// </summary>
    public async Task<List<FieldDetailDto>> FieldListAsync(Guid appFieldGroupId)
    {
        // fieldQueryable holds the field rows and applyFieldQueryable holds the group-to-field link rows.
        var fieldQueryable      = await _fieldRepository.GetQueryableAsync().ConfigureAwait(false);
        var applyFieldQueryable = await _applyFieldRepository.GetQueryableAsync().ConfigureAwait(false);

        // The query runs when ToList is called; each result carries both the field's Id and the
        // link row's Id as ApplyFieldId.
        return applyFieldQueryable
            .Where(at => at.ApplyFieldGroupId == appFieldGroupId)
            .Join(fieldQueryable.Where(f => f.Published),
                at => at.FieldId,//左侧字段
                t => t.Id,//右侧字段
                (at,t) => new FieldDetailDto
                {
                    Id                = t.Id,
                    Code              = t.Code,
                    Name              = t.Name,
                    Flag              = t.Flag,
                    SortIndex         = t.SortIndex,
                    Remark            = t.Remark,
                    Published         = t.Published,
                    Size              = t.Size,
                    Scale             = t.Scale,
                    DefaultValue      = t.DefaultValue,
                    FieldType         = t.FieldType,
                    Format            = t.Format,
                    IsPrimary         = t.IsPrimary,
                    IsIdentity        = t.IsIdentity,
                    ApplyFieldId      = at.Id,
                    TableId           = t.TableId
                }).ToList();
    }
}
