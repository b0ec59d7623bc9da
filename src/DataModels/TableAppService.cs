/*
 * Serves create, read, list and publish operations for Table entities on top of the ABP
 * CrudAppService base, with permission names set in the constructor. Reads go through a filtered
 * query or direct repository lookups. Entity results then pass through the overridden mapping
 * methods, which fill each DTO's Group with a separate group repository lookup. Creation
 * upper-cases the code and rejects a code already used in the same package before delegating to
 * the base. Publishing first builds the table through the data model repository, then marks it
 * published.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using IxvoLio.Abp.LowCode.Dtos;
using IxvoLio.Abp.LowCode.Dtos.TableDtos;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.Repositories;

namespace IxvoLio.Abp.LowCode.DataModels
{
    public class TableAppService : CrudAppService<Table, TableDto, Guid, TableListDto, CreateTableDto, UpdateTableDto>, ITableAppService
    {
        private readonly ITableRepository _tableRepository;
        private readonly IDataModelRepository _dataModelRepository;
        private readonly IGroupRepository _groupRepository;

        /// <summary>
        /// The same repository is passed to the base and kept as _tableRepository, so base CRUD and
        /// the custom queries use one store.
        /// </summary>
        public TableAppService(ITableRepository repository, IDataModelRepository dataModelRepository, IGroupRepository groupRepository) :
            base(repository)
        {
            _tableRepository = repository;
            _dataModelRepository = dataModelRepository;
            _groupRepository = groupRepository;
            // The base CRUD methods check these policy names; Get and GetList share the read
            // permission.
            GetPolicyName = "LowCode.Table";
            GetListPolicyName = "LowCode.Table";
            CreatePolicyName = "LowCode.Table.Create";
            UpdatePolicyName = "LowCode.Table.Edit";
            DeletePolicyName = "LowCode.Table.Delete";
        }

        protected override async Task<IQueryable<Table>> CreateFilteredQueryAsync(TableListDto input)
        {
            // WithDetail chooses a query that includes related data instead of the plain
            // queryable.
            var query = input.WithDetail ? await _tableRepository.WithDetailsAsync() : await _tableRepository.GetQueryableAsync();
            // Each filter applies only when its nullable input has a value, so an input with none
            // set returns every table.
            return query.WhereIf(input.Category.HasValue, p => p.Category.Equals(input.Category))
                .WhereIf(input.PackageId.HasValue, p => p.PackageId.Equals(input.PackageId))
                .WhereIf(input.GroupId.HasValue, p => p.GroupId.Equals(input.GroupId));
        }


        [Authorize("LowCode.Table.Create")]
        public async override Task<TableDto> CreateAsync(CreateTableDto input)
        {
            // Code is upper-cased before the existence check, so "abc" and "ABC" collide within a
            // package; ToUpper throws if Code is null.
            input.Code = input.Code.ToUpper();

            // Existence is checked only within the package, so the same code in another package
            // passes.
            if (await _tableRepository.ExistAsync(input.PackageId, input.Code))
                throw new UserFriendlyException(message: "Code Is Exist");

            return await base.CreateAsync(input);
        }

        [Authorize("LowCode.Table")]
        public async Task<List<TableDto>> GetAllListAsync(TableListDto input)
        {
            // Unlike the base list method, no paging is applied: every matching row is loaded
            // after sorting.
            await CheckGetListPolicyAsync();

            var query = await CreateFilteredQueryAsync(input);
            query = ApplySorting(query, input);

            var entities = await AsyncExecuter.ToListAsync(query);
            return await MapToGetListOutputDtosAsync(entities);
        }
        [Authorize("LowCode.Table.Edit")]
        public async Task PublishAsync(Guid id)
        {
            // The table is built before it is marked published, so if the build throws, the
            // publish step is never reached.
            await _dataModelRepository.BuildTableAsync(id);
            await _tableRepository.PublishAsync(id);
        }
        [Authorize("LowCode.Table")]
        public async Task<TableDto> GetAsync(Guid packageId, String code)
        {
            // Matches the code exactly as given, without upper-casing; the repository's GetAsync
            // throws when no table matches.
            var entity = await _tableRepository.GetAsync(x => x.Code == code && x.PackageId == packageId);
            return await MapToGetOutputDtoAsync(entity);
        }

        public async Task<TableDto> FindAsync(Guid packageId, String code)
        {
            // Unlike the read-protected GetAsync, this overload has no Authorize attribute, and
            // its lookup yields null instead of throwing when nothing matches.
            var entity = await _tableRepository.FindAsync(x => x.Code == code && x.PackageId == packageId);
            return await MapToGetOutputDtoAsync(entity);
        }

        public async Task<TableDto> FindAsync(String packageNameSpace, String code)
        {
            var entity = await _tableRepository.FindAsync(packageNameSpace, code);
            return await MapToGetOutputDtoAsync(entity);
        }

        [Authorize("LowCode.Table")]
        public async Task<List<TableDto>> GetListAsync(Guid packageId)
        {
            var entities = await _tableRepository.GetListAsync(x => x.PackageId.Equals(packageId));
            return await MapToGetListOutputDtosAsync(entities);
        }

        [Authorize("LowCode.Table")]
        public async Task<List<TableDto>> GetListAsync(ICollection<Guid> ids)
        {
            var list = new List<Table>();
            // Each id is fetched with its own query, in input order, so one missing id throws and
            // aborts the whole list, and duplicate ids give duplicate entries.
            foreach (var item in ids)
            {
                list.Add(await _tableRepository.GetAsync(item));
            }

            return await MapToGetListOutputDtosAsync(list);
        }

        [Authorize("LowCode.Table")]
        public Task<Boolean> ExistAsync(Guid packageId, String code)
        {
            return _tableRepository.ExistAsync(packageId, code);
        }

        protected async override Task<TableDto> MapToGetOutputDtoAsync(Table entity)
        {
            var dto = await base.MapToGetOutputDtoAsync(entity);
            // The null-conditional skips the group lookup both for a null dto and for tables
            // without a group.
            if (dto?.GroupId != null)
            {
                var group = await _groupRepository.FindAsync(dto.GroupId.Value);
                dto.Group = ObjectMapper.Map<Entities.Group, Dtos.GroupDtos.GroupDto>(group);
            }

            return dto;
        }

        protected override async Task<List<TableDto>> MapToGetListOutputDtosAsync(List<Table> entities)
        {
            var dtos = await base.MapToGetListOutputDtosAsync(entities);
            // Runs one group query per DTO, so ten grouped tables cost ten extra lookups, even
            // when they share one group.
            foreach (var dto in dtos)
            {
                if (dto?.GroupId != null)
                {
                    var group = await _groupRepository.FindAsync(dto.GroupId.Value);
                    dto.Group = ObjectMapper.Map<Entities.Group, Dtos.GroupDtos.GroupDto>(group);
                }
            }

            return dtos;
        }
    }
}
