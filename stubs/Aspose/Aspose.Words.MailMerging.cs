// Stand-in for Aspose.Words (paid, not used): the mail-merge data source interface this module implements.
namespace Aspose.Words.MailMerging;

public interface IMailMergeDataSource
{
    string TableName { get; }
    bool MoveNext();
    bool GetValue(string fieldName, out object fieldValue);
    IMailMergeDataSource GetChildDataSource(string tableName);
}
