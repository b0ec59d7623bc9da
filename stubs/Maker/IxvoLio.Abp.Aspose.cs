// Stand-in for the maker's IxvoLio.Abp.Aspose.Excel / IxvoLio.Abp.Excel / IxvoLio.Abp.Word packages (not published): the members this module uses.
using System;
using System.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Book = Aspose.Cells.Workbook;
using IMailMergeDataSource = Aspose.Words.MailMerging.IMailMergeDataSource;

namespace IxvoLio.Abp.Aspose.Excel
{
    public class AsposeExcelModule : AbpModule { }
}

namespace IxvoLio.Abp.Excel
{
    public interface IAsposeExcelExport
    {
        void ExportExcel(DataTable dt, Action<Book> action);
    }

    public class AsposeExcelExport : IAsposeExcelExport, ITransientDependency
    {
        public void ExportExcel(DataTable dt, Action<Book> action)
        {
            var book = new Book();
            book.Worksheets[0].Cells.ImportData(dt, 0, 0, new global::Aspose.Cells.ImportTableOptions());
            action?.Invoke(book);
        }
    }
}

namespace IxvoLio.Abp.Word
{
    public interface IAsposeWordExport { }

    public class AsposeWordExport : IAsposeWordExport, ITransientDependency { }
}

namespace IxvoLio.Abp.Word.DataSource
{
    public class TableTemplateDataSource : IMailMergeDataSource
    {
        private readonly DataTable _table;
        private int _row = -1;

        public TableTemplateDataSource(DataTable table) { _table = table; }

        public string TableName => _table.TableName;

        public bool MoveNext() => ++_row < _table.Rows.Count;

        public bool GetValue(string fieldName, out object fieldValue)
        {
            var col = _table.Columns[fieldName];
            fieldValue = col != null && _row >= 0 && _row < _table.Rows.Count ? _table.Rows[_row][col] : null;
            return col != null;
        }

        public IMailMergeDataSource GetChildDataSource(string tableName) => null;
    }
}

// In namespace IxvoLio.Abp.*, "Aspose.Cells.SaveFormat.Xlsx" binds "Aspose" to IxvoLio.Abp.Aspose: these lead it to the real enums.
namespace IxvoLio.Abp.Aspose.Cells
{
    public static class SaveFormat { public const global::Aspose.Cells.SaveFormat Xlsx = global::Aspose.Cells.SaveFormat.Xlsx; }
}

namespace IxvoLio.Abp.Aspose.Words
{
    public static class SaveFormat { public const global::Aspose.Words.SaveFormat Pdf = global::Aspose.Words.SaveFormat.Pdf; }
}
