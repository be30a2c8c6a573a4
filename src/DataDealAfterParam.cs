using JalviRel.Serialization;

namespace JalviRel.Module.Pub.Sys
{
	/// <summary>
	/// 日终后批量处理的数据联通模式参数配置管理功能点入参
	/// </summary>
	public class DataDealAfterParam
	{
		/// <summary>
		/// 分组名称；也是日终批量处理的流程名称
		/// </summary>
		public string GroupName { get; set; }

		/// <summary>
		/// 结算表格名称
		/// </summary>
		public string SettTableName { get; set; }

		/// <summary>
		/// 业务属性，用于基于业务属性分布编号
		/// </summary>
		public char BusinessProp { get; set; }

		/// <summary>
		/// 工作站点编号
		/// </summary>
		public int TradeNodeId { get; set; }

		/// <summary>
		/// 处理单个收发封包的最大数量
		/// </summary>
		public int MaxSinglePieceNum { get; set; }

		/// <summary>
		/// 数据关联表格的数据库表格名称
		/// </summary>
		public string DBTableName { get; set; }

		/// <summary>
		/// 子系统编号
		/// </summary>
		public int SubSystemId { get; set; }

		/// <summary>
		/// 冗余参数
		/// </summary>
		public string ParamStr { get; set; }

		/// <summary>
		/// 自定义参数列表-用于扩张用途
		/// </summary>
		public DataDealAfterExtendParam CustomData { get; set; }
	}
}
