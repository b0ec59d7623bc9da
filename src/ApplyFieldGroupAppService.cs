/*
 * Provides create, read, update, delete and filtered listing of ApplyFieldGroup entities through
 * ABP's CrudAppService, mapping them to and from DTOs. The constructor sets the permission checked
 * for each operation, CreateFilteredQueryAsync narrows list queries, and a separate lookup calls
 * the repository's own single-group fetch.
 */
using IxvoLio.Abp.LowCode.Dtos.ApplyFieldGroupDtos;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.Repositories;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;

namespace IxvoLio.Abp.LowCode
{
    public class ApplyFieldGroupAppService
    : CrudAppService<
        ApplyFieldGroup,
        ApplyFieldGroupDto,
        Guid,
        ApplyFieldGroupListDto,
        CreateOrUpdateApplyFieldGroupDto>,
        IApplyFieldGroupAppService
    {
        /// <summary>
        /// Kept as the concrete repository type so that its custom methods can be called.
        /// </summary>
        private readonly IApplyFieldGroupRepository _applyFieldGroupRepository;

        public ApplyFieldGroupAppService(IApplyFieldGroupRepository repository) : base(repository)
        {
            _applyFieldGroupRepository = repository;
            // Get and list share one permission, while create, edit and delete each need their
            // own.
            GetPolicyName = "LowCode.ApplyFieldGroup";
            GetListPolicyName = "LowCode.ApplyFieldGroup";
            CreatePolicyName = "LowCode.ApplyFieldGroup.Create";
            UpdatePolicyName = "LowCode.ApplyFieldGroup.Edit";
            DeletePolicyName = "LowCode.ApplyFieldGroup.Delete";
        }

        [Authorize("LowCode.ApplyFieldGroup")]
        protected override async Task<IQueryable<ApplyFieldGroup>> CreateFilteredQueryAsync(ApplyFieldGroupListDto input)
        {
            // Each filter applies only when its input is set. A negative Flag, a null or empty
            // table id, or a blank keyword leaves that field unfiltered, and the keyword can match
            // either Name or Tips.
            var queryable = (await _applyFieldGroupRepository.GetQueryableAsync())
                .WhereIf(input.Flag >= 0, a => a.Flag == input.Flag)
                .WhereIf(input.ApplyTableId.HasValue
                && input.ApplyTableId != Guid.Empty, a => a.ApplyTableId == input.ApplyTableId)
                .WhereIf(!string.IsNullOrWhiteSpace(input.KeyWord), a => a.Name.Contains(input.KeyWord)
                || a.Tips.Contains(input.KeyWord));
            return queryable;
        }

        [Authorize("LowCode.ApplyFieldGroup")]
        public async Task<ApplyFieldGroupDto> ApplyFieldGroupAsync(Guid applyFieldGroupId)
        {
            var entity = await _applyFieldGroupRepository.ApplyFieldGroupAsync(applyFieldGroupId);
            var dto = ObjectMapper.Map<ApplyFieldGroup, ApplyFieldGroupDto>(entity);
            return dto;
        }
    }
}
