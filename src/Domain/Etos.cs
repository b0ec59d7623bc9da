/*
 * Message classes for import and export jobs: a start message names the job Id, the target table
 * and the user, plus the uploaded blob, repeat handling and start column and row for import, or an
 * optional template blob for export. Each complete message derives from its start message, so it
 * repeats every start field and adds Success, Output and Title.
 */
using System;
using IxvoLio.Abp.LowCode.Enums;

namespace IxvoLio.Abp.LowCode.Etos
{
    public class DataModelImportStartEto
    {
        public Guid Id { get; set; }
        public string userNameColumn { get; set; }
        public Guid BlobId { get; set; }
        public Guid TableId { get; set; }
        public ImportRepeat Repeat { get; set; }
        public int StartColumn { get; set; }
        public int StartRow { get; set; }
        public Guid? UserId { get; set; }
    }

    public class DataModelImportCompleteEto : DataModelImportStartEto
    {
        public bool Success { get; set; }
        /// <summary>结果文件ID或错误信息</summary>
        public object Output { get; set; }
        public string Title { get; set; }
    }

    public class DataModelExportStartEto
    {
        public Guid Id { get; set; }
        public Guid? TemplateBlobId { get; set; }
        public Guid TableId { get; set; }
        public Guid? UserId { get; set; }
    }

    public class DataModelExportCompleteEto : DataModelExportStartEto
    {
        public bool Success { get; set; }
        /// <summary>导出文件ID或错误信息</summary>
        public object Output { get; set; }
        public string Title { get; set; }
    }
}
