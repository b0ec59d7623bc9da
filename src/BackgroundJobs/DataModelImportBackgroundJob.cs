/*
 * Runs a background import of an uploaded Excel file into a low-code table and reports progress
 * over the distributed event bus. ExecuteAsync publishes a start event under a fresh batch id,
 * fetches the file, and checks that it is non-empty with an .xls or .xlsx extension before handing
 * it to ImportAsync. ImportAsync reads the first worksheet into a string data table and swaps user
 * names for user ids in the chosen column. It then passes the table to the repository, appends the
 * repository's result as a new sheet and uploads the workbook beside the original. A complete
 * event with the same batch id reports the result file id or the failure text.
 */
using Aspose.Cells;
using Microsoft.Extensions.Logging;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Guids;
using Volo.Abp.Identity;
using Volo.Abp.Json;
using IxvoLio.Abp.LowCode.Enums;
using IxvoLio.Abp.LowCode.Etos;
using IxvoLio.Abp.LowCode.Repositories;
using IxvoLio.Abp.Platform.Blobs;

namespace IxvoLio.Abp.LowCode.BackgroundJobs
{
    /// <summary>
    /// 数据模型导入
    /// </summary>
    public class DataModelImportBackgroundJob : AsyncBackgroundJob<DataModelImportArgs>, ITransientDependency
    {
        /// <summary>
        /// Services supplied through the constructor; no state is kept between runs.
        /// </summary>
        private readonly IDataModelRepository _dataModelRepository;
        private readonly IDistributedEventBus _distributedEventBus;
        private readonly IGuidGenerator _guidGenerator;
        private readonly IJsonSerializer _jsonSerializer;
        private readonly IIdentityUserAppService _userAppService;
        private readonly IBlobFileAppService _blobFileAppService;
        private readonly ILogger<DataModelImportBackgroundJob> _logger;

        public DataModelImportBackgroundJob(IDataModelRepository dataModelRepository, IDistributedEventBus distributedEventBus, IGuidGenerator guidGenerator, IJsonSerializer jsonSerializer, IIdentityUserAppService userAppService, IBlobFileAppService blobFileAppService, ILogger<DataModelImportBackgroundJob> logger)
        {
            _dataModelRepository = dataModelRepository;
            _distributedEventBus = distributedEventBus;
            _guidGenerator = guidGenerator;
            _jsonSerializer = jsonSerializer;
            _userAppService = userAppService;
            _blobFileAppService = blobFileAppService;
            _logger = logger;
        }

