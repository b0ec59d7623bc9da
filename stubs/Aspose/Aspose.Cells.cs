// Stand-in for Aspose.Cells (paid, not used): the members this module calls, over ClosedXML (.xls read through NPOI).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace Aspose.Cells;

public enum SaveFormat { Xlsx }

public class OoxmlSaveOptions { public OoxmlSaveOptions(SaveFormat saveFormat) { } }

public class ImportTableOptions { }

public class Workbook
{
    internal readonly XLWorkbook Book;
    public Workbook() { Book = new XLWorkbook(); Book.AddWorksheet("Sheet1"); }
    /// <summary>
    /// This stub keeps only cell values from an .xls file: formula cells become their cached
    /// results, and styles, merged cells and other sheet content are dropped. Aspose.Cells, by
    /// contrast, loads an .xls workbook fully.
    /// </summary>
    public Workbook(Stream stream)
    {
        var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        bytes.Position = 0;
        // A BIFF (.xls) workbook is an OLE2 compound file; its cell values are copied into a new workbook.
        Book = bytes.GetBuffer().Take(4).SequenceEqual(new byte[] { 0xD0, 0xCF, 0x11, 0xE0 })
            ? FromXls(new HSSFWorkbook(bytes))
            : new XLWorkbook(bytes);
    }

    private static XLWorkbook FromXls(HSSFWorkbook xls)
    {
        var book = new XLWorkbook();
        for (int s = 0; s < xls.NumberOfSheets; s++)
        {
            var ws = book.AddWorksheet(xls.GetSheetAt(s).SheetName);
            foreach (IRow row in xls.GetSheetAt(s))
                foreach (ICell cell in row)
                    Cell.Set(ws.Cell(row.RowNum + 1, cell.ColumnIndex + 1), (cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType) switch
                    {
                        CellType.Numeric => DateUtil.IsCellDateFormatted(cell) ? cell.DateCellValue : cell.NumericCellValue,
                        CellType.String => cell.StringCellValue, CellType.Boolean => cell.BooleanCellValue,
                        CellType.Error => FormulaError.ForInt(cell.ErrorCellValue).String, _ => null,
                    });
        }
        return book;
    }

    public WorksheetCollection Worksheets => new WorksheetCollection(Book);
    public void Save(Stream stream, SaveFormat saveFormat) => Book.SaveAs(stream);
    public void Save(Stream stream, OoxmlSaveOptions options) => Book.SaveAs(stream);
}

public class WorksheetCollection
{
    private readonly XLWorkbook _book;
    internal WorksheetCollection(XLWorkbook book) { _book = book; }
    public Worksheet this[int index] => new Worksheet(_book.Worksheet(index + 1));
    public Worksheet Add(string sheetName) => new Worksheet(_book.AddWorksheet(sheetName));
}

public class Worksheet
{
    internal Worksheet(IXLWorksheet sheet) { Cells = new Cells(sheet); }
    public Cells Cells { get; }
}

public class Cell
{
    private readonly IXLCell _cell;
    internal Cell(IXLCell cell) { _cell = cell; }

    public object Value { get => Get(_cell); set => Set(_cell, value); }

    internal static object Get(IXLCell c)
    {
        var v = c.Value;
        return v.Type switch
        {
            XLDataType.Blank => null, XLDataType.Boolean => v.GetBoolean(), XLDataType.Number => v.GetNumber(),
            XLDataType.DateTime => v.GetDateTime(), XLDataType.TimeSpan => v.GetTimeSpan(),
            XLDataType.Error => v.GetError().ToString(), _ => v.GetText(),
        };
    }

    internal static void Set(IXLCell c, object v) => c.Value = v switch
    {
        null or DBNull => Blank.Value, bool b => b, DateTime d => d, TimeSpan t => t, string s => s,
        byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal => Convert.ToDouble(v),
        _ => v.ToString(),
    };
}

public class Cells
{
    private readonly IXLWorksheet _ws;
    internal Cells(IXLWorksheet ws) { _ws = ws; }

    public Cell this[int row, int column] => new Cell(_ws.Cell(row + 1, column + 1));
    public int MaxRow => (_ws.LastRowUsed()?.RowNumber() ?? 0) - 1;
    public int MaxColumn => (_ws.LastColumnUsed()?.ColumnNumber() ?? 0) - 1;

