using System.Collections.Generic;

namespace JalviRel.Module.Pub.Sys
{
	public static class FlowIdCollections
	{
		/// <summary>
		/// 数据备份
		/// </summary>
		public const string DataBackup = "DataBackup";

		/// <summary>
		/// 日终后批量备份
		/// </summary>
		public const string DataAfterBackup = "DataAfterBackup";

		/// <summary>
		/// 数据抽取
		/// </summary>
		public const string DataSync = "DataSync";

		/// <summary>
		/// 系统清理
		/// </summary>
		public const string SysClear = "SysClear";

		/// <summary>
		/// 结算处理
		/// </summary>
		public const string DataDealAfter = "DataDealAfter";

		/// <summary>
		/// 结算处理
		/// </summary>
		public const string DataTotal = "DataTotal";

		/// <summary>
		/// 数据导出
		/// </summary>
		public const string DataExport = "DataExport";

		/// <summary>
		/// 系统初始化
		/// </summary>
		public const string SysInit = "SysInit";

		/// <summary>
		/// 数据备份到历史库
		/// </summary>
		public const string DataToHis = "DataToHis";

		/// <summary>
		/// 数据归档后的最终处理
		/// </summary>
		public const string SettFinal = "SettFinal";

		/// <summary>
		/// 自定义流程1
		/// </summary>
		public const string CustomFlow1 = "CustomFlow1";

		/// <summary>
		/// 自定义流程2
		/// </summary>
		public const string CustomFlow2 = "CustomFlow2";

		/// <summary>
		/// 自定义流程3
		/// </summary>
		public const string CustomFlow3 = "CustomFlow3";

		/// <summary>
		/// 自定义流程4
		/// </summary>
		public const string CustomFlow4 = "CustomFlow4";

		/// <summary>
		/// 自定义流程5
		/// </summary>
		public const string CustomFlow5 = "CustomFlow5";

		/// <summary>
		/// 自定义流程6
		/// </summary>
		public const string CustomFlow6 = "CustomFlow6";

		/// <summary>
		/// 自定义流程7
		/// </summary>
		public const string CustomFlow7 = "CustomFlow7";

		/// <summary>
		/// 自定义流程8
		/// </summary>
		public const string CustomFlow8 = "CustomFlow8";

		/// <summary>
		/// 所支持的流程Id
		/// </summary>
		public static IReadOnlyList<string> SupportFlows { get; private set; }

		/// <summary>
		/// Only these seven ids are listed as supported. DataAfterBackup, DataExport, SettFinal and
		/// the CustomFlow ids are not included.
		/// </summary>
		static FlowIdCollections()
		{
			List<string> idList = new List<string>();
			idList.Add(DataBackup);
			idList.Add(DataSync);
			idList.Add(SysClear);
			idList.Add(DataDealAfter);
			idList.Add(DataTotal);
			idList.Add(SysInit);
			idList.Add(DataToHis);
			SupportFlows = idList;
		}
	}
}
