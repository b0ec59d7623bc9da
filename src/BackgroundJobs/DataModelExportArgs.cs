using System;
using Volo.Abp.BackgroundJobs;

namespace IxvoLio.Abp.LowCode.BackgroundJobs
{
    /// <summary>
    /// 导出数据模型任务参数
    /// </summary>
    [BackgroundJobName("IxvoLio.Abp.LowCode.DataModel.Export")]
    public class DataModelExportArgs
    {
        /// <summary>
        /// 模板文件资源的ID值
        /// </summary>
        public Guid? TemplateBlobId { get; set; }

        /// <summary>
        /// 数据模型文件标识 各种域使用自己的容器标识
        /// </summary>
        public Guid TableId { get; set; }

        /// <summary>
        /// 数据过滤
        /// </summary>
        public Filter Filter { get; set; }
        /// <summary>
        /// 用户ID
        /// </summary>
        public Guid? UserId { get; set; }
    }
}
