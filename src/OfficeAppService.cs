/*
 * Exposes three export operations: two turn table or field metadata into Excel workbooks, and one
 * fills a Word template with business data and returns it as a PDF. Each export builds its result
 * in a MemoryStream, rewinds it and returns it to the caller, or returns null when there is
 * nothing to export. The template export reads apply, group, table, field and data-model
 * repositories in sequence, then merges every matching table into one shared Document before
 * saving. FieldTypeConvert formats raw values by field type before they reach the mail merge.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

using Aspose.Cells;

using Aspose.Words;
using Aspose.Words.MailMerging;

using Volo.Abp.Application.Services;

using IxvoLio.Abp.Common.Extenssions;
using IxvoLio.Abp.Excel;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.Repositories;
using IxvoLio.Abp.Word;
using IxvoLio.Abp.Word.DataSource;

namespace IxvoLio.Abp.LowCode
{
    /// <summary>
    /// Office接口
    /// </summary>
    public class OfficeAppService : ApplicationService, IOfficeAppService
    {
        /// <summary>
        /// Used only to find the apply record whose ProviderKey matches the template request.
        /// </summary>
        private readonly IApplyRepository _applyRepository;

        /// <summary>
        /// 应用类型分组表
        /// </summary>
        private readonly IApplyTableGroupRepository _applyTableGroupRepository;

        /// <summary>
        /// 数据模型表
        /// </summary>
        private readonly ITableRepository _tableRepository;

        /// <summary>
        /// 字段表
        /// </summary>
        private readonly IFieldRepository _fieldRepository;

        /// <summary>
        /// 数据模型
        /// </summary>
        private readonly IDataModelRepository _dataModelRepository;

        /// <summary>
        /// AsposeWord
        /// </summary>
        private readonly IAsposeWordExport _asposeWordExport;

        /// <summary>
        /// AsposeExcel
        /// </summary>
        private readonly IAsposeExcelExport _asposeExcelExport;

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="repository"></param>
        /// <param name="applyTableGroupRepository"></param>
        /// <param name="tableRepository"></param>
        /// <param name="fieldRepository"></param>
        /// <param name="dataModelRepository"></param>
        /// <param name="asposeWordExport"></param>
        /// <param name="asposeExcelExport"></param>
        public OfficeAppService(IApplyRepository repository,
            IApplyTableGroupRepository applyTableGroupRepository,
            ITableRepository tableRepository,
            IFieldRepository fieldRepository,
            IDataModelRepository dataModelRepository,
            IAsposeWordExport asposeWordExport,
            IAsposeExcelExport asposeExcelExport)
        {
            _applyRepository = repository;
            _applyTableGroupRepository = applyTableGroupRepository;
            _tableRepository = tableRepository;
            _fieldRepository = fieldRepository;
            _dataModelRepository = dataModelRepository;
            _asposeWordExport = asposeWordExport;
            _asposeExcelExport = asposeExcelExport;
        }

        /// <summary>
        /// 导出数据表信息（Excel）
        /// </summary>
        /// <param name="packageId">数据包</param>
        /// <returns></returns>
        public async Task<Stream> ExportTableAsync(Guid? packageId)
        {
            // WhereIf adds the package filter only for a real id, so a null or empty packageId
            // exports every table.
            var tables = (await _tableRepository.GetQueryableAsync().ConfigureAwait(false))
                .WhereIf<Table>(packageId != null && packageId != Guid.Empty, t => t.PackageId == packageId)
                .ToList();
            // Callers must handle a null stream, which is returned instead of an empty workbook.
            if (tables.IsNullOrEmpty())
            {
                return null;
            }

            // Entities are mapped to DTOs first, and the DataTable is built from the DTO type
            // rather than the entity.
            var dataTable = ObjectMapper.Map<List<Table>, List<Dtos.TableDtos.TableDto>>(tables).ToTable<Dtos.TableDtos.TableDto, DescriptionAttribute>(true);

            var bookStream = new MemoryStream();
            // The workbook is only reachable inside this callback, so the save happens there,
            // writing the xlsx bytes into bookStream.
            _asposeExcelExport.ExportExcel(dataTable, (book) =>
            {
                book.Save(bookStream, new OoxmlSaveOptions(Aspose.Cells.SaveFormat.Xlsx));
                bookStream.Flush();
                // Rewinding matters because the caller reads the returned stream from its current
                // position, which would otherwise sit at the end.
                bookStream.Seek(0, SeekOrigin.Begin);
            });

            return bookStream;
        }

        /// <summary>
        /// 导出字段信息（Excel）
        /// </summary>
        /// <param name="tableId">数据表</param>
        /// <returns></returns>
        public async Task<Stream> ExportFieldAsync(Guid? tableId)
        {
            // Same pattern as ExportTableAsync: a null or empty tableId exports the fields of all
            // tables.
            var fields = (await _fieldRepository.GetQueryableAsync().ConfigureAwait(false))
                .WhereIf<Field>(tableId != null && tableId != Guid.Empty, f => f.TableId == tableId)
                .ToList();
            if (fields.IsNullOrEmpty())
            {
                return null;
            }

            var dataTable = ObjectMapper.Map<List<Field>, List<Dtos.FieldDtos.FieldDto>>(fields).ToTable<Dtos.FieldDtos.FieldDto, DescriptionAttribute>(true);

            var bookStream = new MemoryStream();
            _asposeExcelExport.ExportExcel(dataTable, (book) =>
            {
                book.Save(bookStream, new OoxmlSaveOptions(Aspose.Cells.SaveFormat.Xlsx));
                bookStream.Flush();
                bookStream.Seek(0, SeekOrigin.Begin);
            });

            return bookStream;
        }

        /// <summary>
        /// 下载模板
        /// </summary>
        /// <param name="downLoadTemplateDto"></param>
        /// <returns></returns>
        public async Task<Stream> DownLoadTemplateAsync(Dtos.ApplyDtos.DownLoadTemplateDto downLoadTemplateDto)
        {
            // Every early return below yields null rather than an empty document: no apply, no
            // template bytes, no active groups or no linked tables.
            var apply = await _applyRepository.FindAsync(a => a.ProviderKey == downLoadTemplateDto.ProviderKey).ConfigureAwait(false);
            if (apply == null)
            {
                return null;
            }

            if (downLoadTemplateDto.WordTemplateBytes.IsNullOrEmpty())
            {
                return null;
            }

            // Only groups of this apply with Flag == 1 count, and only their ApplyTables
            // collection is loaded.
            List<ApplyTableGroup> applyTableGroups = (await _applyTableGroupRepository.QueryPropertyAsync(atg => atg.ApplyTables, atg => atg.ApplyId == apply.Id && atg.Flag == 1).ConfigureAwait(false)).ToList();

            if (applyTableGroups.IsNullOrEmpty())
            {
                return null;
            }

            // Table ids are gathered from all groups in group order and are not de-duplicated,
            // which sets the order in which tables are merged into the document.
            List<Guid> tableIds = new List<Guid>(20);
            foreach (var atg in applyTableGroups)
            {
                tableIds.AddRange(atg.ApplyTables.Select(a => a.TableId));
            }

            if (tableIds.IsNullOrEmpty())
            {
                return null;
            }

            // One Document is loaded from the uploaded template, and every table below merges into
            // this same instance.
            var tempWordTemplateStream = new MemoryStream(downLoadTemplateDto.WordTemplateBytes, 0, downLoadTemplateDto.WordTemplateBytes.Length);
            var doc = new Document(tempWordTemplateStream);
            foreach (var tableId in tableIds)
            {
                // Unpublished tables, tables with a Flag other than 1 and unknown ids are skipped
                // silently, and the template's fields for them stay unfilled.
                var tableSpec = await _tableRepository.FindAsync(t => t.Id == tableId && t.Published && t.Flag == 1).ConfigureAwait(false);
                if (tableSpec == null)
                {
                    continue;
                }

                var fieldList = await _fieldRepository.GetListAsync(f => f.TableId == tableId && f.Published && f.Flag == 1).ConfigureAwait(false);
                if (fieldList.IsNullOrEmpty())
                {
                    continue;
                }

                // The extend fields are requested from the data store, but the Name lookups below
                // search fieldList only, so their values never reach the merge.
                var combineFieldList = fieldList.Concat(LowCodeConsts.ExtendFields);

                // Rows are filtered by one equality condition, BussinessKey == BussinessValue, and
                // only the combined field codes are selected.
                var dataModelSpecs = await _dataModelRepository.GetListAsync(tableId, new Filter
                {
                    Fields = combineFieldList.Select(f => f.Code),
                    Query = new FilterGroup
                    {
                        Conjunction = Enums.Conjunction.And,
                        Fields = new List<FilterField>() { new FilterField { Name = downLoadTemplateDto.BussinessKey, Operation = Enums.Operation.Equal, Value = downLoadTemplateDto.BussinessValue } }
                    }
                }).ConfigureAwait(false);

                #region Word_Excel层面有所不同

                // A table flagged Single fills plain merge fields once, while any other table
                // fills a repeating region with one row per record.
                if (tableSpec.Single)
                {
                    // Only the first record is used for a single table, and any further matches
                    // are ignored.
                    var singleDataModel = dataModelSpecs.FirstOrDefault();
                    if (singleDataModel.IsNullOrEmpty())
                    {
                        continue;
                    }

                    var singleKeys = new List<string>(singleDataModel.Count);
                    var singleVals = new List<object>(singleDataModel.Count);
                    foreach (var singleItem in singleDataModel)
                    {
                        // Merge field names are the fields' display Names, not their codes, so the
                        // template must use Names; codes without a named field are dropped.
                        var singleField = fieldList.FirstOrDefault(f => f.Code == singleItem.Key);
                        if (singleField == null || string.IsNullOrWhiteSpace(singleField.Name))
                        {
                            continue;
                        }

                        var val = singleItem.Value;
                        FieldTypeConvert(singleField, ref val);

                        singleKeys.Add(singleField.Name);
                        // A null value becomes an empty string so the merge field is cleared
                        // rather than left in the output.
                        singleVals.Add(val ?? string.Empty);
                    }
                    // Keys and values are passed as parallel arrays, so they must be added
                    // together in the loop above to stay aligned.
                    doc.MailMerge.Execute(singleKeys.ToArray(), singleVals.ToArray());

                    continue;
                }
                else
                {
                    // Each record becomes a Name-to-value dictionary, and the list of dictionaries
                    // is converted into a DataTable for the region merge.
                    var dataModel = new List<Dictionary<string, object>>(dataModelSpecs.Count());

                    foreach (var dmItem in dataModelSpecs)
                    {
                        Dictionary<string, object> item = new Dictionary<string, object>(dmItem.Count);
                        foreach (var fData in dmItem)
                        {
                            var itemField = fieldList.FirstOrDefault(f => f.Code == fData.Key);
                            if (itemField == null || string.IsNullOrWhiteSpace(itemField.Name))
                            {
                                continue;
                            }

                            var val = fData.Value;
                            FieldTypeConvert(itemField, ref val);

                            // TryAdd keeps the first value when two codes share one Name, and the
                            // later value is discarded.
                            item.TryAdd(itemField.Name, val ?? string.Empty);
                        }
                        dataModel.Add(item);
                    }

                    var dt = dataModel.ToTable();
                    var ds = new TableTemplateDataSource(dt);
                    // The region merge reads rows from the DataTable through the
                    // TableTemplateDataSource wrapper.
                    doc.MailMerge.ExecuteWithRegions(ds);
                }

                #endregion
            }

            var targetStream = new MemoryStream();
            // The merged document is always saved as PDF, whatever format the template came in.
            doc.Save(targetStream, Aspose.Words.SaveFormat.Pdf);
            targetStream.Flush();
            // The stream is rewound so the caller reads the PDF from its first byte.
            targetStream.Seek(0, SeekOrigin.Begin);

            return targetStream;
        }

        #region Private Methods

        /// <summary>
        /// 描述 字段类型转换
        /// </summary>
        /// <param name="field"></param>
        /// <param name="val"></param>
        private static void FieldTypeConvert(Field field, ref object val)
        {
            // A null value is left as null and becomes an empty string at the call site.
            if (val == null)
            {
                return;
            }

            // Every case parses this string form, so the incoming object can be of any type.
            var valStr = val.ToString();

            switch (field.FieldType)
            {
                case Enums.FieldType.Boolean:
                    // Only text that parses as true, such as "true" or "True", gives 是; "false",
                    // "1" or unparsable text all give 否.
                    var boolResult = bool.TryParse(valStr, out bool bResult) && bResult;
                    val = boolResult ? "是" : "否";
                    break;
                case Enums.FieldType.Number:
                    // Unparsable text becomes 0 rather than keeping the original text.
                    decimal decimalResult = decimal.TryParse(valStr, out decimal dResult) ? dResult : 0;
                    // The result stays a decimal, not a string, and decimal.Round rounds to even
                    // by default: with Scale 2, "2.345" becomes 2.34 and "3.14159" becomes 3.14;
                    // Scale must lie between 0 and 28.
                    val = field.Scale == null ? decimalResult : decimal.Round(decimalResult, field.Scale.Value);
                    break;
                case Enums.FieldType.StandardDate:
                    // Parsing uses the current culture, and text that does not parse keeps its
                    // original value.
                    if (DateTime.TryParse(valStr, out DateTime dtResult))
                    {
                        // Without a Format, a parsed value is written as "yyyy-MM-dd HH:mm:ss";
                        // otherwise Format is passed directly to DateTime.ToString.
                        val = string.IsNullOrWhiteSpace(field.Format) ? dtResult.ToString("yyyy-MM-dd HH:mm:ss") : dtResult.ToString(field.Format);
                    }
                    break;
                // Other field types pass the original object through unchanged.
                default:
                    break;
            }
        }

        #endregion
    }
}
