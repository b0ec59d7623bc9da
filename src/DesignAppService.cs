/*
 * Reads and stores versioned designs for a table id and code through a repository. Saving or
 * publishing a new design clears the latest flag on earlier designs for that table and code. It
 * then numbers the new design one past the highest stored version, deletes any design at that
 * number, and inserts it as latest. Publishing by id only sets the flag on a stored design.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using IxvoLio.Abp.LowCode.Dtos.DesignDtos;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.Repositories;

namespace IxvoLio.Abp.LowCode
{
    public class DesignAppService :
           AbstractKeyReadOnlyAppService<Design, DesignDto, Guid, DesignListDto>,
           IDesignAppService
    {
        private readonly IDesignRepository _repository;

        public DesignAppService(
             IDesignRepository repository
            ) : base(repository)
        {
            _repository = repository;
        }

        protected override Task<Design> GetEntityByIdAsync(Guid id)
        {
            return _repository.GetAsync(id);
        }



        public Task<DesignDto> SaveAsync(CreateDesignDto input)
        {
            return InsertAsync(input);
        }

        public Task<DesignDto> PublishAsync(CreateDesignDto input)
        {
            return InsertAsync(input, true);
        }

        public async Task<DesignDto> PublishAsync(Guid id)
        {
            var design = await _repository.GetAsync(id).ConfigureAwait(false);
            // Only the published flag changes here; the version and the latest flag stay as
            // stored.
            design.Published = true;
            design = await _repository.UpdateAsync(design).ConfigureAwait(false);
            return ObjectMapper.Map<Design, DesignDto>(design);
        }

        private async Task<DesignDto> InsertAsync(CreateDesignDto input, bool isPublish = false)
        {
            var entity = ObjectMapper.Map<CreateDesignDto, Design>(input);
            // The latest flag is cleared on earlier designs before this one takes it.
            await _repository.UpdateIsLatestFalseAsync(input.TableId,input.Code).ConfigureAwait(false);
            entity.Published = isPublish;
            var version = await _repository.GetLastVersionAsync(input.TableId,input.Code).ConfigureAwait(false); 
            // For example, a last version of 3 gives this design version 4.
            entity.Version = version + 1;
            entity.IsLatest = true;
            // Any design already at the new version number is deleted first, so the insert does
            // not add a second one.
            await _repository.DeleteAsync(entity.TableId, input.Code, entity.Version).ConfigureAwait(false);
            entity = await _repository.InsertAsync(entity).ConfigureAwait(false);
            return ObjectMapper.Map<Design, DesignDto>(entity);
        }

    }
}
