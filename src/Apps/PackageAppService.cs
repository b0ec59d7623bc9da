/*
 * Runs the CRUD service for packages: it stores each namespace upper-cased, refuses to create a
 * duplicate namespace and fills in the group DTO on each package it returns. The inherited
 * CrudAppService calls CreateFilteredQueryAsync for list queries and the two mapping overrides for
 * its outputs, and those overrides look up the group from the group repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities;
using Microsoft.AspNetCore.Authorization;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.Repositories;
using IxvoLio.Abp.LowCode.Dtos.PackageDtos;
using System.Linq.Expressions;
using Volo.Abp.Domain.Repositories;
using IxvoLio.Abp.LowCode.Dtos.GroupDtos;

namespace IxvoLio.Abp.LowCode.Apps
{
    public class PackageAppService : CrudAppService<Package, PackageDto, Guid, PackageListDto, CreatePackageDto, UpdatePackageDto>, IPackageAppService
    {
        private readonly IPackageRepository _packageRepository;
        private readonly IGroupRepository _groupRepository;

        public PackageAppService(IPackageRepository packageRepository, IGroupRepository groupRepository)
         : base(packageRepository)
        {
            _packageRepository = packageRepository;
            _groupRepository = groupRepository;
            // Get and GetList share one policy, while Create, Edit and Delete each have their own
            // suffixed policy; the attributes on the methods below reuse these same names.
            GetPolicyName = "LowCode.Package";//设置权限策略为LowCode
            GetListPolicyName = "LowCode.Package";//设置权限策略为LowCode
            CreatePolicyName = "LowCode.Package.Create";//设置权限策略为LowCode
            UpdatePolicyName = "LowCode.Package.Edit";//设置权限策略为LowCode
            DeletePolicyName = "LowCode.Package.Delete";//设置权限策略为LowCode
        }

        /// <summary>
        /// Each filter applies only when its input is set, and the filters that apply are combined
        /// with AND. Because namespaces are stored upper-cased, a Filter of "core" still matches a
        /// namespace "CORE", while Name matching stays a plain substring test.
        /// </summary>
        protected override async Task<IQueryable<Package>> CreateFilteredQueryAsync(PackageListDto input)
        {
            // The text filter matches a name substring, or a namespace whole in any case.
            return (await _packageRepository.WithDetailsAsync().ConfigureAwait(false)).WhereIf(!input.Filter.IsNullOrWhiteSpace(), x => x.Name.Contains(input.Filter) || x.NameSpace.Equals(input.Filter.ToUpper()))
                       .WhereIf(input.Flag.HasValue, x => x.Flag.Equals(input.Flag))
                       .WhereIf(input.GroupId.HasValue, x => x.GroupId.Equals(input.GroupId));
        }

        [Authorize("LowCode.Package.Create")]
        public override async Task<PackageDto> CreateAsync(CreatePackageDto input)
        {
            // The namespace is upper-cased before the duplicate check, so "abc" and "ABC" count as
            // the same namespace, and the stored value matches the upper-casing done by ExistAsync
            // and the filter.
            input.NameSpace = input.NameSpace.ToUpper();
            if (await _packageRepository.ExistAsync(input.NameSpace).ConfigureAwait(false))
                throw new UserFriendlyException($"NameSpace [{input.NameSpace}] is exist");
            return await base.CreateAsync(input).ConfigureAwait(false);
        }

        [Authorize("LowCode.Package")]
        public Task<bool> ExistAsync(string nameSpace)
        {
            // The input is normalized the same way as on create, so the lookup matches the stored
            // upper-case values.
            return _packageRepository.ExistAsync(nameSpace.ToUpper());
        }

        [Authorize("LowCode.Package")]
        public async Task<PackageDto> FindAsync(string nameSpace)
        {
            // Both sides are upper-cased, so any casing of the argument finds the package.
            var model = await _packageRepository.FindAsync(x => x.NameSpace.ToUpper().Equals(nameSpace.ToUpper())).ConfigureAwait(false);
            return await MapToGetOutputDtoAsync(model).ConfigureAwait(false);
        }

        protected override async Task<PackageDto> MapToGetOutputDtoAsync(Package entity)
        {
            var model = await base.MapToGetOutputDtoAsync(entity).ConfigureAwait(false);

            // Group is set only for a package that has a GroupId; otherwise it keeps whatever the
            // base mapping produced.
            if (model != null && model.GroupId.HasValue)
            {
                var group = await _groupRepository.FindAsync(model.GroupId.Value).ConfigureAwait(false);
                model.Group = ObjectMapper.Map<Group, GroupDto>(group);
            }
            return model;
        }

        protected override async Task<List<PackageDto>> MapToGetListOutputDtosAsync(List<Package> entities)
        {
            var models = await base.MapToGetListOutputDtosAsync(entities).ConfigureAwait(false);
            // Each package with a GroupId costs one repository call, so ten such packages mean ten
            // group queries, even when they share a group.
            foreach (var model in models)
            {
                if (model != null && model.GroupId.HasValue)
                {
                    var group = await _groupRepository.FindAsync(model.GroupId.Value).ConfigureAwait(false);
                    model.Group = ObjectMapper.Map<Group, GroupDto>(group);
                }
            }
            return models;
        }
    }
}
