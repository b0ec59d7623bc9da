/*
 * Handles create, read, update and delete for Apply entities through the inherited CrudAppService,
 * and adds three lookups keyed by provider key or id. Each lookup queries a repository and maps
 * the entities to DTOs with ObjectMapper. The table-group lookup first finds the Apply for a
 * provider key, then loads that Apply's groups from a second repository.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using IxvoLio.Abp.LowCode.Dtos.ApplyDtos;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.Repositories;
using System.Collections.Generic;
using IxvoLio.Abp.LowCode.Dtos.ApplyTableGroupDtos;
using IxvoLio.Abp.LowCode.Dtos;
using IxvoLio.Abp.LowCode.Dtos.ApplyTableDtos;
namespace IxvoLio.Abp.LowCode
{
    /// <summary>
    /// 应用程序服务类，继承自 CrudAppService，用于处理应用程序的增删改查操作。
    /// </summary>
    public class ApplyAppService
        : CrudAppService<
            Apply,
            ApplyDto,
            Guid,
            ApplyListDto,
            CreateOrUpdateApplyDto>,
            IApplyAppService
    {
        /// <summary>
        /// 应用程序表仓储接口实例。
        /// </summary>
        private readonly IApplyRepository _applyRepository;

        /// <summary>
        /// Used only by AppTableGroupListAsync to load the groups that belong to an Apply.
        /// </summary>
        private readonly IApplyTableGroupRepository _applyTableGroupRepository;

        /// <summary>
        /// 构造函数，用于注入应用程序表仓储接口。
        /// </summary>
        /// <param name="repository">应用程序表仓储接口实例。</param>
        public ApplyAppService(IApplyRepository repository, IApplyTableGroupRepository applyTableGroupRepository) : base(repository)
        {
            // The same repository goes to the base class, but it is also kept with its specific
            // type so that custom members such as ApplyAsync can be called.
            _applyRepository = repository;
            _applyTableGroupRepository = applyTableGroupRepository;
        }

        /// <summary>
        /// 获取查询列表。
        /// </summary>
        /// <param name="input">查询参数。</param>
        protected override async Task<IQueryable<Apply>> CreateFilteredQueryAsync(ApplyListDto input)
        {
            var query = await _applyRepository.GetQueryableAsync().ConfigureAwait(false);
            // WhereIf adds the filter only when ProviderKey has text, so a null, empty or
            // whitespace key such as "  " returns every Apply unfiltered.
            return query.WhereIf(!string.IsNullOrWhiteSpace(input.ProviderKey), a => input.ProviderKey == a.ProviderKey);

        }

        /// <summary>
        /// 获取应用列表
        /// </summary>
        /// <param name="providerKeys">应用Key集合</param>
        /// <returns>应用列表</returns>
        public async Task<List<ApplyDto>> ApplyListAsync(IEnumerable<string> providerKeys)
        {
            // Matches on membership in providerKeys, so an empty collection gives an empty list,
            // and each matching Apply appears once even when its key is repeated.
            var list = await _applyRepository.GetListAsync(a => providerKeys.Contains(a.ProviderKey)).ConfigureAwait(false);
            return ObjectMapper.Map<List<Apply>, List<ApplyDto>>(list);
        }

        /// <summary>
        /// 获取应用
        /// </summary>
        /// <param name="applyId">应用Id</param>
        /// <returns>应用数据</returns>
        public async Task<ApplyDto> ApplyAsync(Guid applyId)
        {
            var apply = await _applyRepository.ApplyAsync(applyId).ConfigureAwait(false);
            return ObjectMapper.Map<Apply,ApplyDto>(apply);
        }


        /// <summary>
        /// 获取应用程序表分组列表。
        /// </summary>
        /// <param name="providerKey">应用程序表的 Key。</param>
        /// <returns>对应应用程序表的分组列表。</returns>    
        public async Task<List<ApplyTableGroupDto>> AppTableGroupListAsync(string providerKey)
        {
            var apply = await _applyRepository.FindAsync(a=>a.ProviderKey==providerKey).ConfigureAwait(false);
            if (apply is null)
            { 
                // Returns null rather than an empty list, which lets callers tell an unknown
                // provider key from an Apply that has no groups.
                return null;
            }
            // Only groups whose Flag equals 1 are returned, and groups with any other Flag value
            // are left out.
            var list = await _applyTableGroupRepository.GetListAsync(atg => atg.ApplyId == apply.Id && atg.Flag == 1).ConfigureAwait(false);
            return ObjectMapper.Map<List<ApplyTableGroup>, List<ApplyTableGroupDto>>(list);
        }

    }
}
