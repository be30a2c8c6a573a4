namespace JalviRel.Module.Pub.Sys
{
	/// <summary>
	/// Extension options carried in DataDealAfterParam.CustomData. The function ids default to 0,
	/// meaning none has been configured.
	/// </summary>
	public class DataDealAfterExtendParam
	{
		/// <summary>
		/// 是否使用日志方式的清理处理，支持大表的删除
		/// </summary>
		public bool UseRedologModeClear { get; set; }

		/// <summary>
		/// 是否使用纯日志模式的同步
		/// </summary>
		public bool UseRedologModeSync { get; set; }

		/// <summary>
		/// 是否使用并行group by单点处理的模式
		/// </summary>
		public bool UseParallelRedolog { get; set; }

		/// <summary>
		/// 并行group by单点处理的数量
		/// </summary>
		public int ParallelRedologPieceNum { get; set; }

		/// <summary>
		/// 日终后批量处理的前处理功能点号
		/// </summary>
		public int FuncId_DataSyncAfterBeforeDeal { get; set; }

		/// <summary>
		/// 日终后批量处理的清理功能点号
		/// </summary>
		public int FuncId_DataSyncAfterClear { get; set; }

		/// <summary>
		/// 日终批量后处理的自动结束功能点号
		/// </summary>
		public int FuncId_DataSyncAfterFinishDeal { get; set; }

		/// <summary>
		/// 日终后批量处理的同步处理功能点号
		/// </summary>
		public int FuncId_DataSyncAfter { get; set; }

		/// <summary>
		/// 日终后批量处理的前处理功能点号
		/// </summary>
		public int FuncId_DataSyncAfterPrepare { get; set; }

		/// <summary>
		/// 日终后批量处理的表格最大索引号获取功能点号
		/// </summary>
		public int FuncId_DataSyncAfterTableMaxIndexGet { get; set; }

		/// <summary>
		/// All redo-log modes start off, and the piece count starts at 0.
		/// </summary>
		public DataDealAfterExtendParam()
		{
			UseRedologModeClear = false;
			UseRedologModeSync = false;
			UseParallelRedolog = false;
			ParallelRedologPieceNum = 0;
		}
	}
}
