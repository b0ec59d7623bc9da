/*
 * Exposes runtime create, read, update, delete, aggregate, paging, import and export operations
 * over low-code tables identified by a table id. Nearly all storage work goes to
 * IDataModelRepository, after any FilterDto is mapped to the domain Filter. Write methods first
 * turn incoming string dictionaries into object dictionaries through the private Convert helpers.
 * The Standard read methods load the table with its fields, fetch raw rows, and pass each value
 * through ConvertDataModel, which asks a field type provider for a standardized form and caches it
 * for five minutes per field id and value. Import and export methods only check input, store
 * uploaded bytes as a blob and enqueue background jobs, so the file processing itself runs later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Caching;
using Volo.Abp.Guids;
using IxvoLio.Abp.LowCode.BackgroundJobs;
using IxvoLio.Abp.LowCode.Dtos.FieldDtos;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.Repositories;
using IxvoLio.Abp.Platform.Blobs;

namespace IxvoLio.Abp.LowCode;

/// <summary>
/// A bare Authorize attribute on the class means every public method here needs an authenticated
/// caller, which also lets CurrentUser.Id serve as the default owner of import and export jobs.
/// </summary>
[Authorize]
public class DataModelAppService : ApplicationService, IDataModelAppService
{
    private readonly IGuidGenerator _guidGenerator;
    private readonly IFieldRepository _fieldRepository;
    private readonly IBackgroundJobManager _backgroundJobManager;
    private readonly IBlobFileAppService _blobFileAppService;
    private readonly IDataModelRepository _repository;
    /// <summary>
    /// Shared by every call to ConvertDataModel, so standardized values are reused across requests
    /// and users until their five-minute expiry.
    /// </summary>
    private readonly IDistributedCache<StandardDataModelCacheItem> _standardDataCache;
    /// <summary>
    /// Supplies the provider list that ConvertDataModel searches by matching provider Id against
    /// Field.FieldType.
    /// </summary>
    private readonly IFieldTypeProviderManager _fieldTypeProviderManager;
    /// <summary>
    /// Used only to load a table's Fields, so raw row keys can be matched to field definitions
    /// before standardizing.
    /// </summary>
    private readonly ITableRepository _tableRepository;

    public DataModelAppService(IGuidGenerator guidGenerator, IFieldRepository fieldRepository,
        IBackgroundJobManager backgroundJobManager, IBlobFileAppService blobFileAppService,
        IDataModelRepository repository, IDistributedCache<StandardDataModelCacheItem> standardDataCache,
        IFieldTypeProviderManager fieldTypeProviderManager, ITableRepository tableRepository)
    {
        _guidGenerator = guidGenerator;
        _fieldRepository = fieldRepository;
        _backgroundJobManager = backgroundJobManager;
        _blobFileAppService = blobFileAppService;
        _repository = repository;
        _standardDataCache = standardDataCache;
        _fieldTypeProviderManager = fieldTypeProviderManager;
        _tableRepository = tableRepository;
    }

    /// <summary>
    /// 关联删除,根据父级id删除
    /// </summary>
    /// <param name="tableId"></param>
    /// <param name="parentId"></param>
    /// <returns></returns>
    public async Task<int> DeleteByParentIdAsync(Guid tableId, string parentId)
    {
        return await _repository.DeleteByParentIdAsync(tableId, parentId);
    }

    /// <summary>
    /// 根据过滤器删除数据
    /// </summary>
    /// <param name="tableId"></param>
    /// <param name="filter"></param>
    /// <returns></returns>
    public Task<int> DeleteByFilterAsync(Guid tableId, FilterDto filter = null)
    {
        // The filter defaults to null and is passed through the mapper unchanged in shape, so the
        // repository decides what a missing filter deletes.
        return _repository.DeleteByFilterAsync(tableId, ObjectMapper.Map<FilterDto, Filter>(filter));
    }

    /// <summary>
    /// 根据数据ID查询数据
    /// </summary>
    /// <param name="tableId"></param>
    /// <param name="id"></param>
    /// <param name="fields"></param>
    /// <returns></returns>
    public async Task<IDictionary<string, object>> GetAsync(Guid tableId, string id, string[] fields = null)
    {
        return await _repository.GetAsync(tableId, id, fields);
    }

    public async Task<IEnumerable<IDictionary<string, object>>> GetListAsync(Guid tableId, FilterDto filter = null)
    {
        var f = ObjectMapper.Map<FilterDto, Filter>(filter);
        return await _repository.GetListAsync(tableId, f);
    }

    public async Task<long> GetCountAsync(Guid tableId, FilterDto filter = null)
    {
        var f = ObjectMapper.Map<FilterDto, Filter>(filter);
        return await _repository.GetCountAsync(tableId, f);
    }

    /// <summary>
    /// 获取某个字段的总和
    /// </summary>
    /// <param name="tableId"></param>
    /// <param name="field"></param>
    /// <param name="filter"></param>
    /// <returns></returns>
    public async Task<string> GetSumAsync(Guid tableId, string field, FilterDto filter = null)
    {
        // The aggregate comes back as a string through ToString, and a null repository result
        // stays null instead of becoming an empty string.
        var result = await _repository.GetSumAsync(tableId, field, ObjectMapper.Map<FilterDto, Filter>(filter));
        return result?.ToString();
    }

    /// <summary>
    /// 获取最大值
    /// </summary>
    /// <param name="tableId"></param>
    /// <param name="field"></param>
    /// <param name="filter"></param>
    /// <returns></returns>
    public async Task<string> GetMaxAsync(Guid tableId, string field, FilterDto filter = null)
    {
        var result = await _repository.GetMaxAsync(tableId, field, ObjectMapper.Map<FilterDto, Filter>(filter));
        // Same string conversion as GetSumAsync, so callers get the maximum as text and must parse
        // it themselves if they need a number.
        return result?.ToString();
    }

    /// <summary>
    /// 获取最小值
    /// </summary>
    /// <param name="tableId"></param>
    /// <param name="field"></param>
    /// <param name="filter"></param>
    /// <returns></returns>
    public async Task<string> GetMinAsync(Guid tableId, string field, FilterDto filter = null)
    {
        var result = await _repository.GetMinAsync(tableId, field, ObjectMapper.Map<FilterDto, Filter>(filter));
        return result?.ToString();
    }

    /// <summary>
    /// 获取平均值
    /// </summary>
    /// <param name="tableId"></param>
    /// <param name="field"></param>
    /// <param name="filter"></param>
    /// <returns></returns>
    public async Task<string> GetAverageAsync(Guid tableId, string field, FilterDto filter = null)
    {
        var result = await _repository.GetAverageAsync(tableId, field, ObjectMapper.Map<FilterDto, Filter>(filter));
        return result?.ToString();
    }

    /// <summary>
    /// 获取分页列表
    /// </summary>
    /// <param name="tableId"></param>
    /// <param name="filter"></param>
    /// <param name="skipCount"></param>
    /// <param name="maxResultCount"></param>
    /// <returns></returns>
    public async Task<PagedResultDto<IDictionary<string, object>>> GetPagedListAsync(Guid tableId,
        FilterDto filter = null, int skipCount = 0, int maxResultCount = 10)
    {
        // The mapped filter is reused for both calls, so the total count and the page are computed
        // over the same conditions.
        var f = ObjectMapper.Map<FilterDto, Filter>(filter);
        // The count ignores skipCount and maxResultCount, so TotalCount reports all matching rows
        // while Items holds only the requested page.
        var count = await _repository.GetCountAsync(tableId, f);
        var dataDics = await _repository.GetPagedListAsync(tableId, f, skipCount, maxResultCount);
        return new PagedResultDto<IDictionary<string, object>>(count, dataDics.ToList());
    }

    /// <summary>
    /// 获取标准数据
    /// 标准数据示例：
    /// {
    /// text:'原数据',
    /// standard:'标准数据',
    /// other:'其他可扩展数据'
    /// }
    /// </summary>
    /// <param name="tableId"></param>
    /// <param name="id"></param>
    /// <param name="fields"></param>
    /// <returns></returns>
    public async Task<IDictionary<string, StandardDataModelDto>> GetStandardAsync(Guid tableId, string id,
        string[] fields = null)
    {
        // The table is read first because its Fields list is needed to pick a provider for each
        // column value returned by the row lookup.
        var table = await _tableRepository.GetAsync(tableId, true);
        var dic = await _repository.GetAsync(tableId, id, fields);
        return await ConvertToStandardDataAsync(dic, table.Fields);
    }

    /// <summary>
    /// 标准化列表数据
    /// </summary>
    /// <param name="tableId"></param>
    /// <param name="filter"></param>
    /// <returns></returns>
    public async Task<IEnumerable<IDictionary<string, StandardDataModelDto>>> GetStandardListAsync(Guid tableId,
        FilterDto filter = null)
    {
        var table = await _tableRepository.GetAsync(tableId, true);
        var f = ObjectMapper.Map<FilterDto, Filter>(filter);
        var data = await _repository.GetListAsync(tableId, f);

        // Rows are converted one at a time with await, so standardization calls and cache lookups
        // for a list run sequentially rather than in parallel.
        var resultList = new List<IDictionary<string, StandardDataModelDto>>();
        foreach (var item in data)
        {
            resultList.Add(await ConvertToStandardDataAsync(item, table.Fields));
        }

        return resultList;
    }

    /// <summary>
    /// 标准化分页列表数据
    /// </summary>
    /// <param name="tableId"></param>
    /// <param name="filter"></param>
    /// <param name="skipCount"></param>
    /// <param name="maxResultCount"></param>
    /// <returns></returns>
    public async Task<PagedResultDto<IDictionary<string, StandardDataModelDto>>> GetStandardPagedListAsync(
        Guid tableId, FilterDto filter = null, int skipCount = 0, int maxResultCount = 10)
    {
        var table = await _tableRepository.GetAsync(tableId, true);
        var f = ObjectMapper.Map<FilterDto, Filter>(filter);
        // Unlike GetPagedListAsync, the page is fetched before the count here; both use the same
        // mapped filter, so the result shape is the same.
        var dataDics = await _repository.GetPagedListAsync(tableId, f, skipCount, maxResultCount);
        var count = await _repository.GetCountAsync(tableId, f);
        var resultList = new List<IDictionary<string, StandardDataModelDto>>();
        foreach (var item in dataDics)
        {
            resultList.Add(await ConvertToStandardDataAsync(item, table.Fields));
        }

        return new PagedResultDto<IDictionary<string, StandardDataModelDto>>(count, resultList);
    }

    /// <summary>
    /// 验证唯一性
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public Task<bool> VerifyUniqueAsync(VerifyUniqueDto input)
    {
        // All four values from the DTO go to the repository unchanged, including ExcludeData,
        // which this service never inspects.
        return _repository.VerifyUniqueAsync(input.TableId, input.FieldCode, input.Data, input.ExcludeData);
    }

    /// <summary>
    /// 标准化数据模型
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public Task<StandardDataModelDto> ConvertDataModelAsync(ConvertDataModelDto input)
    {
        // The field definition comes from the caller rather than the database, yet the cache key
        // still uses its Id, so a caller-supplied field sharing an Id with a stored one reads and
        // fills the same cache entries.
        return ConvertDataModel(ObjectMapper.Map<FieldDto, Field>(input.Field), input.Data);
    }

    public async Task<StandardDataModelDto> ConvertDataModelAsync(ConvertDataModelByFieldIdDto input)
    {
        // Loads the stored field by id so the conversion uses persisted settings for format,
        // provider name and key.
        var f = await _fieldRepository.GetAsync(input.FieldId, true);
        return await ConvertDataModel(f, input.Data);
    }

    /// <summary>
    /// 导入文件
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public async Task ImportAsync(DataModelImportDto input)
    {
        // A request without a file is ignored silently rather than rejected.
        if (input.File is null)
        {
            return;
        }

        // The extension check lowercases the name first, so "Data.XLSX" becomes "data.xlsx" and
        // passes; any other extension, or a null name, returns without storing or enqueuing
        // anything.
        if (input.File.FileName != null &&
            (input.File.FileName.ToLower().EndsWith(".xlsx", StringComparison.Ordinal)
             || input.File.FileName.ToLower().EndsWith(".xls", StringComparison.Ordinal)))
        {
            // The whole upload is read into memory as a byte array and stored as a blob, so the
            // background job only needs the blob id rather than the request stream.
            var blob = await _blobFileAppService.UploadFileAsync(new UploadStreamInputDto()
            {
                FileName = input.File.FileName,
                ProviderName = "LowCodeImport",
                ProviderKey = input.TableId + ":" + _guidGenerator.Create(),
                File = await input.File.GetStream().GetAllBytesAsync(),
                UserId = CurrentUser.Id,
                FolderPath = $"import/lowcode/{DateTime.Now:yyyyMMdd}/"
            });
            // Enqueuing happens after the upload returns, so the job always refers to a blob that
            // has already been stored, and the user id recorded is the caller at request time.
            await _backgroundJobManager.EnqueueAsync(new DataModelImportArgs()
            {
                userNameColumn = input.UserNameColumn,
                BlobId = blob.Id,
                Repeat = input.Repeat,
                StartRow = input.StartRow,
                StartColumn = input.StartColumn,
                TableId = input.TableId,
                UserId = CurrentUser.Id,
            });
        }
    }

    public async Task ImportAsync(DataModelImportByBlobDto input)
    {
        // The missing user id is filled before mapping so the enqueued job carries an owner even
        // when the caller omits one.
        if (!input.UserId.HasValue)
        {
            input.UserId = CurrentUser.Id;
        }

        // The blob must already exist in storage; an empty blob ends the call without enqueuing a
        // job.
        var blob = await _blobFileAppService.GetFileAsync(input.BlobId);
        if (blob.IsFileEmpty)
        {
            return;
        }

        // Same lowercase extension rule as the upload overload, applied to the stored file path
        // instead of the original file name.
        if (blob.Info.FilePath.ToLower().EndsWith(".xlsx", StringComparison.Ordinal)
            || blob.Info.FilePath.ToLower().EndsWith(".xls", StringComparison.Ordinal))
        {
            await _backgroundJobManager.EnqueueAsync(ObjectMapper.Map<DataModelImportByBlobDto, DataModelImportArgs>(input));
        }
    }

    /// <summary>
    /// 导出数据
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public async Task ExportAsync(DataModelExportExportDto input)
    {
        // Defaulting the user id before building the job arguments ensures the export job knows
        // whose export it is.
        if (!input.UserId.HasValue)
        {
            input.UserId = CurrentUser.Id;
        }

        var filter = ObjectMapper.Map<FilterDto, Filter>(input.Filter);
        // Only the table id, mapped filter and user id are queued; the export itself is produced
        // by the background job.
        await _backgroundJobManager.EnqueueAsync(new DataModelExportArgs()
        {
            TableId = input.TableId,
            Filter = filter,
            UserId = input.UserId,
        });
    }

    public async Task ExportAsync(DataModelExportByTemplateDto input)
    {
        if (!input.UserId.HasValue)
        {
            input.UserId = CurrentUser.Id;
        }

        var filter = ObjectMapper.Map<FilterDto, Filter>(input.Filter);
        // Identical to the plain export except that TemplateBlobId is set, which is the only
        // difference between the two export requests.
        await _backgroundJobManager.EnqueueAsync(new DataModelExportArgs()
        {
            TemplateBlobId = input.TemplateBlobId,
            TableId = input.TableId,
            Filter = filter,
            UserId = input.UserId,
        });
    }

    /// <summary>
    /// 转换
    /// </summary>
    /// <param name="data"></param>
    /// <param name="fields"></param>
    /// <returns></returns>
    private async Task<IDictionary<string, StandardDataModelDto>> ConvertToStandardDataAsync(
        IDictionary<string, object> data, List<Field> fields)
    {
        // Keys come straight from the source dictionary, so Add cannot meet a duplicate key here
        // and the output keeps one entry per column.
        var dic = new Dictionary<string, StandardDataModelDto>();
        foreach (var keyValuePair in data)
        {
            var fieldName = keyValuePair.Key;
            // Column names are matched to Field.Code with case-sensitive Equals; a column with no
            // matching field gets a null field, and ConvertDataModel then returns its value
            // unchanged as both Standard and Original.
            var field = fields.FirstOrDefault(x => x.Code.Equals(fieldName));
            dic.Add(fieldName, await ConvertDataModel(field, keyValuePair.Value));
        }

        return dic;
    }

    /// <summary>
    /// 转换
    /// </summary>
    /// <param name="field"></param>
    /// <param name="v"></param>
    /// <returns></returns>
    private async Task<StandardDataModelDto> ConvertDataModel(Field field, object v)
    {
        // Standard starts equal to the raw value, so whenever standardization is skipped or no
        // provider matches, callers still get the original value in both properties.
        var model = new StandardDataModelDto()
        {
            Standard = v,
            Original = v
        };

        // Standardization is skipped for a missing field, a virtual field, a null value, or a
        // value whose string form is blank, such as "  ".
        if (field != null && !field.Virtually && v != null && !v.ToString().IsNullOrWhiteSpace())
        {
            // The cache key combines the field id with the value's string form, so the value 5 and
            // the string "5" for the same field share one cached result.
            var cacheItem = await _standardDataCache.GetOrAddAsync(
                StandardDataModelCacheItem.GetKey(field.Id, v.ToString()),
                async () =>
                {
                    // If no provider's Id equals the field's FieldType, the factory caches the
                    // unchanged raw value, so that value is served as the standard result for five
                    // minutes.
                    var provider =
                        _fieldTypeProviderManager.Providers.FirstOrDefault(x => x.Id.Equals(field.FieldType));
                    if (provider is not null)
                    {
                        // For a field with Format "yyyy-MM-dd", ProviderName "dept" and
                        // ProviderKey "k1", the options become {format: "yyyy-MM-dd", dept: "k1"};
                        // a ProviderName of exactly "format" would collide with the first key and
                        // Add would throw.
                        var options = new Dictionary<string, string>() { { "format", field.Format } };
                        if (!field.ProviderName.IsNullOrWhiteSpace())
                        {
                            options.Add(field.ProviderName, field.ProviderKey);
                        }

                        // The factory writes into the captured model as well as returning a cache
                        // item, so on a cache miss model.Standard is already set before the cache
                        // call returns.
                        model.Standard = await provider.StandardAsync(v, options);
                    }

                    return new StandardDataModelCacheItem()
                    {
                        Data = model.Standard
                    };
                },
                () => new DistributedCacheEntryOptions()
                {
                    AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(5)
                });

            // On a hit the cached Data replaces Standard, while Original always keeps the value
            // read from the row.
            if (cacheItem is not null)
            {
                model.Standard = cacheItem.Data;
            }
        }

        return model;
    }

    /// <summary>
    /// 向表中插入数据
    /// </summary>
    /// <param name="tableId"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    public async Task<string> InsertAsync(Guid tableId, Dictionary<string, string> data)
    {
        // The new row's identifier is returned as text, or null when the repository returns null.
        return (await _repository.InsertAsync(tableId, Convert(data)))?.ToString();
    }

    /// <summary>
    /// 向表中插入多条数据
    /// </summary>
    /// <param name="tableId"></param>
    /// <param name="list"></param>
    /// <returns></returns>
    public async Task<List<string>> InsertManyAsync(Guid tableId, List<Dictionary<string, string>> list)
    {
        // Each returned identifier is stringified separately, so a null entry stays null in its
        // position in the list.
        return (await _repository.InsertManyAsync(tableId, Convert(list))).Select(x => x?.ToString()).ToList();
    }

    /// <summary>
    /// 向表中插入多条数据，如果数据不存在则新增存在则修改
    /// </summary>
    /// <param name="tableId"></param>
    /// <param name="list"></param>
    /// <returns></returns>
    public Task<int> InsertAllAsync(Guid tableId, List<Dictionary<string, string>> list)
    {
        // Returns the repository's integer result directly; the string-to-object conversion is the
        // only work done here.
        return _repository.InsertAllAsync(tableId, Convert(list));
    }

    /// <summary>
    /// 更新数据
    /// </summary>
    /// <param name="tableId"></param>
    /// <param name="id"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    public async Task<int> UpdateAsync(Guid tableId, string id, Dictionary<string, string> data)
    {
        return await _repository.UpdateAsync(tableId, id, Convert(data));
    }

    /// <summary>
    /// 更新多条数据
    /// </summary>
    /// <param name="tableId"></param>
    /// <param name="list"></param>
    /// <returns></returns>
    public async Task<List<object>> UpdateManyAsync(Guid tableId, ICollection<Dictionary<string, object>> list)
    {
        // Unlike the other write methods, rows already arrive as object dictionaries and skip
        // Convert, so typed values reach the repository as sent.
        return await _repository.UpdateManyAsync(tableId, list);
    }

    public Task<int> UpdateByFilterAsync(Guid tableId, UpdateManyDto input)
    {
        // Both the new values and the filter are converted, so one set of field values is applied
        // to every row the filter selects.
        return _repository.UpdateByFilterAsync(tableId, Convert(input.Data),
            ObjectMapper.Map<FilterDto, Filter>(input.Filter));
    }

    /// <summary>
    /// 根据ID删除数据
    /// </summary>
    /// <param name="tableId"></param>
    /// <param name="id"></param>
    /// <returns></returns>
    public Task<int> DeleteAsync(Guid tableId, string id)
    {
        return _repository.DeleteAsync(tableId, id);
    }

    /// <summary>
    /// Copies string values into an object-typed dictionary the repository accepts; null input
    /// gives an empty dictionary, so a null payload becomes a write with no fields rather than an
    /// exception here.
    /// </summary>
    private Dictionary<string, object> Convert(Dictionary<string, string> data)
    {
        var dic = new Dictionary<string, object>();
        if (data != null)
        {
            foreach (var item in data)
            {
                dic.Add(item.Key, item.Value);
            }
        }

        return dic;
    }

    /// <summary>
    /// Converts each row with the single-dictionary overload; a null list gives an empty list, and
    /// a null row inside the list becomes an empty dictionary.
    /// </summary>
    private List<Dictionary<string, object>> Convert(List<Dictionary<string, string>> list)
    {
        var resultList = new List<Dictionary<string, object>>();
        if (list != null)
        {
            foreach (var item in list)
            {
                resultList.Add(Convert(item));
            }
        }

        return resultList;
    }
}