        public override async Task ExecuteAsync(DataModelImportArgs args)
        {
            var batchId = _guidGenerator.Create();

            // Unlike the export job, the start publish sits inside the try. A failure anywhere in
            // the run, including that publish, is logged and followed by an attempt to send a
            // failure complete event.
            try
            {
                await _distributedEventBus.PublishAsync(new DataModelImportStartEto
                {
                    Id = batchId,
                    userNameColumn = args.userNameColumn,
                    BlobId = args.BlobId,
                    TableId = args.TableId,
                    Repeat = args.Repeat,
                    StartColumn = args.StartColumn,
                    StartRow = args.StartRow,
                    UserId = args.UserId
                }).ConfigureAwait(false);

                var file = await _blobFileAppService.GetFileAsync(args.BlobId).ConfigureAwait(false);

                // An empty file stops the run with a failure event before any parsing.
                if (file.IsFileEmpty)
                {
                    await _distributedEventBus.PublishAsync(new DataModelImportCompleteEto
                    {
                        Id = batchId,
                        userNameColumn = args.userNameColumn,
                        BlobId = args.BlobId,
                        TableId = args.TableId,
                        Repeat = args.Repeat,
                        StartColumn = args.StartColumn,
                        StartRow = args.StartRow,
                        UserId = args.UserId,
                        Success = false,
                        Output = "tableId 实例不存在"
                    }).ConfigureAwait(false);
                    return;
                }
                // The extension is compared in lower case, so data.XLSX passes.
                var extension = Path.GetExtension(file.Info.FilePath.ToLower());
                if (new string[] { ".xls", ".xlsx" }.Contains(extension))
                {
                    // On success, Output is the id of the uploaded result workbook, not the id of
                    // the source file.
                    var blobFile = await ImportAsync(args.TableId, new MemoryStream(file.Bytes), file.Info, args.userNameColumn, args.Repeat, args.StartRow, args.StartColumn).ConfigureAwait(false);

                    await _distributedEventBus.PublishAsync(new DataModelImportCompleteEto
                    {
                        Id = batchId,
                        userNameColumn = args.userNameColumn,
                        BlobId = args.BlobId,
                        TableId = args.TableId,
                        Repeat = args.Repeat,
                        StartColumn = args.StartColumn,
                        StartRow = args.StartRow,
                        UserId = args.UserId,
                        Success = true,
                        Output = blobFile.Id,
                        Title = file.Info.FileName + "导入完成"
                    }).ConfigureAwait(false);
                    return;
                }
                await _distributedEventBus.PublishAsync(new DataModelImportCompleteEto
                {
                    Id = batchId,
                    userNameColumn = args.userNameColumn,
                    BlobId = args.BlobId,
                    TableId = args.TableId,
                    Repeat = args.Repeat,
                    StartColumn = args.StartColumn,
                    StartRow = args.StartRow,
                    UserId = args.UserId,
                    Success = false,
                    Output = "文件格式不是excel"
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Logging comes before publishing here, so the error is recorded even if the
                // failure event cannot be sent.
                _logger.LogError(ex, "lowcode DataModelImportArgs");
                await _distributedEventBus.PublishAsync(new DataModelImportCompleteEto
                {
                    Id = batchId,
                    userNameColumn = args.userNameColumn,
                    BlobId = args.BlobId,
                    TableId = args.TableId,
                    Repeat = args.Repeat,
                    StartColumn = args.StartColumn,
                    StartRow = args.StartRow,
                    UserId = args.UserId,
                    Success = false,
                    Output = ex.Message
                }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// 导入excel数据模型到表
        /// </summary>
        private async Task<BlobFileDto> ImportAsync(Guid tableId, Stream stream, BlobFileDto fileInfo, string? userNameColumn, ImportRepeat repeat = ImportRepeat.Ignore, int startRow = 0, int startColumn = 0)
        {
            // Only the first worksheet is read; any other sheets in the source stay in the
            // workbook and are saved into the result file.
            Workbook excel = new Workbook(stream);
            Cells cells = excel.Worksheets[0].Cells;
            // Reads from startRow and startColumn to the last used cell, with the first row read
            // becoming the column names and every value kept as a string. For example, MaxRow 10
            // and startRow 2 read 9 rows: row 2 as the header and rows 3 to 10 as data. A startRow
            // beyond MaxRow gives a row count of zero or less.
            DataTable dt = cells.ExportDataTableAsString(startRow, startColumn, cells.MaxRow + 1 - startRow, cells.MaxColumn + 1 - startColumn, true);
            // The swap runs only when a column name is given and that column exists in the header
            // row that was read.
            if (!userNameColumn.IsNullOrWhiteSpace() && dt.Columns.Contains(userNameColumn))
            {
                //将数据模型的用户列（用户名） 更换位用户ID（用户名需要唯一）
                foreach (DataRow row in dt.Rows)
                {
                    var obj = row[userNameColumn];
                    // Blank user-name cells, and names that match no account, are kept as they are.
                    if (obj != null && !obj.ToString().IsNullOrWhiteSpace())
                    {
                        // Each non-blank cell gets its own lookup, so a name that repeats is
                        // looked up again each time.
                        var user = await _userAppService.FindByUsernameAsync(obj.ToString()).ConfigureAwait(false);
                        row[userNameColumn] = user?.Id ?? obj;//值替换按id存储
                    }
                }
            }

            // The repository receives the user-name column and the repeat mode, so it decides how
            // repeated rows are handled. Its return value is written to a new sheet named result,
            // starting at the top-left cell.
            var result = await _dataModelRepository.ImportAsync(tableId, dt, userNameColumn, repeat).ConfigureAwait(false);
            //处理结果返回给前台
            excel.Worksheets.Add("result").Cells.ImportData(result, 0, 0, new ImportTableOptions());

            // The result workbook is saved as xlsx whatever the source extension was.
            using var memoryStream = new MemoryStream();
            //保存excel
            excel.Save(memoryStream, Aspose.Cells.SaveFormat.Xlsx);
            memoryStream.Seek(0, SeekOrigin.Begin);
            //上传文件

            var extension = Path.GetExtension(fileInfo.FilePath);
            // The name is the part after the last slash, with the extension removed and
            // _imported.xlsx appended. So import/data.xls gives data_imported.xlsx in the folder
            // import/. With no slash, LastIndexOf gives -1, so the whole path becomes the name
            // base and the folder is empty.
            var name = fileInfo.FilePath.Substring(fileInfo.FilePath.LastIndexOf("/") + 1).Replace(extension, "") + "_imported.xlsx";
            var folder = fileInfo.FilePath.Substring(0, fileInfo.FilePath.LastIndexOf("/") + 1);
            // The result keeps the source file's provider name and owner, and its ProviderKey is
            // the source key plus :Result, which links it back to the uploaded file.
            return await _blobFileAppService.UploadFileAsync(new UploadStreamInputDto
            {
                File = memoryStream.ToArray(),
                FileName = name,
                ProviderName = fileInfo.ProviderName,
                UserId = fileInfo.UserId,
                FolderPath = folder,
                ProviderKey = fileInfo.ProviderKey + ":Result"
            }).ConfigureAwait(false);
        }
    }
}
