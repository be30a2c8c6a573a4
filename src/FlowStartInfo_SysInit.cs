using System.Runtime.Serialization;
using JalviRel.Flow;

namespace JalviRel.Module.Pub.Sys
{
	/// <summary>
	/// 日初用的数据同步相关信息
	/// </summary>
	[DataContract]
	public class FlowStartInfo_SysInit : FlowStartInfoBase
	{
		/// <summary>
		/// 目标初始化日期
		/// </summary>
		[DataMember]
		public int TargetInitDate { get; set; }
	}
}
