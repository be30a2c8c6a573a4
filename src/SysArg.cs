/*
 * Keeps snapshots of system settings and business-type codes for flow code to read. SysArg is
 * filled either from the flow's global configuration or by two remote queries, one for system
 * parameters and one for the settarg table. The query path resets every field first, so a failed
 * query leaves defaults in place. SysBusinFlag loads all business-type rows into a dictionary
 * keyed by code, swaps it in when the load ends, and answers name lookups from memory without
 * querying. Both classes set IsUpdated only at the end of a load, and their query-based loads lock
 * on the instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using JalviRel.Net.T2;
using JalviRel.Flow;
using JalviRel.SDK.UF20;

namespace JalviRel.Module.Pub.Sys
{
    /// <summary>
    /// 系统参数
    /// 功能描述: 通过对UF20系统的资金日终_系统参数查询接口的查询来获取对应数据.
    /// 功能码: 80000300(资金日终_系统参数查询)
    /// 参数（canshu参数）:
    ///    出：主经纪商号、系统日期、系统状态 
    /// </summary>
    public class SysArg
    {
        /// <summary>
        /// 是否已读取过数据
        /// </summary>
        public bool IsUpdated { get; private set; }
        /// <summary>
        /// 获取主经纪商号
        /// </summary>
        public int MainBranchNo { get; private set; }
        /// <summary>
        /// 主经纪商名称
        /// </summary>
        public string MainBranchName { get; private set; }

        /// <summary>
        /// 获取清算日期
        /// </summary>
        public int InitDate { get; private set; }

        /// <summary>
        /// 获取系统运行状态
        /// </summary>
        /// <remarks>
        /// 0：正常，1：结清期间，2：强平期间，3：清算合约锁定，4：清算合约平仓，5：汇总生成强平持仓(只存在于全价合约)，6：清算合约强平（汇总后）(只存在于全价合约)，A：正常（由系统内部使用）
        /// </remarks>
        public char Status { get; private set; }
        /// <summary>
        /// 系统名称
        /// </summary>
        public string SystemName { get; private set; }
        /// <summary>
        /// 当前日期(资金日终系统所在操作系统的系统时间)格式：yyyyMMdd，如：“20120829”
        /// </summary>
        public int CurrDate { get; private set; }

        /// <summary>
        /// 当前时间(资金日终系统所在操作系统的系统时间)格式：HHmmss，如：“181001”
        /// </summary>
        public int CurrTime { get; private set; }
        /// <summary>
        /// 当前时间毫秒数(自1900年1月1日以来的计数)，精确到三位毫秒
        /// </summary>
        public int CurrMilliTime { get; private set; }
        /// <summary>
        /// 结算日期
        /// </summary>
        public int SettDate { get; private set; }

        /// <summary>
        /// 结算系统类型(请尽量不要使用此属性)。
        /// </summary>
        [Obsolete("请尽量使用SettSystemMode属性")]
        public char SettSystemType { get; private set; }

        /// <summary>
        /// 结算系统方式(0：主结算方， 1：备结算方，2：分布式架构应用-缺省为主交易)
        /// </summary>
        /// <notes>
        /// 0：主结算方，1：备结算方，2：分布式架构应用-缺省为主交易
        /// </notes>
        public char SettSystemMode { get; private set; }
        /// <summary>
        /// 获取最新交易日（月度结算时，不能仅据此字段获取要结算的交易日，必须使用结算日期(SettDate)进行推算）
        /// </summary>
        public int TradeDate { get; private set; }

        /// <summary>
        /// 落地日期
        /// </summary>
        public int ExecuteDate { get; private set; }
        /// <summary>
        /// 计数器类型
        /// </summary>
        public char CounterType { get; private set; }

        /// <summary>
        /// Starts in the same default state the query path resets to; CurrDate, CurrTime and
        /// CurrMilliTime stay 0 until an update runs.
        /// </summary>
        public SysArg()
        {
            this.IsUpdated = false;
            this.MainBranchNo = -1;
            this.MainBranchName = string.Empty;
            this.InitDate = 0;
            this.Status = SystemStatus.STOP;
            this.SystemName = string.Empty;
            this.SettDate = this.InitDate;
            this.SettSystemType = '0';
            this.SettSystemMode = ' ';
            this.TradeDate = 0;
            this.ExecuteDate = 0;
            this.CounterType = '0';
        }

        /// <summary>
        /// 使用流程上下文中已有的配置数据
        /// </summary>
        /// <param name="flowConfigInfo"></param>
        public void UpdateData(IFlowConfigInfo flowConfigInfo)
        {
            // No remote call and no lock here: everything is copied from the already loaded global
            // configuration.
            var configData = flowConfigInfo.FlowConfigProvider.GlobalInfo;

            this.MainBranchNo = configData.MainBranchNo;
            this.MainBranchName = configData.MainBranchName;
            this.InitDate = configData.InitDate;
            this.Status = configData.SystemStatus;
            this.SystemName = configData.SystemName;
            // SettDate and InitDate both take the configured InitDate, so the two always match
            // after this overload.
            this.SettDate = configData.InitDate;
            this.SettSystemType = configData.SettSystemType;
            this.SettSystemMode = configData.SettSystemMode;
            this.TradeDate = configData.TradeDate;
            this.ExecuteDate = configData.ExecuteDate;
            this.CounterType = configData.CounterType;

            // Dates and times are packed as decimal digits from local time; at 18:10:01.234
            // CurrTime is 181001 and CurrMilliTime is 181001234, which stays within int because
            // the largest value is 235959999.
            var now = DateTime.Now;
            this.CurrDate = now.Year * 10000 + now.Month * 100 + now.Day;
            this.CurrTime = now.Hour * 10000 + now.Minute * 100 + now.Second;
            this.CurrMilliTime = this.CurrTime * 1000 + now.Millisecond;

            this.IsUpdated = true;
        }
        /// <summary>
        /// 使用UF20的资金日终系统参数查询功能压入的数据
        /// </summary>
        /// <param name="flowId"></param>
        /// <param name="t2Context"></param>
        [Obsolete("此方法性能较差，建议使用含IFlowConfigInfo入参的版本", false)]
        public void UpdateData(string flowId, IT2Context t2Context)
        {
            // The lock keeps two refreshes of the same instance from interleaving; readers do not
            // take it and can see reset values while a refresh runs.
            lock (this)
            {
                this.IsUpdated = false;
                try
                {
                    // Resetting first means any field whose query fails or returns no rows keeps
                    // these defaults.
                    this.MainBranchNo = -1;
                    this.MainBranchName = string.Empty;
                    this.InitDate = 0;
                    this.Status = SystemStatus.STOP;
                    this.SystemName = string.Empty;
                    this.CurrDate = 0;
                    this.CurrTime = 0;
                    this.CurrMilliTime = 0;
                    this.SettDate = 0;
                    this.SettSystemType = '0';
                    this.SettSystemMode = ' ';
                    this.TradeDate = 0;
                    this.ExecuteDate = 0;
                    this.CounterType = '0';
                    //**********资金日终系统参数查询********
                    var sysParamFunc = new 资金日终_系统参数查询_Func();
                    sysParamFunc.Owner = flowId;
                    // Each of the two queries has a 60000 ms timeout, so one refresh can block for
                    // up to two minutes.
                    sysParamFunc.TimeOut = 60000;
                    sysParamFunc.Execute(t2Context);
                    // When a query fails, the fields from that query keep their reset defaults.
                    if (sysParamFunc.ReturnCode == 0)
                    {
                        if (sysParamFunc.RecvUnpacker != null && sysParamFunc.RecvUnpacker.GetRowCount() > 0)
                        {
                            this.MainBranchNo = sysParamFunc.RecvUnpacker.GetInt("main_branch_no");
                            this.MainBranchName = sysParamFunc.RecvUnpacker.GetStr("main_branch_name");
                            // The init_date returned by this query becomes TradeDate, not
                            // InitDate.
                            this.TradeDate = sysParamFunc.RecvUnpacker.GetInt("init_date");
                            this.Status = sysParamFunc.RecvUnpacker.GetChar("sys_status");
                            this.SystemName = sysParamFunc.RecvUnpacker.GetStr("system_name");
                            this.CounterType = sysParamFunc.RecvUnpacker.GetChar("counter_type");
                        }
                    }
                    sysParamFunc.Dispose();

                    //**********查询结算系统参数********
                    var sqlArg = new SDK.Pub.SqlQueryFunc();
                    sqlArg.Owner = flowId;
                    sqlArg.TimeOut = 60000;
                    // The settlement date, system type, execution date and settlement mode come
                    // from the settarg table rather than from the system parameter query.
                    sqlArg.Request.Sql = "select * from settarg";
                    sqlArg.Request.SubSystemId = BusinSystem.SETTARG;
                    sqlArg.Execute(t2Context);
                    if (sqlArg.ReturnCode == 0)
                    {
                        if (sqlArg.RecvUnpacker != null && sqlArg.RecvUnpacker.GetRowCount() > 0)
                        {
                            this.SettDate = sqlArg.RecvUnpacker.GetInt("init_date");
                            this.SettSystemType = sqlArg.RecvUnpacker.GetChar("system_type");
                            this.ExecuteDate = sqlArg.RecvUnpacker.GetInt("execute_date");

                            SettSystemMode = sqlArg.RecvUnpacker.GetChar("settsys_mode");
                        }
                    }
                    sqlArg.Dispose();

                    // InitDate follows the settarg date, so it is 0 whenever the settarg query
                    // fails or returns no rows.
                    this.InitDate = this.SettDate;

                    var now = DateTime.Now;
                    this.CurrDate = now.Year * 10000 + now.Month * 100 + now.Day;
                    this.CurrTime = now.Hour * 10000 + now.Minute * 100 + now.Second;
                    // CurrMilliTime is milliseconds within the day encoded as HHmmss followed by
                    // three digits, not a count since a fixed epoch.
                    this.CurrMilliTime = this.CurrTime * 1000 + now.Millisecond;
                }
                finally
                {
                    // Set in finally, so IsUpdated means a refresh has ended, even one that threw,
                    // not that the values are valid.
                    this.IsUpdated = true;
                }
            }
        }
    }
    /// <summary>
    /// Caches business-type rows by code; each load replaces the whole dictionary, and name lookups
    /// never query.
    /// </summary>
    public class SysBusinFlag
    {
        /// <summary>
        /// 表示一个缺省"字符型配置值"
        /// </summary>
        public const char INVALID_CHARCONFIG = '`';
        /// <summary>
        /// 表示一个缺省"整型配置值"
        /// </summary>
        public const int INVALID_INTCONFIG = -2100000000;
        /// <summary>
        /// 表示一个缺省"字符串型配置值"
        /// </summary>
        public const string INVALID_STRCONFIG = "$InvalidConfig$";

        /// <summary>
        /// Dictionary
        /// </summary>
        private Dictionary<int, BusinFlagItem> flagList;

        /// <summary>
        /// 是否已读取过数据
        /// </summary>
        public bool IsUpdated
        {
            get;private set;
        }

        /// <summary>
        /// 主经纪商号
        /// </summary>
        public int MainBranchNo { get; set; }

        /// <summary>
        /// The dictionary starts empty, so lookups before the first UpdateData return an empty
        /// name.
        /// </summary>
        public SysBusinFlag()
        {
            this.IsUpdated = false;
            this.flagList = new Dictionary<int, BusinFlagItem>();
        }

        /// <summary>
        /// 使用UF20的业务类型查询功能压入的数据
        /// </summary>
        /// <param name="flowId"></param>
        /// <param name="t2Context"></param>
        public void UpdateData(string flowId, IT2Context t2Context)
        {
            lock (this)
            {
                // Rows go into a fresh dictionary, so readers keep the old one until the swap in
                // finally.
                Dictionary<int, BusinFlagItem> list = new Dictionary<int, BusinFlagItem>();
                try
                {
                    this.IsUpdated = false;

                    var func = new BusinFlagQueryFunc();
                    func.Owner = flowId;
                    // The query times out after 60000 ms.
                    func.TimeOut = 60000;
                    func.Execute(t2Context);
                    // On a failed query the empty dictionary is still swapped in, so every later
                    // lookup returns an empty name.
                    if (func.ReturnCode == 0)
                    {
                        if (func.RecvUnpacker != null)
                        {
                            while(!func.RecvUnpacker.IsEOF)
                            {
                                var item = new BusinFlagItem()
                                {
                                    BusinessFlag = func.RecvUnpacker.GetInt("business_flag"),
                                    BusinessName = func.RecvUnpacker.GetStr("business_name"),
                                    BusinessSubject = func.RecvUnpacker.GetStr("business_subject"),
                                    BusinessKind = func.RecvUnpacker.GetChar("business_kind"),
                                    BusinessGroup = func.RecvUnpacker.GetStr("business_group"),
                                    BorrowLend = func.RecvUnpacker.GetChar("borrow_lend"),
                                    BusinessGroupUser = func.RecvUnpacker.GetStr("business_group_user"),
                                    JoinBusinessFlag = func.RecvUnpacker.GetInt("join_business_flag"),
                                    OppBusinessFlag = func.RecvUnpacker.GetInt("opp_business_flag")
                                };
                                // Add throws on a repeated business_flag; finally still installs
                                // the rows read before that, and the exception propagates.
                                list.Add(item.BusinessFlag, item);

                                func.RecvUnpacker.Next();
                            }
                            
                        }
                    }
                    func.Dispose();

                } 
                finally
                {
                    // Installed even when the load throws, so the cache can hold only part of the
                    // rows.
                    this.flagList = list;
                    this.IsUpdated = true;
                } 
            }
        }

        /// <summary>
        /// 获取代码对应的信息项（此方法不会查询数据库）
        /// </summary>
        /// <param name="businflag"></param>
        /// <returns></returns>
        private BusinFlagItem GetBusinFlagItem(int businflag)
        {
            BusinFlagItem item;
            // No lock is taken: the lookup uses whichever dictionary was assigned last.
            if (this.flagList.TryGetValue(businflag, out item))
                return item;
            
            return null;
        }
        /// <summary>
        /// 根据业务类型，获取名称
        /// </summary>
        /// <param name="businflag">业务类型</param>
        /// <returns></returns>
        public string GetBusinFlagName(int businflag)
        {
            var item = this.GetBusinFlagItem(businflag);
            if (item != null)
            {
                return item.BusinessName;
            }

            // Unknown codes and lookups before any load both yield an empty string rather than
            // null.
            return string.Empty;
        }

        #region 嵌套类型

        /// <summary>
        /// 业务类型项信息
        /// </summary>
        public class BusinFlagItem
        {
            /// <summary>
            /// 业务类型编码
            /// </summary>
            public int  BusinessFlag { get; set; }

            /// <summary>
            /// 业务类型名称
            /// </summary>
            public string BusinessName { get; set; }

            /// <summary>
            /// 产生的会计科目
            /// </summary>
            public string BusinessSubject { get; set; }

            /// <summary>
            /// 业务类型
            /// </summary>
            /// <remarks>
            /// 0、银期发生的流水 1、正常开户(第一身份) 2、指定过户(第一身份) 3、其它业务
            /// 4、客户再融资 5、分级基金 6、伞型ETF 7、交易确认 8、标准券折算系数调整
            /// 10、C开户(第二身份) 11、D指定过户(第二身份) 12、客户回购履约保障系数调整
            /// </remarks>
            public char BusinessKind { get; set; }

            /// <summary>
            /// 功能号
            /// </summary>
            public string BusinessGroup { get; set; }

            /// <summary>
            /// 借贷标志
            /// </summary>
            public char BorrowLend { get; set; }
            /// <summary>
            /// 功能号对应操作员
            /// </summary>
            public string BusinessGroupUser { get; set; }

            /// <summary>
            /// 联动业务资金类型
            /// </summary>
            public int JoinBusinessFlag { get; set; }

            /// <summary>
            /// Loaded from the opp_business_flag column of the business-type query.
            /// </summary>
            public int OppBusinessFlag { get; set; }
        }

        #endregion

    }
}
