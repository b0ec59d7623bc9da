/*
 * Create, read, update and delete operations for Group entities, built on ABP's CrudAppService and
 * open only to authenticated users. Paged and full listings share one pipeline: optional filters
 * on flag, text, parent, category and group type, then sorting. Codes are uppercased on create and
 * compared case-insensitively when searching.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using IxvoLio.Abp.LowCode.Dtos.GroupDtos;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.Repositories;
namespace IxvoLio.Abp.LowCode
{
    [Authorize]
    public class GroupAppService : CrudAppService<Group,  GroupDto, Guid, GroupListDto,CreateGroupDto,UpdateGroupDto>, IGroupAppService
    {
        private readonly IGroupRepository _groupRepository;
        public GroupAppService(IGroupRepository repository) : base(repository)
        {
            _groupRepository = repository;
        }

        protected override async Task<IQueryable<Group>> CreateFilteredQueryAsync(GroupListDto input)
        {
            return (await _groupRepository.GetQueryableAsync())
                .WhereIf(input.Flag != null, pg => pg.Flag == input.Flag)
                .WhereIf(!string.IsNullOrWhiteSpace(input.Filter), pg => pg.Name.Contains(input.Filter) || pg.Code.ToUpper().Equals(input.Filter.ToUpper()))
                .WhereIf(input.ParentId != null, pg => pg.ParentId == input.ParentId)
                .WhereIf(input.Category != null, pg => pg.Category == input.Category)
                .WhereIf(input.GroupType != null, pg => pg.GroupType == input.GroupType);
        }

        public override Task<GroupDto> CreateAsync(CreateGroupDto input)
        {
            // Storing codes in upper case keeps them in line with the case-insensitive comparisons
            // used in filtering and FindAsync.
            input.Code = input.Code.ToUpper();
            return base.CreateAsync(input);
        }

        protected override IQueryable<Group> ApplySorting(IQueryable<Group> query, GroupListDto input)
        {
            if (!string.IsNullOrWhiteSpace(input.Sorting))
            {
                return base.ApplySorting(query, input);
            }

            // With no Sorting string, groups come back in ascending SortIndex order.
            return query.OrderBy(x => x.SortIndex);
        }



        public async Task<List<GroupDto>> GetAllListAsync(GroupListDto input)
        {
            // The list permission is checked here because this method runs the query pipeline
            // itself.
            await base.CheckGetListPolicyAsync();

            var query = await CreateFilteredQueryAsync(input);

            query = ApplySorting(query, input);

            // No paging is applied, so every matching group is loaded.
            var entities = await AsyncExecuter.ToListAsync(query);

            return await MapToGetListOutputDtosAsync(entities);
        }



        public async Task<GroupDto> FindAsync(Guid? parentId,string code)
        {
            // Both the parent and the code must match, with the code compared ignoring case.
            var entity =  await _groupRepository.FindAsync(x => x.ParentId.Equals(parentId) && x.Code.ToUpper().Equals(code.ToUpper()));
            return await MapToGetOutputDtoAsync(entity);
        }
    }
}
