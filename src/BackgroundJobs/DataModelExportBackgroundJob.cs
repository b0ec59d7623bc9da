/*
 * Runs a background export of one published low-code table to an Excel file and reports progress
 * over the distributed event bus. ExecuteAsync publishes a start event under a fresh batch id and
 * loads the table definition. It then reads the table's rows filtered by the job arguments and
 * rewrites each cell whose column matches a field code through ConvertDataModelAsync. The workbook
 * is built either by filling a stored template's smart markers or by writing a header row and data
 * rows directly. It is saved as xlsx and uploaded to blob storage, and a complete event with the
 * same batch id reports the uploaded file id or the failure message.
 */
using Volo.Abp.BackgroundJobs;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using IxvoLio.Abp.LowCode.Etos;
using System.Data;
using System.IO;
using IxvoLio.Abp.Platform.Blobs;
using Aspose.Cells;
using Microsoft.Extensions.Logging;
using Volo.Abp.Guids;
using System.Linq;
using IxvoLio.Abp.LowCode.Repositories;
using IxvoLio.Abp.LowCode.Entities;
using Volo.Abp;

namespace IxvoLio.Abp.LowCode.BackgroundJobs
{
    /// <summary>
    /// 数据模型导出
    /// </summary>
    public class DataModelExportBackgroundJob : AsyncBackgroundJob<DataModelExportArgs>, ITransientDependency
    {
        /// <summary>
        /// Services supplied through the constructor; the job keeps no other state, so each run
        /// depends only on its arguments and these services.
        /// </summary>
        private readonly IDistributedEventBus _distributedEventBus;
        private readonly IFieldTypeProviderManager _fieldTypeProviderManager;
        private readonly IGuidGenerator _guidGenerator;
        private readonly IDataModelRepository _dataModelRepository;
        private readonly ITableRepository _tableRepository;
        private readonly IBlobFileAppService _blobFileAppService;
        private readonly ILogger<DataModelExportBackgroundJob> _logger;

