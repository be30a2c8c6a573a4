using System.Collections.Generic;
using JalviRel.Net.T2;
using JalviRel.SDK.Pub;

namespace JalviRel.Module.Pub.Sys
{
	/// <summary>
	/// 机构信息表
	/// </summary>
	public class Branch
	{
		/// <summary>
		/// 数据是否已经被更新过一次
		/// </summary>
		public bool IsUpdated { get; private set; }

		/// <summary>
		/// Keyed by branch number; filled only by UpdateData, so lookups return null until the
		/// first load has run.
		/// </summary>
		private Dictionary<int, BranchItem> branchList;

		public Branch()
		{
			IsUpdated = false;
			branchList = new Dictionary<int, BranchItem>();
		}

		/// <summary>
		/// Reloads the whole table under a lock on this instance into a new dictionary, which
		/// replaces the old one only when the query succeeded; IsUpdated is true only then.
		/// </summary>
		public void UpdateData(string flowId, IT2Context t2Context)
		{
			lock (this)
			{
				IsUpdated = false;
				Dictionary<int, BranchItem> list = new Dictionary<int, BranchItem>();
				///根据SqlQueryFunc表名查询
				SqlQueryFunc func = new SqlQueryFunc();
				func.Owner                  = flowId;
				// Query timeout passed to the request; the unit is not shown here.
				func.TimeOut                = 60000;
				func.Request.Sql = "select * from allbranch";
				func.Request.SubSystemId = BusinSystem.USER;
				func.Execute(t2Context, null);
				// A non-zero return code or a missing result set keeps the earlier table.
				if (func.ReturnCode == 0 && func.RecvUnpacker != null)
				{
					IUnPacker recv = func.RecvUnpacker;
					while (!recv.IsEOF)
					{
						BranchItem item        = new BranchItem();
						item.BranchNo          = recv.GetInt("branch_no");
						item.BranchName        = recv.GetStr("branch_name");
						item.UpBranchNo          = recv.GetInt("up_branch_no");
						item.SysnodeId = recv.GetInt("sysnode_id");
						item.BranchType = recv.GetChar("branch_type");
						item.CompanyNo = recv.GetInt("company_no");
						item.LocalNo = recv.GetStr("local_no");
						item.CsrcId = recv.GetStr("csrc_code");
						item.CmccId = recv.GetStr("cmcc_id");
						item.ExchId = recv.GetStr("exch_id");
						///更新数据
						list.Add(item.BranchNo, item);
						recv.Next();
					}
					branchList = list;
					IsUpdated = true;
				}
			}
		}

		/// <summary>
		/// The read is not taken under the lock; UpdateData never changes a dictionary that has
		/// been handed out here, so a call made during it sees the earlier table.
		/// </summary>
		public BranchItem GetBranch(int branchNo)
		{
			BranchItem v = null;
			if (branchList.TryGetValue(branchNo, out v))
			{
				return v;
			}
			else
			{
				///如果机构信息没找到；则返回null
				return null;
			}
		}

		public class BranchItem
		{
			/// <summary>
			/// 机构号
			/// </summary>
			public int BranchNo { get; internal set; }

			/// <summary>
			/// 机构名称
			/// </summary>
			public string BranchName { get; internal set; }

			/// <summary>
			/// 上级机构号
			/// </summary>
			public int UpBranchNo { get; internal set; }

			/// <summary>
			/// 工作站点
			/// </summary>
			public int SysnodeId { get; internal set; }

			/// <summary>
			/// 机构类型
			/// </summary>
			public char BranchType { get; internal set; }

			/// <summary>
			/// 公司号
			/// </summary>
			public int CompanyNo { get; internal set; }

			/// <summary>
			/// CTP本地R编号
			/// </summary>
			public string LocalNo { get; internal set; }

			/// <summary>
			/// 证监会机构代码
			/// </summary>
			public string CsrcId { get; internal set; }

			/// <summary>
			/// CMCC机构号
			/// </summary>
			public string CmccId { get; internal set; }

			/// <summary>
			/// 交易所机构代码编号
			/// </summary>
			public string ExchId { get; internal set; }
		}
	}
}
