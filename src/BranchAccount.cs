using System.Collections.Generic;
using JalviRel.Net.T2;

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

		/// <summary>
		/// Nothing in this class fills the dictionary, so on its own GetAccount always yields an
		/// empty string.
		/// </summary>
		public BranchAccount()
		{
			IsUpdated = false;
			branchAcctDict = new Dictionary<int, Dictionary<char, string>>();
		}

		/// <summary>
		/// 获取机构的（资金）账号
		/// </summary>
		public string GetAccount(int branchNo, char acctType)
		{
			// An unknown branch and an unknown account type both give string.Empty rather than
			// null, so callers should test for empty.
			Dictionary<char, string> dictTmp = null;
			if (branchAcctDict.TryGetValue(branchNo, out dictTmp))
			{
				string acct = string.Empty;
				if (dictTmp.TryGetValue(acctType, out acct))
				{
					return acct;
				}
			}
			return string.Empty;
		}
	}
}
