/*
 * Holds one table's sync position, dates and time. The type is marked obsolete, so any use of it
 * raises a compiler warning.
 */
using System;
using JalviRel.Serialization;

namespace JalviRel.Module.Pub.Sys
{
	[Obsolete("该属性已作废")]
	public class DataSyncStatus
	{
		public string TableName { get; set; }
		public Int32 SystemId { get; set; }
		public Int32 SubSystemId { get; set; }
		public Int32 InitDate { get; set; }
		public Int32 UpdateDate { get; set; }
		public Int32 UpdateTime { get; set; }
		public string PositionStr { get; set; }
	}
}
