using System;
using JalviRel.Serialization;

namespace JalviRel.Module.Pub.Sys
{
	/// <summary>
	/// 数据同步的用户自定义数据配置
	/// </summary>
	public class DataSyncCustomData
	{
		/// <summary>
		/// 表不存在时容许跳过继续
		/// </summary>
		public bool              AllowTableNotExist   { get; set; }

		/// <summary>
		/// 实际的表格名称
		/// </summary>
		public string            RealTableName        { get; set; }

		/// <summary>
		/// 实际的表格名称2
		/// </summary>
		public string            RealTableName2       { get; set; }

		/// <summary>
		/// 实际的子系统号
		/// </summary>
		public Int32             SubSystemId2         { get; set; }

		/// <summary>
		/// 实际的用户名
		/// </summary>
		public string            DbUser2              { get; set; }

		/// <summary>
		/// 能使用客户编号进行where条件过滤
		/// </summary>
		public Boolean CanFilterWithClientId { get; set; }

		/// <summary>
		/// 全量同步方式，用于运营管理系统内使用，避免对旧系统数据库中、新系统没有同步数据的内容带来影响。
		/// 对一些作为时点数据表存在的表格，目前的全量比增量拥有更快的同步性能
		/// </summary>
		public Boolean NoIncrement { get; set; }

		/// <summary>
		/// 功能点GET_CONFIG的入口编号
		/// </summary>
		public Int32 FuncId_DataSyncBegin { get; set; }

		/// <summary>
		/// 功能点SYNC_CLEAR的入口编号
		/// </summary>
		public Int32 FuncId_DataSyncClear { get; set; }

		/// <summary>
		/// 功能点对数据表格根据条件清理
		/// </summary>
		public Int32 FuncId_DataSyncFinishDeal { get; set; }

		/// <summary>
		/// 功能点SYNC_DATA的入口编号
		/// </summary>
		public Int32 FuncId_DataSync { get; set; }

		/// <summary>
		/// 功能点对象在增量比较过程中需要执行的语句
		/// </summary>
		public Int32 FuncId_DataSyncIncCheck { get; set; }

		/// <summary>
		/// 功能点对象在同步过程中范围的仓位查询语句
		/// </summary>
		public Int32 FuncId_DataSyncPosListQuery { get; set; }

		/// <summary>
		/// 功能点对象在同步过程中表格结构查询语句
		/// </summary>
		public Int32 FuncId_DataSyncTableFieldQuery { get; set; }
	}

	/// <summary>
	/// 数据同步的参数配置基类
	/// </summary>
	public class DataSyncParamBase
	{
		/// <summary>
		/// 分组名称；也是日终批量处理的流程名称
		/// </summary>
		public string            GroupName       { get; set; }

		/// <summary>
		/// 表格名称
		/// </summary>
		public string            TableName       { get; set; }

		/// <summary>
		/// 日终后批量处理的数据联通模式之和UFT相关联的表格名称
		/// </summary>
		public string            UFTTableName    { get; set; }

		/// <summary>
		/// 数据库使用的表名称
		/// </summary>
		public string DBTableName
		{
			// Throws NullReferenceException when CustomData is null. A RealTableName that is null,
			// empty or whitespace falls back to TableName.
			get
			{
				if (!string.IsNullOrWhiteSpace(CustomData.RealTableName))
				{
					return CustomData.RealTableName;
				}
				return TableName;
			}
		}

		/// <summary>
		/// 表格标题
		/// </summary>
		public string Caption { get; set; }

		/// <summary>
		/// 是否增量
		/// </summary>
		public bool IsIncrement { get; set; }

		/// <summary>
		/// 是否需要清理
		/// </summary>
		public bool NeedClear { get; set; }

		/// <summary>
		/// 子系统编号
		/// </summary>
		public Int32 SubSystemId { get; set; }

		/// <summary>
		/// 按照时间范围进行过滤的过滤值-有字段名为此值的数据，且有效的时间值拥有前置
		/// </summary>
		public string FilterField { get; set; }

		/// <summary>
		/// 证券业务属性
		/// </summary>
		public Char BusinessProp { get; set; }

		/// <summary>
		/// 用于全量时的额外的过滤条件；只支持=过滤条件
		/// </summary>
		public string WhereStr { get; set; }

		/// <summary>
		/// 数据库用户名
		/// </summary>
		public string DbUser { get; set; }

		/// <summary>
		/// 前置动作名称列表
		/// </summary>
		public string PreStepStr { get; set; }

		/// <summary>
		/// 自定义参数列表
		/// </summary>
		public string CustomDataStr { get; set; }

		/// <summary>
		/// 自定义参数属性
		/// </summary>
		public DataSyncCustomData CustomData { get; set; }

		/// <summary>
		/// 用于维护本次执行中与执行后删除相关的信息
		/// </summary>
		[JsonIgnore]
		public DataSyncClearControl ClearControl { get; set; }

		/// <summary>
		/// 获取由表名称和子系统编号组成的键值
		/// </summary>
		/// <returns></returns>
		public string GetKey()
		{
			// For example, table "stock" in subsystem 3 gives "stock#3". TableName is used rather
			// than DBTableName, so two entries mapping to the same real table still get distinct
			// keys.
			return TableName + "#" + SubSystemId.ToString();
		}
	}

	/// <summary>
	/// 数据同步的参数配置
	/// </summary>
	public class DataSyncParam : DataSyncParamBase
	{
		/// <summary>
		/// 节点编号
		/// </summary>
		public Int32 TradeNodeId { get; set; }
	}

	/// <summary>
	/// 数据同步的参数配置：用于清除阶段的数据维护
	/// </summary>
	public class DataSyncClearControl
	{
		/// <summary>
		/// 清理完成
		/// </summary>
		public bool ClearFinished { get; set; }

		/// <summary>
		/// 清理成功
		/// </summary>
		public bool ClearSuccess { get; set; }
	}
}
