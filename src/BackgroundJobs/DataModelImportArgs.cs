using System;
using Volo.Abp.BackgroundJobs;
using IxvoLio.Abp.LowCode.Enums;

namespace IxvoLio.Abp.LowCode.BackgroundJobs
{
    /// <summary>
    /// 数据模型导入任务参数
    /// </summary>
    [BackgroundJobName("DataModelImportArgs")]
    public class DataModelImportArgs
    {
        /// <summary>
        /// 数据模型文件标识（实例化表的ID）
        /// </summary>
        public Guid TableId { get; set; }
        /// <summary>
        ///  数据原文件
        /// </summary>
        public Guid BlobId { get; set; }
        /// <summary>
        /// 执行行
        /// </summary>
        public int StartRow { get; set; }
        /// <summary>
        /// 列执行
        /// </summary>
        public int StartColumn { get; set; }
        /// <summary>
        /// 结果处理方式
        /// </summary>
        public ImportRepeat Repeat { get; set; } = ImportRepeat.Ignore;
        /// <summary>
        /// 用户id
        /// </summary>
        public Guid? UserId { get; set; }
        /// <summary>
        /// 用户名列控制关联到IdentityUser上
        /// </summary>
        public string userNameColumn { get; set; }
    }
}