        public DataModelExportBackgroundJob(IDistributedEventBus distributedEventBus, IFieldTypeProviderManager fieldTypeProviderManager, IGuidGenerator guidGenerator, IDataModelRepository dataModelRepository, ITableRepository tableRepository, IBlobFileAppService blobFileAppService, ILogger<DataModelExportBackgroundJob> logger)
        {
            _distributedEventBus = distributedEventBus;
            _fieldTypeProviderManager = fieldTypeProviderManager;
            _guidGenerator = guidGenerator;
            _dataModelRepository = dataModelRepository;
            _tableRepository = tableRepository;
            _blobFileAppService = blobFileAppService;
            _logger = logger;
        }
        public override async Task ExecuteAsync(DataModelExportArgs args)
        {
            // An empty table id ends the job before anything is published, so such a call produces
            // neither a start nor a complete event.
            if (args.TableId == Guid.Empty) return;
            _logger.LogInformation("lowcode DataModelExportBackgroundJob ExecuteAsync");
            // This one id links the start event to whichever complete event this run publishes.
            Guid batchId = _guidGenerator.Create();
            // The start event goes out before the table lookup, so every later exit publishes a
            // matching complete event with the same batchId.
            await _distributedEventBus.PublishAsync(new DataModelExportStartEto
            {
                Id = batchId,
                TemplateBlobId = args.TemplateBlobId,
                TableId = args.TableId,
                UserId = args.UserId
            }).ConfigureAwait(false);

            // Unpublished tables are treated like missing ones. An exception thrown here or by the
            // start publish is outside the try block below, so it reaches the job runner without
            // any complete event.
            var table = await _tableRepository.FindAsync(args.TableId).ConfigureAwait(false);
            if (table == null || !table.Published)
            {
                _logger.LogInformation("lowcode DataModelExportBackgroundJob table null return");

                await _distributedEventBus.PublishAsync(new DataModelExportCompleteEto
                {
                    Id = batchId,
                    TemplateBlobId = args.TemplateBlobId,
                    TableId = args.TableId,
                    UserId = args.UserId,
                    Success = false,
                    Output = "tableId 实例不存在"
                }).ConfigureAwait(false);

                return;
            }
            // From here on any exception, including the template checks below, ends in a failure
            // complete event carrying the exception message.
            try
            {
                // A blank workbook is the default; the template branch replaces it, and the direct
                // branch writes into its first worksheet.
                Workbook firstBook = new Workbook();
                DataTable dt = await _dataModelRepository.GetDataTableAsync(args.TableId, args.Filter).ConfigureAwait(false);
                //数据模型 处理
                foreach (DataRow row in dt.Rows)
                {
                    foreach (DataColumn column in dt.Columns)
                    {
                        // Columns are matched to fields by code, ignoring case, so a column NAME
                        // matches a field code Name. Columns with no matching field keep their
                        // stored value. The field search repeats for every cell, so the work grows
                        // with rows times columns times fields.
                        var field = table.Fields.FirstOrDefault(x => x.Code.ToUpper().Equals(column.ColumnName.ToUpper()));
                        if (field != null)
                        {
                            var v = row[column];
                            // Conversion happens before either output branch, so both template and
                            // direct output show the provider-standardised values.
                            row[column] = await ConvertDataModelAsync(field, v).ConfigureAwait(false);
                        }
                    }
                }

                // With a template, an empty file or a non-Excel extension fails the export without
                // uploading.
                if (args.TemplateBlobId != null)
                {
                    //1读取模板文件
                    RawFileDto file = await _blobFileAppService.GetFileAsync(args.TemplateBlobId.Value).ConfigureAwait(false);

                    if (file.IsFileEmpty)
                    {
                        throw new UserFriendlyException("模板文件不存在");
                    }
                    var extension = Path.GetExtension(file.Info.FilePath.ToLower());
                    if (!new string[] { ".xls", ".xlsx" }.Contains(extension))
                    {
                        throw new UserFriendlyException("文件格式不是excel");
                    }
                    // The template bytes replace the blank workbook, so the template's layout and
                    // smart markers decide what the output looks like.
                    firstBook = new Workbook(new MemoryStream(file.Bytes));
                    //2设置模板智能标记
                    WorkbookDesigner designer = new WorkbookDesigner()
                    {
                        Workbook = firstBook
                    };
                    // Smart markers in the template must refer to the data source by this name,
                    // Data.
                    dt.TableName = "Data";
                    designer.SetDataSource(dt);
                    //3处理智能标记
                    designer.Process();
                }
                else//没设置模板直接输出实体
                {
                    // Without a template, columnsDic maps field code to display name. Its keys
                    // choose the exported columns, and its values become the header row.
                    Cells cells = firstBook.Worksheets[0].Cells;
                    Dictionary<string, string> columnsDic = new Dictionary<string, string>();

                    // A non-empty field list picks the exported columns from the table fields,
                    // ignoring names that match no field. An empty list exports every table field.
                    if (args.Filter.Fields.Any())
                    {
                        //导出过滤指定字段
                        foreach (var fieldName in args.Filter.Fields)
                        {
                            var field = table.Fields.FirstOrDefault(x => x.Code.ToUpper().Equals(fieldName.ToUpper()));
                            if (field != null)
                            {
                                // A field named twice keeps one column, at its first place.
                                columnsDic[field.Code] = field.Name;
                            }
                        }
                    }
                    else
                    {
                        //导出的字段与数据表列对应
                        foreach (var field in table.Fields)
                        {
                            columnsDic.Add(field.Code, field.Name);
                        }
                    }

                    //第一行表头
                    int currentRow = 0;
                    int currentCell = 0;
                    foreach (var item in columnsDic)
                    {
                        // Row 0 holds the display names, so data starts at row 1.
                        cells[currentRow, currentCell].Value = item.Value;
                        currentCell++;
                    }
                    currentRow++;
                    //处理行
                    foreach (DataRow row in dt.Rows)
                    {
                        currentCell = 0;
                        foreach (var fieldName in columnsDic.Keys)
                        {
                            // A field with no column in the data table leaves its cell empty, but
                            // currentCell still advances so values stay under their headers.
                            if (dt.Columns.Contains(fieldName))
                            {
                                cells[currentRow, currentCell].Value = row[fieldName];
                            }

                            currentCell++;
                        }
                        currentRow++;
                    }
                }


                // The output is saved as xlsx even when the template was an .xls file.
                using var memoryStream = new MemoryStream();
                //保存excel
                firstBook.Save(memoryStream, Aspose.Cells.SaveFormat.Xlsx);
                memoryStream.Seek(0, SeekOrigin.Begin);

                //上传文件
                var fileName = $"[{ table.Id}]{table.Name}数据导出记录.xlsx";

                // Uploads are grouped into a folder per table and per local day from DateTime.Now.
                // The file name carries the table id in brackets plus the table name, so repeated
                // exports of one table share a name. The ProviderKey tells them apart, since it
                // ends in a freshly generated guid for each upload.
                string folderPath = $"export/lowcode/{args.TableId}/{DateTime.Now:yyyyMMdd}/";
                var blobFile = await _blobFileAppService.UploadFileAsync(new UploadStreamInputDto
                {
                    File = memoryStream.ToArray(),
                    FileName = fileName,
                    ProviderName = "LowCodeExport",
                    UserId = args.UserId,
                    FolderPath = folderPath,
                    ProviderKey = table.Id + ":" + _guidGenerator.Create()
                }).ConfigureAwait(false);
                _logger.LogInformation("lowcode DataModelExportBackgroundJob UploadFileAsync");
                // Output carries the uploaded blob's id on success, while the failure events carry
                // a message text instead.
                await _distributedEventBus.PublishAsync(new DataModelExportCompleteEto
                {
                    Id = batchId,
                    Title = "[" + table.Name + "]数据导出完成",
                    TemplateBlobId = args.TemplateBlobId,
                    TableId = args.TableId,
                    UserId = args.UserId,
                    Success = true,
                    Output = blobFile.Id
                }).ConfigureAwait(false);

            }
            catch (Exception ex)
            {
                // The failure event is published before logging. If publishing itself throws,
                // nothing is logged here and the exception leaves the job.
                await _distributedEventBus.PublishAsync(new DataModelExportCompleteEto
                {
                    Id = batchId,
                    TemplateBlobId = args.TemplateBlobId,
                    TableId = args.TableId,
                    UserId = args.UserId,
                    Success = false,
                    Output = ex.Message
                }).ConfigureAwait(false);
                _logger.LogError(ex, "lowcode DataModelExportCompleteEto导出数据异常");
            }
        }
        /// <summary>
        /// Returns the value unchanged when the field is null, virtual, or has no provider whose Id
        /// equals its FieldType. Otherwise the first matching provider's StandardAsync produces the
        /// replacement value.
        /// </summary>
        private async Task<object> ConvertDataModelAsync(Field field, object v)
        {
            object o = v;
            if (field != null)
            {
                if (!field.Virtually)
                {
                    //数据值转换
                    var provider = _fieldTypeProviderManager.Providers.FirstOrDefault(x => x.Id.Equals(field.FieldType));
                    if (provider != null)
                    {
                        // The options always carry the field's Format under the key format. A
                        // non-blank ProviderName adds one more entry keyed by that name with
                        // ProviderKey as its value, so ProviderName dict with ProviderKey gender
                        // gives the entries format and dict.
                        var options = new Dictionary<string, string>
                        {
                            { "format", field.Format}
                        };

                        if (!field.ProviderName.IsNullOrWhiteSpace())
                        {
                            options.Add(field.ProviderName, field.ProviderKey);
                        }
                        o = await provider.StandardAsync(v, options).ConfigureAwait(false);
                    }
                }
            }
            return o;
        }
    }
}
