/*
 * Caches the branch account table as a map from branch number, then account-type character, to an
 * account string. UpdateData reloads it and GetAccount reads it. A reload fills a fresh dictionary
 * and swaps it in only after a successful query, so a reader sees either the whole earlier table
 * or the whole new one.
 */
using System.Collections.Generic;
using JalviRel.Net.T2;
using JalviRel.SDK.Pub;

namespace JalviRel.Module.Pub.Sys
{
	/// <summary>
	/// 机构帐号信息表
	/// </summary>
	public class BranchAccount
	{
		/// <summary>
		/// 数据是否已经被更新过一次
		/// </summary>
		public bool IsUpdated { get; private set; }

		/// <summary>
		/// 机构号、资金账号类型（hsconstant.h的branch_acct_type）对应的（资金）账号
		/// </summary>		
		private Dictionary<int, Dictionary<char, string>> branchAcctDict;

		public BranchAccount()
		{
			IsUpdated = false;
			branchAcctDict = new Dictionary<int, Dictionary<char, string>>();
		}

		/// <summary>
		/// Reloads the whole table under a lock on this instance, as Branch.UpdateData does.
		/// </summary>
		public void UpdateData(string flowId, IT2Context t2Context)
		{
			lock (this)
			{
				IsUpdated = false;
				// Rows are collected here, away from the live field, so a failed or partial read
				// never touches the table GetAccount is using.
				Dictionary<int, Dictionary<char, string>> dict = new Dictionary<int, Dictionary<char, string>>();
				SqlQueryFunc func = new SqlQueryFunc();
				func.Owner = flowId;
				func.TimeOut = 60000;
				func.Request.Sql = "select * from branchaccount";
				func.Request.SubSystemId = BusinSystem.USER;
				func.Execute(t2Context, null);
				// A non-zero return code or a missing result set keeps the earlier table and
				// leaves IsUpdated false.
				if (func.ReturnCode == 0 && func.RecvUnpacker != null)
				{
					IUnPacker recv = func.RecvUnpacker;
					while (!recv.IsEOF)
					{
						int branchNo = recv.GetInt("branch_no");
						Dictionary<char, string> acctDict = null;
						if (!dict.TryGetValue(branchNo, out acctDict))
						{
							acctDict = new Dictionary<char, string>();
							dict.Add(branchNo, acctDict);
						}
						// The indexer is used instead of Add, so a repeated branch and type pair
						// keeps the last row's account instead of throwing.
						acctDict[recv.GetChar("branch_acct_type")] = recv.GetStr("fund_account");
						recv.Next();
					}
					branchAcctDict = dict;
					IsUpdated = true;
				}
			}
		}

		/// <summary>
		/// 获取机构的（资金）账号
		/// </summary>
		public string GetAccount(int branchNo, char acctType)
		{
			Dictionary<char, string> acctDict = null;
			if (branchAcctDict.TryGetValue(branchNo, out acctDict))
			{
				string acct = string.Empty;
				if (acctDict.TryGetValue(acctType, out acct))
				{
					return acct;
				}
			}
			// An unknown branch and an unknown type for a known branch both end here with
			// string.Empty.
			return string.Empty;
		}
	}
}
