/*
 * Provides row-level create, read, update and delete for tables chosen at runtime by a table Guid,
 * forwarding each call to the injected data-model repository and returning its result unchanged.
 * List, count and paging calls first convert the incoming FilterDto to the repository's Filter
 * through the ABP object mapper. Rows travel as plain objects or string-keyed dictionaries, so
 * their shape is not fixed at compile time.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;

namespace IxvoLio.Abp.LowCode.DataModels
{
    public class DataModelAppService : ApplicationService, IDataModelAppService
    {
        private readonly IDataModelRepository _repository;

        public DataModelAppService(IDataModelRepository repository)
        {
            _repository = repository;
        }

        public async Task<int> DeleteByParentIdAsync(Guid tableId, string parentId)
        {
            return await _repository.DeleteByParentIdAsync(tableId, parentId).ConfigureAwait(false);
        }

        public async Task<object> GetAsync(Guid tableId, string id)
        {
            return await _repository.GetAsync(tableId, id).ConfigureAwait(false);
        }


        public async Task<List<object>> GetListAsync(Guid tableId, FilterDto filter = null)
        {
            var f = ObjectMapper.Map<FilterDto, Filter>(filter);
            return await _repository.GetListAsync(tableId, f).ConfigureAwait(false);
        }

        public async Task<long> GetCountAsync(Guid tableId, FilterDto filter = null)
        {
            var f = ObjectMapper.Map<FilterDto, Filter>(filter);
            return await _repository.GetCountAsync(tableId, f).ConfigureAwait(false);
        }
        /// <summary>
        /// Runs two repository queries in sequence with the same mapped filter: one for the
        /// requested page and one for the count, which does not receive skipCount or
        /// maxResultCount. For example, skipCount 20 and maxResultCount 10 ask for rows 21 to 30.
        /// </summary>
        public async Task<object> GetPagedListAsync(Guid tableId, FilterDto filter = null, int skipCount = 0, int maxResultCount = 10)
        {
            var f = ObjectMapper.Map<FilterDto, Filter>(filter);
            var list = await _repository.GetPagedListAsync(tableId, f, skipCount, maxResultCount).ConfigureAwait(false);
            var count = await _repository.GetCountAsync(tableId, f).ConfigureAwait(false);
            // The anonymous object's member names, count and list, become the property names
            // callers see.
            return new { count, list };
        }

        public async Task<object> InsertAsync(Guid tableId, Dictionary<string, object> data)
        {
            return await _repository.InsertAsync(tableId, data).ConfigureAwait(false);
        }

        public async Task<int> UpdateAsync(Guid tableId, string id, Dictionary<string, object> data)
        {
            return await _repository.UpdateAsync(tableId, id, data).ConfigureAwait(false);
        }

        public async Task<int> DeleteAsync(Guid tableId, string id)
        {
            return await _repository.DeleteAsync(tableId, id).ConfigureAwait(false);
        }
    }
}
