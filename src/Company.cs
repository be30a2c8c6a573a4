using System;
using System.Collections.Generic;
using System.Reflection;
using JalviRel.Net.T2;
using JalviRel.SDK.Pub;

namespace JalviRel.Module.Pub.Sys
{
	/// <summary>
	/// 公司表
	/// </summary>
	public class Company
	{
		/// <summary>
		/// 数据是否已经被更新过一次
		/// </summary>
		public bool IsUpdated { get; private set; }

		/// <summary>
		/// Keyed by company number; filled only by UpdateData.
		/// </summary>
		private Dictionary<Int32, CompanyItem> companyDict;

		public Company()
		{
			IsUpdated = false;
			companyDict = new Dictionary<int, CompanyItem>();
		}

		/// <summary>
		/// Reloads the whole table under a lock on this instance, as Branch.UpdateData does.
		/// </summary>
		public void UpdateData(string flowId, IT2Context t2Context)
		{
			lock (this)
			{
				IsUpdated = false;
				Dictionary<Int32, CompanyItem> dict = new Dictionary<Int32, CompanyItem>();
				SqlQueryFunc func = new SqlQueryFunc();
				func.Owner = flowId;
				func.TimeOut = 60000;
				func.Request.Sql = "select * from company";
				func.Request.SubSystemId = BusinSystem.USER;
				func.Execute(t2Context, null);
				if (func.ReturnCode == 0 && func.RecvUnpacker != null)
				{
					IUnPacker recv = func.RecvUnpacker;
					while (!recv.IsEOF)
					{
						CompanyItem item = new CompanyItem();
						///属性名即字段名
						foreach (PropertyInfo prop in typeof(CompanyItem).GetProperties())
						{
							if (prop.PropertyType == typeof(Int32))
							{
								prop.SetValue(item, recv.GetInt(prop.Name));
							}
							else
							{
								prop.SetValue(item, recv.GetStr(prop.Name));
							}
						}
						dict.Add(item.company_no, item);
						recv.Next();
					}
					companyDict = dict;
					IsUpdated = true;
				}
			}
		}

		/// <summary>
		/// Returns null when the company number is not loaded; callers must check for it.
		/// </summary>
		public CompanyItem GetCompany(int companyNo)
		{
			CompanyItem company = null;
			if (companyDict.TryGetValue(companyNo, out company))
			{
				return company;
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Property names follow the database column names rather than the PascalCase used in
		/// BranchItem.
		/// </summary>
		public class CompanyItem
		{
			/// <summary>
			/// 公司号
			/// </summary>
			public Int32 company_no { get; internal set; }

			/// <summary>
			/// 公司名称
			/// </summary>
			public string company_name { get; internal set; }

			/// <summary>
			/// 公司全称
			/// </summary>		
			public string companyfull_name { get; internal set; }

			/// <summary>
			/// 公司下属库标识
			/// </summary>
			public string company_flag_str { get; internal set; }

			/// <summary>
			/// 证券公司类别代码
			/// </summary>
			public string company_code { get; internal set; }

			/// <summary>
			/// 交易所创建的席位代码
			/// </summary>
			public string open_seat { get; internal set; }

			/// <summary>
			/// 证监会机构代码
			/// </summary>
			public string agency_no { get; internal set; }

			/// <summary>
			/// 中国证券登记集团编码
			/// </summary>
			public string sipf_company_no { get; internal set; }

			/// <summary>
			/// 中国证券登记结算集团清算代码
			/// </summary>
			public string sipf_clear_person { get; internal set; }

			/// <summary>
			/// 上海6814机构代码
			/// </summary>
			public string shdc_cbpfirm_id { get; internal set; }

			/// <summary>
			/// 上海6816机构代码
			/// </summary>
			public string shdc_crdtfirm_id { get; internal set; }

			/// <summary>
			/// 上海证交所A股大宗交易汇报专用席位
			/// </summary>
			public string sha_blockreport_seat { get; internal set; }

			/// <summary>
			/// 上海证交所B股大宗交易汇报专用席位
			/// </summary>
			public string shb_blockreport_seat { get; internal set; }

			/// <summary>
			/// 上海证券交易所期权经纪商代码
			/// </summary>
			public string shopt_broker_code { get; internal set; }

			/// <summary>
			/// 深圳自营法人户主代码
			/// </summary>
			public string szdc_main_seat { get; internal set; }

			/// <summary>
			/// 深圳信用业务交收户主代码(融资融券客户证券汇总部户）
			/// </summary>
			public string szdc_crdtabstact_seat { get; internal set; }

			/// <summary>
			/// 深圳自营主账户
			/// </summary>
			public string szdc_selfmain_seat { get; internal set; }

			/// <summary>
			/// 深圳信用主账户
			/// </summary>
			public string szdc_crdtmain_seat { get; internal set; }

			/// <summary>
			/// 深圳信用经纪商业务专户主代码
			/// </summary>
			public string szdc_crdtfine_seat { get; internal set; }

			/// <summary>
			/// 深圳信用主账户（1300开头）
			/// </summary>
			public string szdc_crdtfile_seat { get; internal set; }

			/// <summary>
			/// 深圳一级法人代码用于机构投资者账户查询等功能
			/// </summary>
			public string szdc_firm_id { get; internal set; }

			/// <summary>
			/// 在深圳保管结算公司账号A
			/// </summary>
			public string reserve_account_sz { get; internal set; }

			/// <summary>
			/// 在深圳保管结算公司的申报专用席位（公共可转让）
			/// </summary>
			public string sz_transreport_seat { get; internal set; }

			/// <summary>
			/// 在深圳保管结算公司账号B
			/// </summary>
			public string reserve_account_szqrp { get; internal set; }

			/// <summary>
			/// 在深圳自营二级账户系统申报保留户
			/// </summary>
			public string sz_arp_seat { get; internal set; }

			/// <summary>
			/// 上海席位（自营或其他业务）
			/// </summary>
			public string stb_selfmain_seat { get; internal set; }

			/// <summary>
			/// 上海席位（自营或其他业务）
			/// </summary>
			public string stb_main_seat { get; internal set; }

			/// <summary>
			/// 主法人户席位
			/// </summary>
			public string stb_deputy_secuid { get; internal set; }
		}
	}
}
