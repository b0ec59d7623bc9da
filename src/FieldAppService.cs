/*
 * Provides create, read, update and delete operations for Field entities on top of ABP's
 * CrudAppService, keyed by Guid and scoped by table. Codes are upper-cased on create, and every
 * lookup by code upper-cases its argument, so callers can use any casing. Both mapping overrides
 * attach the field's Group DTO after the base mapping, with one group repository lookup for each
 * field that has a GroupId. Each added or overridden operation carries an Authorize attribute
 * matching the policy names set in the constructor.
 */
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using IxvoLio.Abp.LowCode.Dtos.FieldDtos;
using IxvoLio.Abp.LowCode.Dtos.GroupDtos;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.Repositories;

namespace IxvoLio.Abp.LowCode;

public class FieldAppService : CrudAppService<Field, FieldDto, Guid, FieldListDto, CreateFieldDto, UpdateFieldDto>, IFieldAppService
{
   /// <summary>
   /// This is the same repository the base class receives, kept typed so the table-scoped
   /// ExistAsync and GetListAsync overloads can be reached.
   /// </summary>
   private readonly IFieldRepository _repository;
   private readonly IGroupRepository _groupRepository;

   public FieldAppService(IFieldRepository repository, IGroupRepository groupRepository) : base(repository)
   {
      _repository = repository;
      _groupRepository = groupRepository;
      // The base class checks these policy names before its own get, list, create, update and
      // delete operations.
      GetPolicyName = "LowCode.Field";
      GetListPolicyName = "LowCode.Field";
      CreatePolicyName = "LowCode.Field.Create";
      UpdatePolicyName = "LowCode.Field.Edit";
      DeletePolicyName = "LowCode.Field.Delete";
   }

   protected override async Task<IQueryable<Field>> CreateFilteredQueryAsync(FieldListDto input)
   {
      // Starts from the query with details included, and each filter applies only when its input
      // is set. Code must equal the filter ignoring case, while Name only needs to contain it:
      // filter "ab" matches code "AB" or name "Tab".
      var query = await _repository.WithDetailsAsync().ConfigureAwait(false);
      return query
         .WhereIf(input.Flag.HasValue, p => p.Flag.Equals(input.Flag))
         .WhereIf(!input.Filter.IsNullOrWhiteSpace(), x => x.Code.ToUpper().Equals(input.Filter.ToUpper()) || x.Name.Contains(input.Filter))
         .WhereIf(input.TableId.HasValue, p => p.TableId.Equals(input.TableId))
         .WhereIf(input.GroupId.HasValue, p => p.GroupId.Equals(input.GroupId));
   }

   [Authorize("LowCode.Field.Create")]
   public override async Task<FieldDto> CreateAsync(CreateFieldDto input)
   {
      // The code is upper-cased before the duplicate check and before it is saved, so "name" and
      // "NAME" in the same table collide.
      input.Code = input.Code.ToUpper();
      var exist = await _repository.ExistAsync(input.TableId, input.Code).ConfigureAwait(false);
      if (exist)
      {
         throw new UserFriendlyException($"code [{input.Code}] is exist");
      }
      return await base.CreateAsync(input).ConfigureAwait(false);
   }

   [Authorize("LowCode.Field")]
   public Task<bool> ExistAsync(Guid tableId, string code) => _repository.ExistAsync(tableId, code.ToUpper());

   [Authorize("LowCode.Field")]
   public async Task<FieldDto> GetAsync(Guid tableId, string code)
   {
      // Repository GetAsync throws when no field matches, whereas FindAsync below returns null.
      var entity = await _repository.GetAsync(x => x.TableId.Equals(tableId) && x.Code.Equals(code.ToUpper())).ConfigureAwait(false);
      return await MapToGetOutputDtoAsync(entity).ConfigureAwait(false);
   }

   [Authorize("LowCode.Field")]
   public async Task<FieldDto> FindAsync(Guid tableId, string code)
   {
      var entity = await _repository.FindAsync(x => x.TableId.Equals(tableId) && x.Code.Equals(code.ToUpper())).ConfigureAwait(false);
      return await MapToGetOutputDtoAsync(entity).ConfigureAwait(false);
   }

   [Authorize("LowCode.Field")]
   public async Task<List<FieldDto>> GetListAsync(Guid tableId)
   {
      var entities = await _repository.GetListAsync(tableId).ConfigureAwait(false);
      return await MapToGetListOutputDtosAsync(entities).ConfigureAwait(false);
   }

   [Authorize("LowCode.Field")]
   public async Task<List<FieldDto>> GetListAsync(ICollection<Guid> ids)
   {
      // Each id is looked up separately. Ids with no field are skipped, the input order is kept,
      // and a repeated id yields the field twice.
      var entities = new List<Field>();
      foreach (var id in ids)
      {
         var entity = await _repository.FindAsync(id).ConfigureAwait(false);
         if (entity is not null)
         {
            entities.Add(entity);
         }
      }
      return await MapToGetListOutputDtosAsync(entities).ConfigureAwait(false);
   }

   protected override async Task<FieldDto> MapToGetOutputDtoAsync(Field entity)
   {
      var dto = await base.MapToGetOutputDtoAsync(entity).ConfigureAwait(false);

      // The property pattern also guards against a null DTO, so the group lookup runs only for a
      // mapped field with a GroupId.
      if (dto is { GroupId: not null })
      {
         var group = await _groupRepository.FindAsync(dto.GroupId.Value).ConfigureAwait(false);
         dto.Group = ObjectMapper.Map<Group, GroupDto>(group);
      }
      return dto;
   }

   protected override async Task<List<FieldDto>> MapToGetListOutputDtosAsync(List<Field> entities)
   {
      var dtos = await base.MapToGetListOutputDtosAsync(entities).ConfigureAwait(false);
      // This is a deferred filter over the mapped list, so setting Group here changes the same DTO
      // objects returned below.
      var dtosWithGroup = dtos.Where(dto => dto.GroupId.HasValue);
      foreach (var dto in dtosWithGroup)
      {
         var group = await _groupRepository.FindAsync(dto.GroupId.Value).ConfigureAwait(false);
         dto.Group = ObjectMapper.Map<Group, GroupDto>(group);
      }
      return dtos;
   }
}