    /// <summary>Rows past the last used row are not exported.</summary>
    public DataTable ExportDataTableAsString(int firstRow, int firstColumn, int totalRows, int totalColumns, bool exportColumnName)
    {
        var dt = new DataTable();
        totalRows = Math.Min(totalRows, MaxRow + 1 - firstRow);
        for (int j = 0; j < totalColumns; j++)
        {
            string name = exportColumnName && totalRows > 0 ? Text(firstRow, firstColumn + j) : "";
            if (name.Length == 0) name = "Column" + (j + 1);
            while (dt.Columns.Contains(name)) name += "_" + (j + 1);
            dt.Columns.Add(name, typeof(string));
        }
        for (int i = exportColumnName ? 1 : 0; i < totalRows; i++)
            dt.Rows.Add(Enumerable.Range(0, totalColumns).Select(j => (object)Text(firstRow + i, firstColumn + j)).ToArray());
        return dt;
    }

    private string Text(int row, int col)
    {
        var c = _ws.Cell(row + 1, col + 1);
        try { return c.GetFormattedString(); } catch { return Convert.ToString(Cell.Get(c)) ?? ""; }
    }

    public void ImportData(DataTable table, int firstRow, int firstColumn, ImportTableOptions options)
    {
        for (int j = 0; j < table.Columns.Count; j++)
        {
            Cell.Set(_ws.Cell(firstRow + 1, firstColumn + j + 1), table.Columns[j].ColumnName);
            for (int i = 0; i < table.Rows.Count; i++) Cell.Set(_ws.Cell(firstRow + i + 2, firstColumn + j + 1), table.Rows[i][j]);
        }
    }
}

/// <summary>
/// This stub fills only &amp;=Table.Column and &amp;=Table.[Column] markers. Other Aspose smart
/// markers, such as &amp;=$ variables, are left as text. A marker parameter such as (noadd) stays
/// in the cell text, and the data rows are still inserted.
/// </summary>
public class WorkbookDesigner
{
    private static readonly Regex Marker = new Regex(@"&=(\w+)\.(?:\[([^\]]+)\]|(\w+))");
    private readonly List<DataTable> _sources = new List<DataTable>();

    public Workbook Workbook { get; set; }
    public void SetDataSource(DataTable dataTable) => _sources.Add(dataTable);

    /// <summary>Each row holding <c>&amp;=Table.Column</c> markers is repeated once per data row (rows inserted below).</summary>
    public void Process()
    {
        foreach (var ws in Workbook.Book.Worksheets)
        {
            foreach (var r in ws.CellsUsed().Where(c => c.Value.IsText && c.Value.GetText().Contains("&="))
                .Select(c => c.Address.RowNumber).Distinct().OrderByDescending(r => r).ToList())
            {
                var tpl = ws.Row(r).CellsUsed().Where(c => c.Value.IsText && Marker.IsMatch(c.Value.GetText()))
                    .Select(c => (Col: c.Address.ColumnNumber, Text: c.Value.GetText(), Style: c.Style)).ToList();
                var dt = tpl.SelectMany(t => Marker.Matches(t.Text)).Select(m => Find(m.Groups[1].Value)).FirstOrDefault(d => d != null);
                if (dt == null) continue;
                if (dt.Rows.Count > 1) ws.Row(r).InsertRowsBelow(dt.Rows.Count - 1);
                for (int i = 0; i < Math.Max(1, dt.Rows.Count); i++)
                    foreach (var t in tpl)
                    {
                        var cell = ws.Cell(r + i, t.Col);
                        if (i > 0) cell.Style = t.Style;
                        var m = Marker.Match(t.Text);
                        if (m.Value == t.Text) Cell.Set(cell, Value(m, i));
                        else cell.Value = Marker.Replace(t.Text, x => Convert.ToString(Value(x, i)));
                    }
            }
        }
    }

    private DataTable Find(string name) => _sources.FirstOrDefault(d => string.Equals(d.TableName, name, StringComparison.OrdinalIgnoreCase));

    private object Value(Match m, int i)
    {
        var dt = Find(m.Groups[1].Value);
        if (dt == null) return m.Value;
        var col = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
        return i < dt.Rows.Count && dt.Columns.Contains(col) ? dt.Rows[i][col] : null;
    }
}
