/*
 * Tests the office service end to end on a started app. Spreadsheet exports are checked through
 * cells of the first worksheet, and template filling is checked through the text of the returned
 * PDF. The helpers build in-memory Word templates from merge fields and create apply records with
 * one table group. Each test starts its own app, so data never carries over between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using IxvoLio.Abp.LowCode.Dtos.ApplyDtos;
using IxvoLio.Abp.LowCode.Dtos.ApplyTableDtos;
using IxvoLio.Abp.LowCode.Dtos.ApplyTableGroupDtos;
using IxvoLio.Abp.LowCode.Dtos.FieldDtos;
using IxvoLio.Abp.LowCode.Dtos.TableDtos;
using IxvoLio.Abp.LowCode.Enums;
using UglyToad.PdfPig;
using Xunit;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace IxvoLio.Abp.LowCode.Tests;

public class OfficeTests
{
    static IXLWorksheet Sheet(Stream s) => new XLWorkbook(s).Worksheet(1);
    /// <summary>
    /// Each name becomes a simple field whose instruction is MERGEFIELD with the name in quotes,
    /// all placed in a single paragraph.
    /// </summary>
    static W.Paragraph MergeParagraph(params string[] fields) => new W.Paragraph(fields.Select(f => new W.SimpleField { Instruction = $" MERGEFIELD \"{f}\" " }));

    static byte[] Docx(params OpenXmlElement[] body)
    {
        // The document is disposed before ToArray so that its parts are written into the stream;
        // reading the bytes inside the using block would give an incomplete package.
        var ms = new MemoryStream();
        using (var d = WordprocessingDocument.Create(ms, WordprocessingDocumentType.Document))
            d.AddMainDocumentPart().Document = new W.Document(new W.Body(body));
        return ms.ToArray();
    }

    /// <summary>
    /// Creates an apply record under the given provider key with exactly one table group, whose
    /// Flag is passed in so that tests can create both enabled and disabled groups.
    /// </summary>
    static Task<ApplyDto> ApplyAsync(TestApp app, string key, int flag) => app.Get<IApplyAppService>().CreateAsync(new CreateOrUpdateApplyDto
    { ProviderKey = key, Name = key, ApplyTableGroups = new() { new CreateOrUpdateApplyTableGroupDto { Name = "g", Flag = flag } } });

    [Fact]
    public async Task ExportTable_writes_the_package_tables_under_description_headers()
    {
        await using var app = await TestApp.StartAsync();
        var table = await app.PublishedTableAsync("order", ("name", FieldType.Text));
        // A second package whose table must stay out of a package-scoped export.
        await app.PublishedTableAsync("other");
        var ws = Sheet(await app.Get<IOfficeAppService>().ExportTableAsync(table.PackageId));
        // Codes are expected upper-cased, for example "order" becomes ORDER. A3 must be empty
        // because the other package's table is not exported.
        Assert.Equal(("编码", "ORDER", "名称", "order table", ""), (ws.Cell("A1").GetString(), ws.Cell("A2").GetString(), ws.Cell("B1").GetString(), ws.Cell("B2").GetString(), ws.Cell("A3").GetString()));
        // With no package id, column 1 holds the header plus both tables: 1 + 2 = 3 cells.
        Assert.Equal(3, Sheet(await app.Get<IOfficeAppService>().ExportTableAsync(null)).Column(1).CellsUsed().Count());
    }

    [Fact]
    public async Task ExportField_writes_the_table_fields_under_description_headers()
    {
        await using var app = await TestApp.StartAsync();
        var table = await app.PublishedTableAsync("order", ("name", FieldType.Text), ("paid", FieldType.Boolean));
        var ws = Sheet(await app.Get<IOfficeAppService>().ExportFieldAsync(table.Id));
        // PAID lands on row 3 because PublishedTableAsync gives it SortIndex 1 after NAME, and its
        // type is written by name.
        Assert.Equal(("编码", "NAME", "PAID", "类型", "Boolean"), (ws.Cell("A1").GetString(), ws.Cell("A2").GetString(), ws.Cell("A3").GetString(), ws.Cell("C1").GetString(), ws.Cell("C3").GetString()));
    }

    [Fact]
    public async Task DownLoadTemplate_merges_fields_and_regions_with_converted_values_into_a_pdf()
    {
        await using var app = await TestApp.StartAsync();
        var line = await app.PublishedTableAsync("line", ("item", FieldType.Text), ("ok", FieldType.Boolean));
        var head = await app.Get<ITableAppService>().CreateAsync(new CreateTableDto { PackageId = line.PackageId, Code = "head", Name = "Head", Flag = 1, Single = true });
        foreach (var f in new[] { new CreateFieldDto { Code = "title", Name = "Title", FieldType = FieldType.Text },
            new() { Code = "amount", Name = "Amount", FieldType = FieldType.Number, Scale = 2 },
            new() { Code = "signed", Name = "Signed", FieldType = FieldType.StandardDate, Format = "yyyy/MM/dd" } })
        { f.TableId = head.Id; f.Flag = 1; await app.Get<IFieldAppService>().CreateAsync(f); }
        await app.Get<ITableAppService>().PublishAsync(head.Id);
        var data = app.Get<IDataModelAppService>();
        // ParentId ties each record to a business value; only records whose ParentId is b1 should
        // be merged.
        await data.InsertAsync(head.Id, new() { ["TITLE"] = "Alpha", ["AMOUNT"] = "3.14159", ["SIGNED"] = "2023-05-01", ["ParentId"] = "b1" });
        await data.InsertAsync(line.Id, new() { ["ITEM"] = "Bolt", ["OK"] = "1", ["ParentId"] = "b1" });
        await data.InsertAsync(line.Id, new() { ["ITEM"] = "Nut", ["OK"] = "false", ["ParentId"] = "b1" });
        await data.InsertAsync(line.Id, new() { ["ITEM"] = "Washer", ["OK"] = "true", ["ParentId"] = "b2" });
        var group = (await ApplyAsync(app, "k1", 1)).ApplyTableGroups[0].Id;
        foreach (var t in new[] { head.Id, line.Id })
            await app.Get<IApplyTableAppService>().CreateAsync(new CreateOrUpdateApplyTableDto { ApplyTableGroupId = group, TableId = t });
        // Merge fields refer to fields by Name rather than Code. The table row between
        // TableStart:Lines and TableEnd:Lines forms the repeating region for line records.
        var docx = Docx(MergeParagraph("Title"), MergeParagraph("Amount"), MergeParagraph("Signed"), new W.Table(new W.TableRow(
            new W.TableCell(MergeParagraph("TableStart:Lines", "item name")), new W.TableCell(MergeParagraph("ok name", "TableEnd:Lines")))));

        var pdf = await app.Get<IOfficeAppService>().DownLoadTemplateAsync(new DownLoadTemplateDto { ProviderKey = "k1", WordTemplateBytes = docx, BussinessValue = "b1" });
        var ms = new MemoryStream();
        await pdf.CopyToAsync(ms);
        // Whitespace is removed so that expected strings can span table cells regardless of how
        // the PDF extractor spaces them.
        var text = string.Concat(PdfDocument.Open(ms.ToArray()).GetPages().SelectMany(p => p.Text).Where(c => !char.IsWhiteSpace(c)));
        // 3.14159 with Scale 2 should give 3.14, and the date should follow the field's yyyy/MM/dd
        // format. Each boolean should appear as converted text directly after its item.
        foreach (var s in new[] { "Alpha", "3.14", "2023/05/01", "Bolt是", "Nut否" }) Assert.Contains(s, text);
        // Washer belongs to b2, and no field names or region markers may be left in the output.
        foreach (var s in new[] { "3.141", "Washer", "Title", "TableStart" }) Assert.DoesNotContain(s, text);
    }

    [Fact]
    public async Task Exports_and_DownLoadTemplate_give_null_without_data_key_template_or_enabled_group()
    {
        await using var app = await TestApp.StartAsync();
        var office = app.Get<IOfficeAppService>();
        var table = await app.PublishedTableAsync("line", ("item", FieldType.Text));
        var ok = await ApplyAsync(app, "k1", 1);
        await app.Get<IApplyTableAppService>().CreateAsync(new CreateOrUpdateApplyTableDto { ApplyTableGroupId = ok.ApplyTableGroups[0].Id, TableId = table.Id });
        await ApplyAsync(app, "off", 0);
        await ApplyAsync(app, "empty", 1);
        var docx = Docx(MergeParagraph("item name"));
        Assert.Null(await office.ExportTableAsync(Guid.NewGuid()));
        Assert.Null(await office.ExportFieldAsync(Guid.NewGuid()));
        // A valid key with a template gives a document, which is the baseline for the null cases
        // below.
        Assert.NotNull(await office.DownLoadTemplateAsync(new DownLoadTemplateDto { ProviderKey = "k1", WordTemplateBytes = docx, BussinessValue = "b1" }));
        // The null cases are an unknown key, a missing template, a group with Flag 0, and a group
        // with no tables.
        foreach (var (key, bytes) in new[] { ("none", docx), ("k1", null), ("off", docx), ("empty", docx) })
            Assert.Null(await office.DownLoadTemplateAsync(new DownLoadTemplateDto { ProviderKey = key, WordTemplateBytes = bytes }));
    }
}
