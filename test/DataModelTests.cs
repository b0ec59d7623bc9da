/*
 * Exercises the row store behind published tables through IDataModelAppService: writing, deleting,
 * filtered and paged reads, aggregates, formatted standard values, uniqueness checks and Excel
 * import and export. Rows travel as dictionaries keyed by field code, matched without regard to
 * case and returned upper-cased. OrdersAsync seeds a published table with three rows, Where builds
 * one-condition filters, and Xlsx, PutAsync and SheetAsync make, store and read workbooks. Import
 * and export report through events captured in app.Events, whose Output holds the result blob id
 * on success and a message on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Aspose.Cells;
using IxvoLio.Abp.LowCode.BackgroundJobs;
using IxvoLio.Abp.LowCode.Dtos.DataModelDtos;
using IxvoLio.Abp.LowCode.Dtos.FieldDtos;
using IxvoLio.Abp.LowCode.Dtos.TableDtos;
using IxvoLio.Abp.LowCode.Enums;
using IxvoLio.Abp.LowCode.Etos;
using IxvoLio.Abp.Platform.Blobs;
using Volo.Abp;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Content;
using Volo.Abp.Domain.Entities;
using Xunit;

namespace IxvoLio.Abp.LowCode.Tests;

public class DataModelTests
{
    /// <summary>
    /// Reads arguments as alternating key and value, so Row("QTY", "8") is {QTY: 8}; an odd
    /// trailing argument is dropped by the halved count, and a repeated key throws from
    /// ToDictionary.
    /// </summary>
    static Dictionary<string, string> Row(params string[] kv) => Enumerable.Range(0, kv.Length / 2).ToDictionary(i => kv[2 * i], i => kv[2 * i + 1]);

    /// <summary>
    /// Builds a filter with one condition on name; any extra fields become the projection that
    /// limits the returned columns, and passing none leaves it empty.
    /// </summary>
    static FilterDto Where(string name, string value, Operation op = Operation.Equal, params string[] fields) => new()
    {
        Fields = fields.ToList(),
        Query = new QueryGroupDto { Fields = new() { new QueryFieldDto { Name = name, Operation = op, Value = value } } }
    };

    // NAME, QTY, OWNER, DAY(yyyy/MM/dd); r1 apple 3, r2 pear 5 (parent b1), r3 plum 7 (b2)
    static async Task<(Guid, IDataModelAppService)> OrdersAsync(TestApp app)
    {
        var t = await app.PublishedTableAsync("ord", ("NAME", FieldType.Text), ("QTY", FieldType.Int), ("OWNER", FieldType.Text));
        await app.Get<IFieldAppService>().CreateAsync(new CreateFieldDto { TableId = t.Id, Code = "DAY", Name = "Day", FieldType = FieldType.StandardDate, Format = "yyyy/MM/dd", Flag = 1, SortIndex = 9 });
        // Publishing again after adding DAY gives the store that column before the rows below
        // write to it.
        await app.Get<ITableAppService>().PublishAsync(t.Id);
        // The second row uses lower-case keys and still lands in the same columns; dates are kept
        // as given and only reformatted by the standard calls.
        await app.Get<IDataModelAppService>().InsertManyAsync(t.Id, new()
        {
            Row("Id", "r1", "NAME", "apple", "QTY", "3", "DAY", "2024-01-05", "ParentId", "b1"),
            Row("Id", "r2", "name", "pear", "qty", "5", "day", "2024-02-10", "ParentId", "b1"),
            Row("Id", "r3", "NAME", "plum", "QTY", "7", "DAY", "2024-03-15", "ParentId", "b2")
        });
        return (t.Id, app.Get<IDataModelAppService>());
    }

    /// <summary>
    /// Uploads raw bytes under a file name and returns the stored blob record, whose Id later calls
    /// use.
    /// </summary>
    static Task<BlobFileDto> PutAsync(TestApp app, string name, byte[] file) =>
        app.Get<IBlobFileAppService>().UploadFileAsync(new UploadStreamInputDto { FileName = name, File = file });

    /// <summary>
    /// Casts the event's Output to Guid, which holds only for a successful run; on failure Output
    /// is a message string.
    /// </summary>
    static async Task<Cells> SheetAsync(TestApp app, object blobId, int sheet = 0) =>
        new Workbook(new MemoryStream((await app.Get<IBlobFileAppService>().GetFileAsync((Guid)blobId)).Bytes)).Worksheets[sheet].Cells;

    [Fact]
    public async Task Writes_rows()
    {
        await using var app = await TestApp.StartAsync();
        var (t, s) = await OrdersAsync(app);
        // Without an Id the insert generates one and returns it as a Guid string.
        Assert.True(Guid.TryParse(await s.InsertAsync(t, Row("NAME", "kiwi")), out _));
        // Both rows count: r3 already exists and is updated in place, keeping NAME plum while QTY
        // becomes 8, and r4 is new.
        Assert.Equal(2, await s.InsertAllAsync(t, new() { Row("Id", "r3", "QTY", "8"), Row("Id", "r4", "NAME", "fig", "ParentId", "b2") }));
        Assert.Equal(1, await s.UpdateAsync(t, "r4", Row("QTY", "4")));
        // UpdateManyAsync returns the ids it changed; the key "id" is accepted in lower case, and
        // the unknown row "no" is left out.
        Assert.Equal(new object[] { "r4" }, await s.UpdateManyAsync(t, new Dictionary<string, object>[] { new() { ["id"] = "r4", ["NAME"] = "figs" }, new() { ["Id"] = "no", ["NAME"] = "x" } }));
        // Both b2 rows, r3 and r4, match the parent filter, written here as parentid.
        Assert.Equal(2, await s.UpdateByFilterAsync(t, new UpdateManyDto { Data = Row("DAY", "2024-05-05"), Filter = Where("parentid", "b2") }));
        var rows = await s.GetListAsync(t, Where("ParentId", "b2", Operation.Equal, "NAME", "QTY", "DAY"));
        Assert.Equal(new[] { "plum 8 2024-05-05", "figs 4 2024-05-05" }, rows.Select(r => string.Join(" ", r.Values)));
        // Three seeded rows plus kiwi and r4 make 5.
        Assert.Equal(5, await s.GetCountAsync(t));
    }

    [Fact]
    public async Task Deletes_rows()
    {
        await using var app = await TestApp.StartAsync();
        var (t, s) = await OrdersAsync(app);
        // Each call removes one row: r1 by id, r3 as the only b2 child, then r2 as the only row
        // with QTY 5, which empties the table.
        Assert.Equal(1, await s.DeleteAsync(t, "r1"));
        Assert.Equal(1, await s.DeleteByParentIdAsync(t, "b2"));
        Assert.Equal(1, await s.DeleteByFilterAsync(t, Where("QTY", "5")));
        Assert.Equal(0, await s.GetCountAsync(t));
    }

    [Fact]
    public async Task Reads_rows_by_filter()
    {
        await using var app = await TestApp.StartAsync();
        var (t, s) = await OrdersAsync(app);
        // Requested names come back as the stored upper-case codes, and only those keys.
        Assert.Equal(new[] { "NAME", "QTY" }, (await s.GetAsync(t, "r2", new[] { "name", "qty" })).Keys);
        var f = Where("ParentId", "b1", Operation.Equal, "name");
        f.Orders = new() { new FieldOrderDto { Name = "qty", Desc = true } };
        // The b1 rows ordered by QTY descending give pear (5) before apple (3).
        Assert.Equal(new[] { "pear", "apple" }, (await s.GetListAsync(t, f)).Select(r => r["NAME"]));
        // Conditions in one query group must all hold: b1 and QTY 3 leave apple alone.
        f.Query.Fields.Add(new QueryFieldDto { Name = "QTY", Operation = Operation.Equal, Value = "3" });
        Assert.Equal(1, await s.GetCountAsync(t, f));
        // The last two arguments act as skip count and maximum: names sorted apple, pear, plum,
        // skip 1 take 1 returns pear while TotalCount still counts all 3.
        var page = await s.GetPagedListAsync(t, new FilterDto { Orders = new() { new FieldOrderDto { Name = "NAME" } } }, 1, 1);
        Assert.Equal((3L, "pear"), (page.TotalCount, page.Items.Single()["NAME"]));
    }

    [Fact]
    public async Task Aggregates_a_field()
    {
        await using var app = await TestApp.StartAsync();
        var (t, s) = await OrdersAsync(app);
        // Aggregates come back as strings: QTY 3, 5, 7 give sum 15, max 7, min 3 and average 5;
        // restricted to b1 the average is (3+5)/2 = 4.
        Assert.Equal(("15", "7", "3", "5"), (await s.GetSumAsync(t, "qty"), await s.GetMaxAsync(t, "QTY"), await s.GetMinAsync(t, "qty"), await s.GetAverageAsync(t, "qty")));
        Assert.Equal("4", await s.GetAverageAsync(t, "qty", Where("ParentId", "b1")));
    }

    [Fact]
    public async Task Standard_values_by_field_type()
    {
        await using var app = await TestApp.StartAsync();
        var (t, s) = await OrdersAsync(app);
        // Each value carries the raw Original and a Standard form; the date is reformatted with
        // the field's yyyy/MM/dd while text passes through unchanged.
        var r = await s.GetStandardAsync(t, "r1");
        Assert.Equal(("2024-01-05", "2024/01/05", "apple"), (r["DAY"].Original, r["DAY"].Standard, r["NAME"].Standard));
        Assert.Equal(new object[] { "2024/01/05", "2024/02/10" }, (await s.GetStandardListAsync(t, Where("ParentId", "b1"))).Select(r => r["DAY"].Standard));
        // QTY not equal to 7 leaves apple and pear, total 2; skipping one row returns pear, so the
        // page arguments are skip and maximum here too.
        var page = await s.GetStandardPagedListAsync(t, Where("QTY", "7", Operation.NotEqual, "DAY"), 1, 5);
        Assert.Equal((2L, "2024/02/10"), (page.TotalCount, page.Items.Single()["DAY"].Standard));
        var day = new ConvertDataModelByFieldIdDto { FieldId = (await app.Get<IFieldAppService>().GetAsync(t, "DAY")).Id, Data = "2024-07-08" };
        Assert.Equal("2024/07/08", (await s.ConvertDataModelAsync(day)).Standard);
        var field = new FieldDto { Id = Guid.NewGuid(), FieldType = FieldType.StandardDate, Format = "dd.MM.yyyy" };
        // The ad hoc field is never saved; the first conversion formats with dd.MM.yyyy, and a
        // later call returns that same result even after Format changes.
        Task<StandardDataModelDto> ConvertAsync() => s.ConvertDataModelAsync(new ConvertDataModelDto { Field = field, Data = "2024-07-08" });
        Assert.Equal("08.07.2024", (await ConvertAsync()).Standard);
        field.Format = "yyyy"; // cached
        Assert.Equal("08.07.2024", (await ConvertAsync()).Standard);
    }

    [Fact]
    public async Task Verifies_unique()
    {
        await using var app = await TestApp.StartAsync();
        var (t, s) = await OrdersAsync(app);
        // ExcludeData names a row id to ignore, so plum clashes with r3 unless r3 itself is
        // excluded, and kiwi appears nowhere.
        Task<bool> UniqueAsync(string data, string exclude = null) => s.VerifyUniqueAsync(new VerifyUniqueDto { TableId = t, FieldCode = "name", Data = data, ExcludeData = exclude });
        Assert.Equal((false, true, true), (await UniqueAsync("plum"), await UniqueAsync("plum", "r3"), await UniqueAsync("kiwi")));
    }

    /// <summary>
    /// Writes each string into the first worksheet at its row and column index and returns the
    /// saved .xlsx bytes.
    /// </summary>
    static byte[] Xlsx(params string[][] rows)
    {
        var book = new Workbook();
        for (var i = 0; i < rows.Length; i++)
            for (var j = 0; j < rows[i].Length; j++) book.Worksheets[0].Cells[i, j].Value = rows[i][j];
        var stream = new MemoryStream();
        book.Save(stream, SaveFormat.Xlsx);
        return stream.ToArray();
    }

    [Fact]
    public async Task Imports_an_upload_and_a_blob()
    {
        await using var app = await TestApp.StartAsync();
        var (t, s) = await OrdersAsync(app);
        // Header cells are matched to fields loosely: "NAME name" maps to NAME and lower-case qty
        // maps to QTY.
        var bytes = Xlsx(new[] { "Id", "NAME name", "qty", "OWNER" }, new[] { "r3", "plum2", "11", "admin" }, new[] { "i1", "kiwi", "9", "alice" });
        // With the default repeat handling the existing r3 is skipped, so its NAME stays plum, and
        // i1 is added; the user-name column turns the account name into the user id stored in
        // OWNER.
        await s.ImportAsync(new DataModelImportDto { TableId = t, File = new RemoteStreamContent(new MemoryStream(bytes), "in.xlsx"), UserNameColumn = "OWNER" });
        var done = Assert.IsType<DataModelImportCompleteEto>(app.Events.Last());
        Assert.True(done.Success);
        // The result workbook's second sheet repeats the input and appends an outcome column after
        // the four data columns, at index 4, with a header and one entry per row.
        var c = await SheetAsync(app, done.Output, 1);
        Assert.Equal(("导入结果", "已存在,忽略", "新增"), (c[0, 4].Value, c[1, 4].Value, c[2, 4].Value));
        Assert.Equal("5d2e8f1a-4c3b-4a7d-8e6f-9b1c2d3e4f02", (await s.GetAsync(t, "i1"))["OWNER"]);
        Assert.Equal("plum", (await s.GetAsync(t, "r3"))["NAME"]);
        var blob = await PutAsync(app, "a.xlsx", bytes);
        // ImportRepeat.Update overwrites existing ids instead, so r3 becomes plum2 and i1 is
        // reported as updated; the blob route raises a start event before the completion, and the
        // count stays 4.
        await s.ImportAsync(new DataModelImportByBlobDto { TableId = t, BlobId = blob.Id, Repeat = ImportRepeat.Update });
        Assert.IsType<DataModelImportStartEto>(app.Events[^2]);
        Assert.Equal("更新", (await SheetAsync(app, ((DataModelImportCompleteEto)app.Events[^1]).Output, 1))[2, 4].Value);
        Assert.Equal(("plum2", 4L), ((await s.GetAsync(t, "r3"))["NAME"], await s.GetCountAsync(t)));
        // start row and column skip a title and a margin; a name with no account is kept
        var offset = Xlsx(new[] { "title" }, new[] { "", "Id", "OWNER" }, new[] { "x", "i2", "zed" });
        // StartRow and StartColumn point at the header cell Id, so the result sheet has Id and
        // OWNER in columns 0 and 1 and the outcome in column 2.
        await s.ImportAsync(new DataModelImportDto { TableId = t, File = new RemoteStreamContent(new MemoryStream(offset), "in.xlsx"), UserNameColumn = "OWNER", StartRow = 1, StartColumn = 1 });
        c = await SheetAsync(app, ((DataModelImportCompleteEto)app.Events.Last()).Output, 1);
        Assert.Equal(("导入结果", "新增", "zed"), (c[0, 2].Value, c[1, 2].Value, (await s.GetAsync(t, "i2"))["OWNER"]));
        // an .xls upload; a TRUE cell reads back as a bool
        var flags = (await app.PublishedTableAsync("flag", ("NAME", FieldType.Text), ("PAID", FieldType.Boolean))).Id;
        var xls = new NPOI.HSSF.UserModel.HSSFWorkbook();
        var sheet = xls.CreateSheet("in");
        sheet.CreateRow(0).CreateCell(0).SetCellValue("NAME");
        sheet.GetRow(0).CreateCell(1).SetCellValue("PAID");
        sheet.CreateRow(1).CreateCell(0).SetCellValue("kiwi");
        sheet.GetRow(1).CreateCell(1).SetCellValue(true);
        var xlsBytes = new MemoryStream();
        xls.Write(xlsBytes);
        // An .xls upload is accepted as well; with NAME and PAID as the only columns, the outcome
        // lands in column 2.
        await s.ImportAsync(new DataModelImportDto { TableId = flags, File = new RemoteStreamContent(new MemoryStream(xlsBytes.ToArray()), "in.xls") });
        Assert.Equal("新增", (await SheetAsync(app, ((DataModelImportCompleteEto)app.Events.Last()).Output, 1))[1, 2].Value);
        var imported = Assert.Single(await s.GetListAsync(flags));
        Assert.Equal(("kiwi", true), (imported["NAME"], imported["PAID"]));
    }

    [Fact]
    public async Task Exports_plain_and_by_template()
    {
        await using var app = await TestApp.StartAsync();
        var (t, s) = await OrdersAsync(app);
        // Exporting the b1 rows with fields qty and day uses field names as headers and typed
        // values: in row 2, pear's QTY 5 reads back as a double and DAY in its standard format.
        await s.ExportAsync(new DataModelExportExportDto { TableId = t, Filter = Where("ParentId", "b1", Operation.Equal, "qty", "day") });
        var done = Assert.IsType<DataModelExportCompleteEto>(app.Events.Last());
        var c = await SheetAsync(app, done.Output);
        Assert.Equal(("QTY name", "Day", 5d, "2024/02/10"), (c[0, 0].Value, c[0, 1].Value, c[2, 0].Value, c[2, 1].Value));
        // An empty filter exports every field; DAY lands in column 3 after three other fields, and
        // plum is the third data row.
        await s.ExportAsync(new DataModelExportExportDto { TableId = t, Filter = new FilterDto() });
        c = await SheetAsync(app, ((DataModelExportCompleteEto)app.Events.Last()).Output);
        Assert.Equal(("NAME name", "Day", "plum"), (c[0, 0].Value, c[0, 3].Value, c[3, 0].Value));
        // The template's marker cells expand over the matching rows, pear and plum, below the kept
        // header, so MaxRow 2 is the last zero-based row index, three rows in all.
        var tpl = await PutAsync(app, "t.xlsx", Xlsx(new[] { "Name", "Day" }, new[] { "&=Data.NAME", "&=Data.DAY" }));
        await s.ExportAsync(new DataModelExportByTemplateDto { TableId = t, TemplateBlobId = tpl.Id, Filter = Where("QTY", "3", Operation.NotEqual) });
        done = (DataModelExportCompleteEto)app.Events.Last();
        Assert.True(done.Success);
        c = await SheetAsync(app, done.Output);
        Assert.Equal(("Name", "pear", "plum", "2024/03/15", 2), (c[0, 0].Value, c[1, 0].Value, c[2, 0].Value, c[2, 1].Value, c.MaxRow));
    }

    [Fact]
    public async Task No_match_unknown_names_and_unpublished_table()
    {
        await using var app = await TestApp.StartAsync();
        var (t, s) = await OrdersAsync(app);
        var none = Where("NAME", "none");
        // A filter that matches nothing gives an empty list, a null sum and zero affected rows,
        // and missing ids give null or 0 rather than throwing; all three rows survive.
        Assert.Empty(await s.GetListAsync(t, none));
        Assert.Null(await s.GetSumAsync(t, "QTY", none));
        Assert.Null(await s.GetAsync(t, "nope"));
        Assert.Equal((0, 0, 3L), (await s.UpdateAsync(t, "nope", Row("QTY", "1")), await s.DeleteByFilterAsync(t, none), await s.GetCountAsync(t)));
        // An unknown field name in a filter and an unknown field id are errors, of different
        // exception types.
        await Assert.ThrowsAsync<UserFriendlyException>(() => s.GetListAsync(t, Where("bogus", "1")));
        await Assert.ThrowsAsync<EntityNotFoundException>(() => s.ConvertDataModelAsync(new ConvertDataModelByFieldIdDto { FieldId = Guid.NewGuid(), Data = "x" }));
        // A table that is created but not published has no store: reads throw, while export
        // reports failure through its completion event instead of throwing.
        t = (await app.Get<ITableAppService>().CreateAsync(new CreateTableDto { PackageId = t, Code = "draft", Name = "Draft", Flag = 1 })).Id;
        await Assert.ThrowsAsync<UserFriendlyException>(() => s.GetListAsync(t));
        await s.ExportAsync(new DataModelExportExportDto { TableId = t, Filter = new FilterDto() });
        Assert.False(((DataModelExportCompleteEto)app.Events.Last()).Success);
    }

    [Fact]
    public async Task Non_excel_files_and_empty_blobs_import_nothing()
    {
        await using var app = await TestApp.StartAsync();
        var (t, s) = await OrdersAsync(app);
        var csv = await PutAsync(app, "a.csv", new byte[] { 65 });
        // Non-Excel uploads, non-Excel blobs and missing blobs are refused before any job starts,
        // so no event is raised.
        await s.ImportAsync(new DataModelImportDto { TableId = t, File = new RemoteStreamContent(new MemoryStream(new byte[] { 65 }), "a.csv") });
        await s.ImportAsync(new DataModelImportByBlobDto { TableId = t, BlobId = csv.Id });
        await s.ImportAsync(new DataModelImportByBlobDto { TableId = t, BlobId = Guid.NewGuid() });
        Assert.Empty(app.Events);
        var jobs = app.Get<IBackgroundJobManager>();
        // Enqueuing the job directly skips that check; the job runs within the call here and
        // reports each failure as an unsuccessful completion whose Output is a message.
        await jobs.EnqueueAsync(new DataModelImportArgs { TableId = t, BlobId = csv.Id });
        await jobs.EnqueueAsync(new DataModelImportArgs { TableId = t, BlobId = Guid.NewGuid() });
        var failed = app.Events.OfType<DataModelImportCompleteEto>().ToList();
        Assert.Equal(("文件格式不是excel", "tableId 实例不存在", false), (failed[0].Output, failed[1].Output, failed.Any(e => e.Success)));
        // a template that is empty or no workbook fails the export
        await s.ExportAsync(new DataModelExportByTemplateDto { TableId = t, TemplateBlobId = Guid.NewGuid(), Filter = new FilterDto() });
        await s.ExportAsync(new DataModelExportByTemplateDto { TableId = t, TemplateBlobId = csv.Id, Filter = new FilterDto() });
        var export = app.Events.OfType<DataModelExportCompleteEto>().ToList();
        Assert.Equal(("模板文件不存在", "文件格式不是excel", false), (export[0].Output, export[1].Output, export.Any(e => e.Success)));
    }
}
