using System;

namespace JalviRel.Module.Pub.Sys
{
	/// <summary>
	/// 业务子系统设定
	/// </summary>
	public static class BusinSystem
	{
		/// <summary>
		/// 用户系统
		/// </summary>
		public const int USER = 1;
		/// <summary>
		/// 账户系统
		/// </summary>
		public const int ASSET = 2;
		/// <summary>
		/// 证券系统
		/// </summary>
		public const int SECU = 3;
		/// <summary>
		/// 开放式基金系统
		/// </summary>
		public const int OFUND = 4;
		/// <summary>
		/// 债券系统
		/// </summary>
		public const int BOND = 5;
		/// <summary>
		/// 信用系统
		/// </summary>
		public const int CRDT = 6;
		/// <summary>
		/// 结算系统
		/// </summary>
		public const int SETT = 7;
		/// <summary>
		/// 资金系统
		/// </summary>
		public const int FUND = 8;
		/// <summary>
		/// 数据处理系统
		/// </summary>
		public const int DATA = 9;
		/// <summary>
		/// 状态管理系统
		/// </summary>
		public const int AUTH = 10;
		/// <summary>
		/// 归档系统
		/// </summary>
		public const int ARCH = 12;
		/// <summary>
		/// 产品系统
		/// </summary>
		public const int PROD = 15;
		/// <summary>
		/// 交收系统
		/// </summary>
		public const int PAY = 16;
		/// <summary>
		/// UFX交易子系统
		/// </summary>
		public const int UFX = 17;
		/// <summary>
		/// 期权系统
		/// </summary>
		public const int OPT = 18;
		/// <summary>
		/// 投资管理引擎
		/// </summary>
		public const int REF = 19;
		/// <summary>
		/// HK子系统
		/// </summary>
		public const int HKTRADE = 40;
		/// <summary>
		/// 融易通CASH业务子系统
		/// </summary>
		public const int CASH = 53;
		/// <summary>
		/// NewOTC
		/// </summary>
		public const int NEWOTC = 68;
		/// <summary>
		/// 定向业务子系统
		/// </summary>
		public const int SETTARG = 71;
		/// <summary>
		/// 限制转让业务子系统
		/// </summary>
		public const int SETTUFT = 72;

		/// <summary>
		/// 根据SubSysId获取对应数据库的用户名
		/// </summary>
		/// <param name="subSysId"></param>
		/// <returns></returns>
		public static string GetDatabaseUser(int subSysId)
		{
			// Only these subsystems have a database user. PAY, UFX, CASH, NEWOTC, SETTARG and
			// SETTUFT fall to the default and throw NotSupportedException.
			switch (subSysId)
			{
				case USER: return "hs_user";
				case ASSET: return "hs_asset";
				case SECU: return "hs_secu";
				case OFUND: return "hs_ofund";
				case BOND: return "hs_bond";
                case CRDT: return "hs_crdt";
				case SETT: return "hs_sett";
                case FUND: return "hs_fund";
				case DATA: return "hs_data";
                case AUTH: return "hs_auth";
				case ARCH: return "hs_arch";
                case PROD: return "hs_prod";
                case OPT: return "hs_opt";
				case REF: return "hs_ref";
				// HKTRADE maps to hs_cbs, not a user named after the constant.
				case HKTRADE: return "hs_cbs";
				default: throw new NotSupportedException("子系统" + subSysId.ToString() + "不支持");
			}
		}
	}
}
