/*
 * Offers standard CRUD for field definitions through ABP's CrudAppService. Only creation is
 * customized: it first rejects a code already present in the same table.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace IxvoLio.Abp.LowCode.DataModels
{
    public class FieldAppService : CrudAppService<
        Field,
        FieldDto,
        Guid,
        FieldListDto,
        CreateOrUpdateFieldDto>, IFieldAppService
    {
        private readonly IFieldRepository _repository;

        /// <summary>
        /// The same repository goes to the base class and is kept typed here so CodeExistAsync can
        /// be called.
        /// </summary>
        public FieldAppService(IFieldRepository repository) : base(repository)
        {
            _repository = repository;
        }

        public override async Task<FieldDto> CreateAsync(CreateOrUpdateFieldDto input)
        {
            // The check is scoped by TableId, so one code can appear in different tables.
            if(await _repository.CodeExistAsync(input.Code, input.TableId).ConfigureAwait(false))
            {
                throw new BusinessException("Code Is Exist");
            }
            var dto = await base.CreateAsync(input).ConfigureAwait(false);
            return dto;
        }
    }
}
