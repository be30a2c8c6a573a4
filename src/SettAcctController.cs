/*
 * Decides which customer accounts a settlement flow handles, using account-search scripts from the
 * flow's custom data as either a keep list or an ignore list. The constructor reads the scripts
 * and picks the mode. FetchClientId runs each script asynchronously on the subsystem named by its
 * schema prefix, gathers the distinct client IDs and cuts them into quoted pieces of up to 90.
 * LoadAcctToDB tells every valid node the mode, then sends each piece once per enabled account
 * type. The Prepare methods query one node for the kept or ignored accounts of one type into
 * account@qualifier key sets, and the Check methods answer per record whether it is loaded. Async
 * callbacks report through a shared failure flag and two counters that the calling thread polls
 * every 20 ms.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using JalviRel.Flow;
using JalviRel.Log;
using JalviRel.Net.T2;
using JalviRel.Node;
using JalviRel.SDK.Pub;
using JalviRel.Serialization;

namespace JalviRel.Module.Pub.Sys
{
    /// <summary>
    /// 账户控制器类
    /// 
    /// [核心说明]
    /// 记录需要处理的账户, 并在正常业务处理逻辑中提供判断依据
    /// 机制1: 保留模式---只处理专门定制的账户(使用OnlyIncludeTable流程参数)
    /// 机制2: 过滤模式---丢弃专门定制的账户(使用IgnoreTable流程参数)
    /// 注: 目前不支持同时指定, 优先保留模式
    /// 
    /// [使用建议]
    /// 为降低使用难度, 只要存在一个及以上的 OnlyIncludeTable参数, 即扩大配置范围: 系统配置保留中的所有脚本
    /// 功能使用示例: 
    ///   在运维测试的清算流程配置中, 增加流程参数Gather_OnlyIncludeTable, 其值为JSON格式，例如
    ///   表模式: [{"Table":"hs_asset.fund_account"},{"Table":"hs_secu.stock_account"}]
    ///   SQL模式: [{"Table":"select fund_account from hs_asset.fund_account where fund_account like '90000%'"}]
    /// 以上配置保证了指定范围内开户的客户会在开盘清算/日终清算/收盘清算/版本检查这四类业务中按照正常的业务逻辑处理
    /// </summary>
    public class SettAcctController : IDisposable
    {
        /// <summary>
        /// Set by the first Dispose call so that repeated calls return at once instead of releasing
        /// the fields again.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// Joins an account and its qualifier into one set key, e.g. account A1 with qualifier 1
        /// becomes "A1@1". Every Prepare and Check method builds keys in this account-first order,
        /// so a lookup only matches when both sides use it.
        /// </summary>
        private const char TradeAcctSplitChar = '@';

        /// <summary>
        /// Account types for which LoadAcctToDB sends one load call per client piece. The
        /// constructor always adds CLIENT_ID and FUND_ACCT to the caller's types, and the sorted
        /// set drops duplicates.
        /// </summary>
        private SortedSet<char> _enableAcctTypes;
        /// <summary>
        /// Raised by FetchClientId and by the async reply or expiry callbacks. It is reset only at
        /// the start of FetchClientId, so a failure also reaches the logs and results of
        /// LoadAcctToDB and the Prepare methods that follow.
        /// </summary>
        private bool _prepareFail;                      // 关键任务流程是否失败?

        /// <summary>
        /// Holds the scripts of one mode only: OnlyIncludeTable when that property exists,
        /// otherwise IgnoreTable.
        /// </summary>
        private List<string> _tableList;                // 账户搜索脚本列表
        /// <summary>
        /// Used as a thread-safe set: callbacks add each client ID with value 0, and a repeated ID
        /// keeps a single entry. It is not cleared before Dispose, so a second FetchClientId adds
        /// to the IDs of the first.
        /// </summary>
        private ConcurrentDictionary<string, int> _clientIdList;     // 涉及的客户号列表
        /// <summary>
        /// Each entry is a comma-joined list of up to 90 single-quoted, escaped client IDs. Every
        /// FetchClientId that gets past its wait rebuilds it.
        /// </summary>
        private List<string> _clientPieceList;          // 切片后的客户号列表
        /// <summary>
        /// Incremented with Interlocked by each client-ID query's reply or expiry.
        /// LoadSingleAcctToDB also increments it when a fund_account pre-query returns no rows.
        /// FetchClientId polls it against the number of scripts started.
        /// </summary>
        private volatile int _finishedCount_QueryClientId;  // 账户获取-并行筛选任务数
        /// <summary>
        /// Incremented by each load call's reply or expiry, and polled by LoadAcctToDB against
        /// pieces times account types. FetchClientId resets it to 0, and LoadAcctToDB depends on
        /// that reset by calling FetchClientId first.
        /// </summary>
        private volatile int _finishedCount_LoadAcct;       // 账户获取-并行加载任务数
        /// <summary>
        /// Filled by every Prepare method. Stock, bank, product and option keys therefore share
        /// this one set, and each Check method matches against all of them.
        /// </summary>
        private SortedSet<string> _tradeAcctList;       // 交易账号列表
        /// <summary>
        /// Filled only by PrepareBankAcct. Read only by the three-argument CheckBankAcct when no
        /// bank account is given.
        /// </summary>
        private SortedSet<string> _clientAcctList;      // 交易账号列表(client_account@bank_no)

        /// <summary>
        /// 是否存在OnlyIncludeTable标签-仅转账户的模式
        /// </summary>
        public bool UsePreserveAcctMode => _usePreserveAcctMode;
        /// <summary>
        /// Set only in the constructor. True only when OnlyIncludeTable yields at least one script;
        /// at most one of the two mode flags is ever true.
        /// </summary>
        private readonly bool _usePreserveAcctMode;

        /// <summary>
        /// 是否存在IgnoreTable标签-排除账户的模式
        /// </summary>
        public bool UseIgnoreAcctMode => _useIgnoreAcctMode;
        /// <summary>
        /// True only when OnlyIncludeTable is absent and IgnoreTable yields at least one script.
        /// </summary>
        private readonly bool _useIgnoreAcctMode;

        /// <summary>
        /// 获取保留的客户号总体集合
        /// </summary>
        public ICollection<string> ClientIdCollection => _clientIdList.Keys;

        /// <summary>
        /// 获取保留的客户号切片集合, 组装格式: 'a','b'
        /// </summary>
        public IReadOnlyCollection<string> ClientIdPieceCollection => _clientPieceList;

        /// <summary>
        /// 构造账户控制器
        /// </summary>
        /// <param name="flowCustomData"></param>
        /// <param name="enableAcctType">需要收集的账户类型，比如6:证券账户</param>
        public SettAcctController(IJsonObject flowCustomData, char[] enableAcctType)
        {
            // Because the set is sorted, LoadAcctToDB sends the load calls for each piece in
            // account-type character order.
            this._enableAcctTypes = new SortedSet<char>(enableAcctType);
            this._usePreserveAcctMode = false;
            this._useIgnoreAcctMode = false;
            this._tableList = new List<string>();
            this._clientIdList = new ConcurrentDictionary<string, int>();
            this._clientPieceList = new List<string>();
            this._tradeAcctList = new SortedSet<string>();
            this._clientAcctList = new SortedSet<string>();

            // 日终清算需要更新
            this._enableAcctTypes.Add(AcctType.CLIENT_ID);     // 客户号
            this._enableAcctTypes.Add(AcctType.FUND_ACCT);     // 资金账户

            // With null custom data, or with neither property present, both modes stay off and
            // every Check method returns true.
            if (flowCustomData != null)
            {
                // 保留模式
                if (flowCustomData.PropertyExist("OnlyIncludeTable"))
                {
                    // OnlyIncludeTable takes precedence. When it exists, IgnoreTable is not read
                    // at all, even if OnlyIncludeTable yields no scripts.
                    IJsonObject tableList = flowCustomData["OnlyIncludeTable"];
                    if (tableList.IsArray == true)
                    {
                        IJsonArray arrayList = tableList as IJsonArray;
                        foreach (IJsonObject jsonObj in arrayList)
                        {
                            // Each array element must carry a Table property. Its text is trimmed,
                            // and blank entries are skipped.
                            string table = jsonObj["Table"].ToString().Trim();
                            if (table != string.Empty)
                            {
                                this._tableList.Add(table);
                            }
                        }
                    }
                    else if (tableList.Type == JsonType.String)
                    {
                        // A plain string is split on commas with empty parts dropped, but the
                        // parts are not trimmed, so "a, b" yields "a" and " b".
                        string[] tableArray = tableList.ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string table in tableArray)
                        {
                            this._tableList.Add(table);
                        }
                    }
                    else
                    {
                        // Any other JSON type, such as a number or an object, stops construction
                        // with this exception.
                        throw new NotSupportedException(tableList.ToString());
                    }
                    // An empty result leaves the mode off, so an OnlyIncludeTable of [] behaves as
                    // if no filter were configured and IgnoreTable is still skipped.
                    if (this._tableList.Count > 0)
                    {
                        this._usePreserveAcctMode = true;
                    }
                }
                else if (flowCustomData.PropertyExist("IgnoreTable"))
                {
                    // Parsed the same way as the keep list above, but feeds the ignore mode.
                    IJsonObject tableList = flowCustomData["IgnoreTable"];
                    if (tableList.IsArray == true)
                    {
                        IJsonArray arrayList = tableList as IJsonArray;
                        foreach (IJsonObject jsonObj in arrayList)
                        {
                            string table = jsonObj["Table"].ToString().Trim();
                            if (table != string.Empty)
                            {
                                this._tableList.Add(table);
                            }
                        }
                    }
                    else if (tableList.Type == JsonType.String)
                    {
                        string[] tableArray = tableList.ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string table in tableArray)
                        {
                            this._tableList.Add(table);
                        }
                    }
                    else
                    {
                        throw new NotSupportedException(tableList.ToString());
                    }
                    if (this._tableList.Count > 0)
                    {
                        this._useIgnoreAcctMode = true;
                    }
                }
            }
        }

        /// <summary>
        /// The finalizer runs the same field release as Dispose(true). It does not run once Dispose
        /// has suppressed finalization.
        /// </summary>
        ~SettAcctController()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this); // 通知GC该对象的实例已经被清理，不需要再调用他的析构函数(终结器)进行资源释放了
        }

        /// <summary>
        /// 清理资源
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Stops a second release from running on fields that are already null.
            if (_disposed)
                return;

            if (disposing)
            {
                // 如果disposing = true，那么表明该方法是被用户调用的，这时我们应该释放所有的资源，包括托管的资源和非托管的资源
                // 清理托管资源。
            }

            // The fields are cleared and dropped. Any later call that touches them throws
            // NullReferenceException, such as a Check method with a mode on or FetchClientId
            // iterating the script list.
            this._enableAcctTypes = null;
            this._tableList = null;
            if (this._clientIdList != null)
            {
                this._clientIdList.Clear();
                this._clientIdList = null;
            }
            if (this._clientPieceList != null)
            {
                this._clientPieceList.Clear();
                this._clientPieceList = null;
            }
            if (this._tradeAcctList != null)
            {
                this._tradeAcctList.Clear();
                this._tradeAcctList = null;
            }
            if (this._clientAcctList != null)
            {
                this._clientAcctList.Clear();
                this._clientAcctList = null;
            }
            // 让类型知道自己已经被释放
            _disposed = true;
        }

        /// <summary>
        /// 转义SQL字符串值中的单引号
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            // Doubles each single quote so the value can sit inside '...' in SQL text, e.g. a'b
            // becomes a''b. A null value is returned unchanged.
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// 获取所需的客户号列表
        /// </summary>
        /// <param name="flow"></param>
        /// <returns></returns>
        public bool FetchClientId(IFlowContext flow)
        {
            // This is the only reset of the flag, so a failure from an earlier run does not carry
            // into this one.
            this._prepareFail = false;

            // 1. 获取客户号
            int parallelTaskCount = 0;
            // Both counters restart at 0 here. The load counter is reset for LoadAcctToDB, which
            // sends its loads right after calling this method.
            this._finishedCount_QueryClientId = 0;
            this._finishedCount_LoadAcct = 0;
            // Scripts are started in list order. The first one that cannot be started, because of
            // an unknown schema or a failed fund_account pre-query, stops the loop, but scripts
            // already started are still awaited below.
            foreach (string table in this._tableList)
            {
                if (this.LoadSingleAcctToDB(flow, table) == true)
                {
                    // Counts every script whose completion will raise the query counter. This
                    // includes fund_account scripts that found no rows and counted themselves
                    // synchronously.
                    parallelTaskCount++;
                }
                else
                {
                    this._prepareFail = true;
                    break;
                }
            }
            // Sleeps in 20 ms steps until every started query has replied or expired. Only those
            // callbacks, and the no-row shortcut, move the counter, so the wait ends through each
            // query's own timeout handling.
            while (this._finishedCount_QueryClientId < parallelTaskCount)
            {
                Thread.Sleep(20);
            }
            // On failure the pieces from a previous call are left as they were, because the
            // rebuild below is skipped.
            if (this._prepareFail == true)
            {
                return false;
            }

            // 2. 切片
            this._clientPieceList.Clear();
            // Pieces are built from the whole ID set, which can also hold IDs from earlier calls.
            // ConcurrentDictionary gives no fixed key order, so which IDs share a piece can differ
            // between runs.
            StringBuilder builder = new StringBuilder();
            int count = 0;
            foreach (string clientId in this._clientIdList.Keys)
            {
                if (count > 0)
                {
                    builder.Append(',');
                }
                builder.Append('\'');
                builder.Append(EscapeSqlValue(clientId));
                builder.Append('\'');
                count++;

                // A piece is cut every 90 IDs: 200 IDs give pieces of 90, 90 and 20. Exactly 90
                // IDs give one piece and leave nothing for the tail step.
                if (count == 90)
                {
                    this._clientPieceList.Add(builder.ToString());
                    builder.Clear();
                    count = 0;
                }
            }
            // Adds the last, shorter piece. With no IDs at all the piece list stays empty, and
            // LoadAcctToDB then sends no load calls.
            if (builder.Length > 0)
            {
                this._clientPieceList.Add(builder.ToString());
            }

            // Always true at this point, since the failure path has already returned.
            return !this._prepareFail;
        }

        /// <summary>
        /// 运行期间, 加载账户清单到数据库函数
        /// </summary>
        public bool LoadAcctToDB(IFlowContext flow)
        {
            // Uses the flow's own configuration for the batch number, flow id and flow kind.
            return this.LoadAcctToDB(flow, flow.ConfigInfo);
        }
        public bool LoadAcctToDB(IFlowContext flow, IFlowConfigInfo configInfo)
        {
            // Start marker. The matching end log is written only when the whole load succeeds.
            ILogObject log = LogFactory.CreateNewLog(0);
            log.Level = 50;
            log.Category = 4;
            log.Provider = nameof(SettAcctController);
            log.Stage = nameof(LoadAcctToDB);
            log.FlowInfo = flow;
            log.Content = "[清算账号管理]加载账号数据开始...";
            flow.LogContext.WriteLog(log);

            // 获取客户号(让子系统有机会连接数据库, 获取版本信息)
            this.FetchClientId(flow);

            // 发送给所有节点
            IReadOnlyList<ISettNodeInfo> nodeList = flow.SettNodeService.GetAllValidNodeList();
            // FetchClientId's return value is not checked here. A failure stays in _prepareFail,
            // so the nodes are still told the mode but this method ends up returning false.
            string paramData = string.Empty;
            // The parameter JSON carries only a marker for the active mode, e.g. OnlyIncludeTable
            // set to "1". With neither mode on, it holds no values.
            IJsonBuilder jsonBuilder = flow.JsonContext.CreateJsonBuilder();
            if (this.UsePreserveAcctMode == true)
            {
                jsonBuilder.AddValue("OnlyIncludeTable", "1");
            }
            else if (this.UseIgnoreAcctMode == true)
            {
                jsonBuilder.AddValue("IgnoreTable", "1");
            }
            paramData = jsonBuilder.ToString();
            // Sent to every valid node in turn and synchronously. The first nonzero return code
            // ends the method with false, and the remaining nodes receive nothing.
            foreach (ISettNodeInfo nodeInfo in nodeList)
            {
                SettUft_系统管理_清算流程自定义参数加载_Func uft = new SettUft_系统管理_清算流程自定义参数加载_Func();
                uft.Owner = flow;
                uft.TimeOut = 60000;
                uft.Request.InitDate = flow.InitDate;
                uft.Request.BatchNo = configInfo.SettBatchInfo.BatchNo;
                uft.Request.FlowId = configInfo.FlowId;
                uft.Request.FlowKind = configInfo.FlowKind;
                uft.Request.ParamData = paramData;
                IESBMessage send = uft.GetSendESB(flow.T2Context);
                // Tag 46 of the outgoing message is given this node's id before Execute sends the
                // request.
                send.GetTag(46).SetInt(nodeInfo.NodeId, 0);
                uft.Execute(flow.T2Context, flow.PubInfo);
                if (uft.ReturnCode != 0)
                {
                    return false;
                }
            }

            // 当前业务的业务版本号
            ISettBusinDeployInfo businInfo = null;
            // Maps flow kinds '1' to '7' onto a business system to read its deployed version. Any
            // other kind leaves businInfo null.
            switch(configInfo.FlowKind)
            {
                case '1': businInfo = flow.SettNodeService.GetSettBusinDeploy(JalviRel.Node.SettBusinSystem.Settl  ); break;
                case '2': businInfo = flow.SettNodeService.GetSettBusinDeploy(JalviRel.Node.SettBusinSystem.Strike ); break;
                case '3': businInfo = flow.SettNodeService.GetSettBusinDeploy(JalviRel.Node.SettBusinSystem.CLEANUP); break;
                case '4': businInfo = flow.SettNodeService.GetSettBusinDeploy(JalviRel.Node.SettBusinSystem.VerCheck); break;
                case '5': businInfo = flow.SettNodeService.GetSettBusinDeploy(JalviRel.Node.SettBusinSystem.VerApply); break;
                case '6': businInfo = flow.SettNodeService.GetSettBusinDeploy(JalviRel.Node.SettBusinSystem.OptSettle); break;
                case '7': businInfo = flow.SettNodeService.GetSettBusinDeploy(JalviRel.Node.SettBusinSystem.OverMarket); break;
            }
            // A single space is the version sent when no deployment is found for the flow kind.
            string versionNo = " ";
            if (businInfo != null)
            {
                versionNo = businInfo.Version;
            }

            // 加载账户
            if (this._usePreserveAcctMode == true && this._clientIdList.Count > 0)
            {
                // One async load is sent per piece and account type. For example, 3 pieces with 4
                // enabled types give 12 calls, and the wait below ends when the counter reaches
                // 12. With no client IDs this branch is skipped and nothing is loaded.
                int totalCount = this._clientPieceList.Count * this._enableAcctTypes.Count;
                foreach (string clientPiece in this._clientPieceList)
                {
                    foreach (char acctType in this._enableAcctTypes)
                    {
                        // The Sql field carries the piece's quoted ID list, e.g. 'c1','c2', not a
                        // full statement.
                        SettArg_清算保留账号加载_Func func = new SettArg_清算保留账号加载_Func();
                        func.Owner = flow;
                        func.TimeOut = 300000;    // 300秒
                        func.Request.InitDate = flow.InitDate;
                        func.Request.FlowId = configInfo.FlowId;
                        func.Request.BatchNo = configInfo.SettBatchInfo.BatchNo;
                        func.Request.FlowKind = configInfo.FlowKind;
                        func.Request.VersionNo = versionNo;
                        func.Request.AcctType = acctType;
                        func.Request.Sql = clientPiece;
                        // Reply and expiry both count toward the total. A failed call therefore
                        // still lets the wait finish, while marking the run as failed.
                        func.FuncReply = (s, e) =>
                        {
                            T2FuncBase sendFunc = s as T2FuncBase;
                            if (sendFunc.ReturnCode != 0)
                            {
                                this._prepareFail = true;
                            }
                            Interlocked.Increment(ref this._finishedCount_LoadAcct);
                        };
                        func.FuncExpired = (s, e) =>
                        {
                            this._prepareFail = true;
                            Interlocked.Increment(ref this._finishedCount_LoadAcct);
                        };
                        func.AsynExecute(flow.T2Context, flow.PubInfo);
                    }
                }
                // Polls every 20 ms. Only the reply and expiry callbacks move the counter.
                while (this._finishedCount_LoadAcct < totalCount)
                {
                    Thread.Sleep(20);
                }
            }
            else if (this._useIgnoreAcctMode == true && this._clientIdList.Count > 0)
            {
                // Ignore mode sends the same grid of piece and type calls, but through the
                // exclusion load function.
                int totalCount = this._clientPieceList.Count * this._enableAcctTypes.Count;
                foreach (string clientPiece in this._clientPieceList)
                {
                    foreach (char acctType in this._enableAcctTypes)
                    {
                        SettArg_清算排除账号加载_Func func = new SettArg_清算排除账号加载_Func();
                        func.Owner = flow;
                        func.TimeOut = 300000;    // 300秒
                        func.Request.FlowId = configInfo.FlowId;
                        func.Request.BatchNo = configInfo.SettBatchInfo.BatchNo;
                        func.Request.FlowKind = configInfo.FlowKind;
                        func.Request.VersionNo = versionNo;
                        func.Request.InitDate = flow.InitDate;
                        func.Request.AcctType = acctType;
                        func.Request.Sql = clientPiece;
                        func.FuncReply = (s, e) =>
                        {
                            T2FuncBase sendFunc = s as T2FuncBase;
                            
                            if (sendFunc.ReturnCode != 0)
                            {
                                this._prepareFail = true;
                            }
                            Interlocked.Increment(ref this._finishedCount_LoadAcct);
                        };
                        func.FuncExpired = (s, e) =>
                        {
                            this._prepareFail = true;
                            Interlocked.Increment(ref this._finishedCount_LoadAcct);
                        };
                        func.AsynExecute(flow.T2Context, flow.PubInfo);
                    }
                }
                while (this._finishedCount_LoadAcct < totalCount)
                {
                    Thread.Sleep(20);
                }
            }

            // 日志信息
            if (this._prepareFail == false)
            {
                // End log with the client-ID count of the active mode. It is written only when
                // neither the fetch nor any load call failed.
                StringBuilder builder = new StringBuilder();
                builder.Append("[清算账号管理]加载账号数据结束 ");
                if (this._usePreserveAcctMode == true)
                {
                    builder.Append("保留客户号数量" + this._clientIdList.Count);
                }
                else if (this._useIgnoreAcctMode == true)
                {
                    builder.Append("排除客户号数量" + this._clientIdList.Count);
                }
                ILogObject endlog = LogFactory.CreateNewLog(0);
                endlog.Level = 50;
                endlog.Category = 4;
                endlog.Provider = nameof(SettAcctController);
                endlog.Stage = nameof(LoadAcctToDB);
                endlog.FlowInfo = flow;
                endlog.Content = builder.ToString();
                flow.LogContext.WriteLog(endlog);
            }

            // Returns false when any client-ID query or load call failed, even if every node
            // parameter call succeeded.
            return !this._prepareFail;
        }

        /// <summary>
        /// 运行期间, 加载单个账户表数据到数据库
        /// </summary>
        /// <param name="flow">流程上下文实例</param>
        /// <param name="table">账户清单脚本</param>
        /// <returns>账户加载是否成功</returns>
        private bool LoadSingleAcctToDB(IFlowContext flow, string table)
        {
            // 根据脚本中的账户名初步判断用哪个系统执行
            // 清算关心的客户账户: 资金账户/证券账户/银行账号
            // (正式投产环境一定要把公共账户也排除, 在数据清理工具中体现)
            int subsystem = BusinSystem.USER;
            // The first schema prefix found anywhere in the script chooses the subsystem that runs
            // it. The match is case-sensitive, and a script that names two schemas goes to
            // whichever comes earlier in this chain.
            if (table.IndexOf("hs_user."    ) >= 0)
            {
                subsystem = BusinSystem.USER;
            }
            else if (table.IndexOf("hs_asset."   ) >= 0)
            {
                subsystem = BusinSystem.ASSET;
            }
            else if (table.IndexOf("hs_secu."    ) >= 0)
            {
                subsystem = BusinSystem.SECU;
            }
            else if (table.IndexOf("hs_ofund."   ) >= 0)
            {
                subsystem = BusinSystem.OFUND;
            }
            else if (table.IndexOf("hs_bond."    ) >= 0)
            {
                subsystem = BusinSystem.BOND;
            }
            else if (table.IndexOf("hs_crdt."    ) >= 0)
            {
                subsystem = BusinSystem.CRDT;
            }
            else if (table.IndexOf("hs_sett."    ) >= 0)
            {
                // hs_sett. needs the dot straight after sett, so scripts on hs_settarg. or
                // hs_settplus. skip this branch and reach their own.
                subsystem = BusinSystem.SETT;
            }
            else if (table.IndexOf("hs_fund."    ) >= 0)
            {
                subsystem = BusinSystem.FUND;
            }
            else if (table.IndexOf("hs_data."    ) >= 0)
            {
                subsystem = BusinSystem.DATA;
            }
            else if (table.IndexOf("hs_his." ) >= 0)
            {
                // hs_his. runs on the same DATA subsystem as hs_data.
                subsystem = BusinSystem.DATA;
            }
            else if (table.IndexOf("hs_prod."    ) >= 0)
            {
                subsystem = BusinSystem.PROD;
            }
            else if (table.IndexOf("hs_opt."     ) >= 0)
            {
                subsystem = BusinSystem.OPT;
            }
            else if (table.IndexOf("hs_cbs."     ) >= 0)
            {
                subsystem = BusinSystem.HKTRADE;
            }
            else if (table.IndexOf("hs_cash."    ) >= 0)
            {
                subsystem = BusinSystem.CASH;
            }
            else if (table.IndexOf("hs_settarg." ) >= 0)
            {
                subsystem = BusinSystem.SETTARG;
            }
            else if (table.IndexOf("hs_settplus.") >= 0)
            {
                subsystem = BusinSystem.SETTUFT;
            }
            else
            {
                // An unrecognised schema logs at level 20 and returns false without touching the
                // counter. FetchClientId then raises the failure flag and starts no further
                // scripts.
                ILogObject log = LogFactory.CreateNewLog(0);
                log.Level = 20;
                log.Category = 4;
                log.Stage = nameof(SettAcctController) + ".Prepare";
                log.Provider = nameof(SettAcctController);
                log.FlowInfo = flow;
                log.Content = "语句" + table + "使用的用户名无法识别";
                flow.LogContext.WriteLog(log);
                return false;
            }
            
            // 根据账户清单脚本搜索客户号
            StringBuilder builder = new StringBuilder();
            // Only a script containing " fund_account ", with a space on each side, takes the
            // two-step path. A bare table name such as hs_asset.fund_account has a dot before the
            // word, so it falls to the wrapping branch below.
            if (table.IndexOf(" fund_account ") >= 0)
            {
                SqlQueryFunc sqlQuery = new SqlQueryFunc();
                sqlQuery.Owner = flow;
                sqlQuery.TimeOut = 300000;    // 300秒
                sqlQuery.Request.SubSystemId = subsystem;
                sqlQuery.Request.Sql = table;
                // The fund-account script runs synchronously first. A nonzero return code fails
                // the script without counting it, so FetchClientId does not wait for it.
                sqlQuery.Execute(flow.T2Context, flow.PubInfo);
                if (sqlQuery.ReturnCode != 0)
                {
                    return false;
                }
                IUnPacker unpacker = sqlQuery.RecvUnpacker;
                // No rows means no client IDs. The script counts itself finished, and no second
                // query is sent.
                if (unpacker == null || unpacker.GetRowCount() == 0)
                {
                    Interlocked.Increment(ref this._finishedCount_QueryClientId);
                    return true;
                }
                else
                {
                    int count = 0;
                    // Turns the fund accounts into a client-ID lookup. For example, rows 1001 and
                    // 1002 give "... where fund_account in ('1001','1002')", with each value
                    // escaped.
                    builder.Append("select client_id from fundaccount where fund_account in (");
                    while (unpacker.IsEOF == false)
                    {
                        if (count > 0)
                        {
                            builder.Append(',');
                        }
                        builder.Append('\'');
                        builder.Append(EscapeSqlValue(unpacker.GetStr("fund_account")));
                        builder.Append('\'');
                        count++;
                        unpacker.Next();
                    }
                    builder.Append(')');
                    // The lookup always runs on ASSET, whatever schema chose the subsystem for the
                    // first query.
                    subsystem = BusinSystem.ASSET;
                }
            }
            else
            {
                // Any other script is wrapped as a subquery, so it must return a client_id column.
                // A script S becomes select client_id from (S).
                builder.Append("select client_id from (");
                builder.Append(table);
                builder.Append(")");
            }

            // 异步发送查询, 将返回的客户号放置入客户号合集
            SqlQueryFunc fund = new SqlQueryFunc();
            fund.Owner = flow;
            fund.TimeOut = 300000;    // 300秒
            fund.Request.SubSystemId = subsystem;
            fund.Request.Sql = builder.ToString();
            fund.FuncReply = (s, e) =>
            {
                T2FuncBase sendFunc = s as T2FuncBase;
                if (sendFunc.ReturnCode == 0)
                {
                    IUnPacker unpacker = sendFunc.RecvUnpacker;
                    if (unpacker != null)
                    {
                        while (unpacker.IsEOF == false)
                        {
                            // Takes column 0 of each row as the client ID. TryAdd keeps one entry
                            // per ID across all scripts and callback threads.
                            this._clientIdList.TryAdd(unpacker.GetStr(0), 0);
                            unpacker.Next();
                        }
                    }
                }
                else
                {
                    // A nonzero return code fails the whole fetch. IDs already added by other
                    // scripts stay in the set.
                    this._prepareFail = true;
                }
                Interlocked.Increment(ref this._finishedCount_QueryClientId);
            };
            // Expiry also counts as finished, so the wait in FetchClientId can end.
            fund.FuncExpired = (s, e) =>
            {
                this._prepareFail = true;
                Interlocked.Increment(ref this._finishedCount_QueryClientId);
            };
            // AsynExecute does not wait for the reply, so true here means the query was started,
            // not that it finished.
            fund.AsynExecute(flow.T2Context, flow.PubInfo);
            return true;
        }

        /// <summary>
        /// 判断需要读取的证券账户数据
        /// 需要在读取客户号后调用
        /// </summary>
        public bool PrepareStockAcct(IFlowContext flow)
        {
            // Needs at least one valid node with the Secu business. Only the first node in the
            // list is queried.
            IReadOnlyList<ISettNodeInfo> nodeList = flow.SettNodeService.GetValidNodeListByBusi(flow.FlowId, flow.ConfigInfo.FlowKind, flow.BatchNo, BusinessProp.Secu);
            StringBuilder sbTradeAcct = new StringBuilder();
            // 保留
            if (this._usePreserveAcctMode == true)
            {
                // Reads the keep list of SECU_ACCT accounts for this flow, batch and date in one
                // synchronous call.
                SettUft_系统管理_清算保留账号查询_Func uft = new SettUft_系统管理_清算保留账号查询_Func();
                uft.Owner = flow;
                uft.TimeOut = 180000;
                uft.Request.InitDate = flow.InitDate;
                uft.Request.BatchNo = flow.BatchNo;
                uft.Request.FlowId = flow.FlowId;
                uft.Request.FlowKind = flow.ConfigInfo.FlowKind;
                uft.Request.AcctType = AcctType.SECU_ACCT;
                IESBMessage send = uft.GetSendESB(flow.T2Context);
                send.GetTag(46).SetInt(nodeList[0].NodeId, 0);
                uft.Execute(flow.T2Context, flow.PubInfo);
                if (uft.ReturnCode != 0)
                {
                    return false;
                }

                IUnPacker unpacker = uft.RecvUnpacker;
                if (unpacker != null)
                {
                    // Field indexes are looked up by name once and then reused for every row.
                    int stockFld = unpacker.FindFieldIndex("stock_account");
                    int exchFld = unpacker.FindFieldIndex("exchange_type");
                    while (unpacker.IsEOF == false)
                    {
                        sbTradeAcct.Clear();
                        sbTradeAcct.Append(unpacker.GetStr(stockFld));
                        sbTradeAcct.Append(TradeAcctSplitChar);
                        sbTradeAcct.Append(unpacker.GetStr(exchFld));
                        unpacker.Next();
                        // Each row adds stock_account@exchange_type, e.g. "A1@1". The key is built
                        // before Next moves on, and the set drops repeats.
                        this._tradeAcctList.Add(sbTradeAcct.ToString());
                    }
                }
            }
            // 排除
            else if (this._useIgnoreAcctMode == true)
            {
                // Ignore mode reads the exclusion list through the matching query function and
                // builds the keys the same way.
                SettUft_系统管理_清算排除账号查询_Func uft = new SettUft_系统管理_清算排除账号查询_Func();
                uft.Owner = flow;
                uft.TimeOut = 180000;
                uft.Request.InitDate = flow.InitDate;
                uft.Request.BatchNo = flow.BatchNo;
                uft.Request.FlowId = flow.FlowId;
                uft.Request.FlowKind = flow.ConfigInfo.FlowKind;
                uft.Request.AcctType = AcctType.SECU_ACCT;
                IESBMessage send = uft.GetSendESB(flow.T2Context);
                send.GetTag(46).SetInt(nodeList[0].NodeId, 0);
                uft.Execute(flow.T2Context, flow.PubInfo);
                if (uft.ReturnCode != 0)
                {
                    return false;
                }

                IUnPacker unpacker = uft.RecvUnpacker;
                if (unpacker != null)
                {
                    int stockFld = unpacker.FindFieldIndex("stock_account");
                    int exchFld = unpacker.FindFieldIndex("exchange_type");
                    while (unpacker.IsEOF == false)
                    {
                        sbTradeAcct.Clear();
                        sbTradeAcct.Append(unpacker.GetStr(stockFld));
                        sbTradeAcct.Append(TradeAcctSplitChar);
                        sbTradeAcct.Append(unpacker.GetStr(exchFld));
                        unpacker.Next();
                        this._tradeAcctList.Add(sbTradeAcct.ToString());
                    }
                }
            }

            // The result log is skipped when an earlier step set _prepareFail, but the method
            // still returns true in that case.
            if (this._prepareFail == false)
            {
                int level = 50;
                StringBuilder builder = new StringBuilder();
                builder.Append("[清算账号管理]加载交易账号数据结束 ");
                if (this._usePreserveAcctMode == true)
                {
                    // The count covers the whole shared set, so keys added by another Prepare call
                    // on this instance are included.
                    if (this._tradeAcctList.Count > 0)
                    {
                        builder.Append("保留证券账号数量" + this._tradeAcctList.Count);
                    }
                    else
                    {
                        // An empty keep set logs at level 30 with a warning, because in keep mode
                        // every CheckStockAcct call will then return false.
                        level = 30;
                        builder.Append("保留证券账号数量为0, 将不会转入任何文件数据！！！");
                    }
                }
                else if (this._useIgnoreAcctMode == true)
                {
                    builder.Append("排除证券账号数量" + this._tradeAcctList.Count);
                }

                ILogObject log = LogFactory.CreateNewLog(0);
                log.Level = level;
                log.Category = 4;
                log.Provider = nameof(SettAcctController);
                log.Stage = nameof(PrepareStockAcct);
                log.FlowInfo = flow;
                log.Content = builder.ToString();
                flow.LogContext.WriteLog(log);
            }
            // Returns false only when the query call itself fails. With neither mode on, no query
            // is made and the method returns true.
            return true;
        }

        /// <summary>
        /// 检查是否需要加载
        /// </summary>
        /// <param name="exchType"></param>
        /// <param name="stockAcct"></param>
        public bool CheckStockAcct(string exchType, string stockAcct)
        {
            // Builds the key in the same account@exchange order as PrepareStockAcct: stock "A1"
            // with exchange "1" is looked up as "A1@1". Keep mode loads only listed keys, ignore
            // mode loads everything except listed keys, and with no mode every record loads.
            if (this._usePreserveAcctMode == true)
            {
                return this._tradeAcctList.Contains(stockAcct + TradeAcctSplitChar + exchType);
            }
            else if (this._useIgnoreAcctMode == true)
            {
                return !this._tradeAcctList.Contains(stockAcct + TradeAcctSplitChar + exchType);
            }
            return true;
        }

        /// <summary>
        /// 判断需要读取的银行账户数据
        /// 需要在读取客户号后调用
        /// </summary>
        public bool PrepareBankAcct(IFlowContext flow)
        {
            // Same steps as PrepareStockAcct, but for BANK_ACCT on the first valid Asset node, and
            // each row feeds two sets.
            IReadOnlyList<ISettNodeInfo> nodeList = flow.SettNodeService.GetValidNodeListByBusi(flow.FlowId, flow.ConfigInfo.FlowKind, flow.BatchNo, BusinessProp.Asset);
            StringBuilder sbTradeAcct = new StringBuilder();
            // 保留
            if (this._usePreserveAcctMode == true)
            {
                SettUft_系统管理_清算保留账号查询_Func uft = new SettUft_系统管理_清算保留账号查询_Func();
                uft.Owner = flow;
                uft.TimeOut = 180000;
                uft.Request.InitDate = flow.InitDate;
                uft.Request.BatchNo = flow.BatchNo;
                uft.Request.FlowId = flow.FlowId;
                uft.Request.FlowKind = flow.ConfigInfo.FlowKind;
                uft.Request.AcctType = AcctType.BANK_ACCT;
                IESBMessage send = uft.GetSendESB(flow.T2Context);
                send.GetTag(46).SetInt(nodeList[0].NodeId, 0);
                uft.Execute(flow.T2Context, flow.PubInfo);
                if (uft.ReturnCode != 0)
                {
                    return false;
                }

                IUnPacker unpacker = uft.RecvUnpacker;
                if (unpacker != null)
                {
                    int bankAcctFld = unpacker.FindFieldIndex("bank_account");
                    int bankNoFld = unpacker.FindFieldIndex("bank_no");
                    int clientAcctFld = unpacker.FindFieldIndex("client_account");
                    while (unpacker.IsEOF == false)
                    {
                        sbTradeAcct.Clear();
                        // bank_account@bank_no goes into the shared trade set, which both
                        // CheckBankAcct overloads read.
                        sbTradeAcct.Append(unpacker.GetStr(bankAcctFld));
                        sbTradeAcct.Append(TradeAcctSplitChar);
                        sbTradeAcct.Append(unpacker.GetStr(bankNoFld));
                        this._tradeAcctList.Add(sbTradeAcct.ToString());

                        sbTradeAcct.Clear();
                        // client_account@bank_no goes into the separate client set, which only the
                        // three-argument overload reads.
                        sbTradeAcct.Append(unpacker.GetStr(clientAcctFld));
                        sbTradeAcct.Append(TradeAcctSplitChar);
                        sbTradeAcct.Append(unpacker.GetStr(bankNoFld));
                        this._clientAcctList.Add(sbTradeAcct.ToString());

                        unpacker.Next();
                    }
                }
            }
            // 排除
            else if (this._useIgnoreAcctMode == true)
            {
                // Ignore mode fills the same two sets from the exclusion list.
                SettUft_系统管理_清算排除账号查询_Func uft = new SettUft_系统管理_清算排除账号查询_Func();
                uft.Owner = flow;
                uft.TimeOut = 180000;
                uft.Request.InitDate = flow.InitDate;
                uft.Request.BatchNo = flow.BatchNo;
                uft.Request.FlowId = flow.FlowId;
                uft.Request.FlowKind = flow.ConfigInfo.FlowKind;
                uft.Request.AcctType = AcctType.BANK_ACCT;
                IESBMessage send = uft.GetSendESB(flow.T2Context);
                send.GetTag(46).SetInt(nodeList[0].NodeId, 0);
                uft.Execute(flow.T2Context, flow.PubInfo);
                if (uft.ReturnCode != 0)
                {
                    return false;
                }

                IUnPacker unpacker = uft.RecvUnpacker;
                if (unpacker != null)
                {
                    int bankAcctFld = unpacker.FindFieldIndex("bank_account");
                    int bankNoFld = unpacker.FindFieldIndex("bank_no");
                    int clientAcctFld = unpacker.FindFieldIndex("client_account");
                    while (unpacker.IsEOF == false)
                    {
                        sbTradeAcct.Clear();
                        sbTradeAcct.Append(unpacker.GetStr(bankAcctFld));
                        sbTradeAcct.Append(TradeAcctSplitChar);
                        sbTradeAcct.Append(unpacker.GetStr(bankNoFld));
                        this._tradeAcctList.Add(sbTradeAcct.ToString());

                        sbTradeAcct.Clear();
                        sbTradeAcct.Append(unpacker.GetStr(clientAcctFld));
                        sbTradeAcct.Append(TradeAcctSplitChar);
                        sbTradeAcct.Append(unpacker.GetStr(bankNoFld));
                        this._clientAcctList.Add(sbTradeAcct.ToString());

                        unpacker.Next();
                    }
                }
            }

            if (this._prepareFail == false)
            {
                int level = 50;
                StringBuilder builder = new StringBuilder();
                builder.Append("[清算账号管理]加载交易账号数据结束 ");
                if (this._usePreserveAcctMode == true)
                {
                    // The count and the empty-set warning look only at the trade set, not at the
                    // client-account set.
                    if (this._tradeAcctList.Count > 0)
                    {
                        builder.Append("保留银行账号数量" + this._tradeAcctList.Count);
                    }
                    else
                    {
                        level = 30;
                        builder.Append("保留银行账号数量为0, 将不会转入任何文件数据！！！");
                    }
                }
                else if (this._useIgnoreAcctMode == true)
                {
                    builder.Append("排除银行账号数量" + this._tradeAcctList.Count);
                }

                ILogObject log = LogFactory.CreateNewLog(0);
                log.Level = level;
                log.Category = 4;
                log.Provider = nameof(SettAcctController);
                log.Stage = nameof(PrepareBankAcct);
                log.FlowInfo = flow;
                log.Content = builder.ToString();
                flow.LogContext.WriteLog(log);
            }
            // As with the other Prepare methods, false means only that the query call failed.
            return true;
        }

        /// <summary>
        /// 检查是否需要加载
        /// </summary>
        /// <param name="bankNo"></param>
        /// <param name="bankAcct"></param>
        [Obsolete("请使用同时含bankAcct和clientAcct的方法")]
        public bool CheckBankAcct(string bankNo, string bankAcct)
        {
            // Checks only the bank_account@bank_no key, so a record known by its client account
            // alone never matches here.
            if (this._usePreserveAcctMode == true)
            {
                return this._tradeAcctList.Contains(bankAcct + TradeAcctSplitChar + bankNo);
            }
            else if (this._useIgnoreAcctMode == true)
            {
                return !this._tradeAcctList.Contains(bankAcct + TradeAcctSplitChar + bankNo);
            }
            return true;
        }
        /// <summary>
        /// 检查是否需要加载
        /// 7500系统中清算账号管理中记录的是银行账号. 两级存管接口记录是客户银行账号
        /// </summary>
        /// <param name="bankNo"></param>
        /// <param name="bankAcct"></param>
        /// <param name="clientAcct"></param>
        public bool CheckBankAcct(string bankNo, string bankAcct, string clientAcct)
        {
            // A non-blank bank account decides the result on its own. Only a null, empty or
            // whitespace bank account falls back to the client account: bankAcct "" with
            // clientAcct "C1" and bankNo "B" looks up "C1@B" in the client set.
            if (this._usePreserveAcctMode == true)
            {
                if (!string.IsNullOrWhiteSpace(bankAcct))
                {
                    return this._tradeAcctList.Contains(bankAcct + TradeAcctSplitChar + bankNo);
                }
                return this._clientAcctList.Contains(clientAcct + TradeAcctSplitChar + bankNo);
            }
            else if (this._useIgnoreAcctMode == true)
            {
                // In ignore mode, a record whose bank account is not on the list is loaded even if
                // its client account is listed, because the client key is not checked then.
                if (!string.IsNullOrWhiteSpace(bankAcct))
                {
                    return !this._tradeAcctList.Contains(bankAcct + TradeAcctSplitChar + bankNo);
                }
                return !this._clientAcctList.Contains(clientAcct + TradeAcctSplitChar + bankNo);
            }
            return true;
        }

        /// <summary>
        /// 获取场外基金所需的账户
        /// </summary>
        public bool PrepareProdAcct(IFlowContext flow)
        {
            // Same steps for PROD_ACCT on the first valid Prod node, with keys of the form
            // prod_account@prodta_no.
            IReadOnlyList<ISettNodeInfo> nodeList = flow.SettNodeService.GetValidNodeListByBusi(flow.FlowId, flow.ConfigInfo.FlowKind, flow.BatchNo, BusinessProp.Prod);
            StringBuilder sbTradeAcct = new StringBuilder();
            // 保留
            if (this._usePreserveAcctMode == true)
            {
                SettUft_系统管理_清算保留账号查询_Func uft = new SettUft_系统管理_清算保留账号查询_Func();
                uft.Owner = flow;
                uft.TimeOut = 180000;
                uft.Request.InitDate = flow.InitDate;
                uft.Request.BatchNo = flow.BatchNo;
                uft.Request.FlowId = flow.FlowId;
                uft.Request.FlowKind = flow.ConfigInfo.FlowKind;
                uft.Request.AcctType = AcctType.PROD_ACCT;
                IESBMessage send = uft.GetSendESB(flow.T2Context);
                send.GetTag(46).SetInt(nodeList[0].NodeId, 0);
                uft.Execute(flow.T2Context, flow.PubInfo);
                if (uft.ReturnCode != 0)
                {
                    return false;
                }

                IUnPacker unpacker = uft.RecvUnpacker;
                if (unpacker != null)
                {
                    int prodAcctFld = unpacker.FindFieldIndex("prod_account");
                    int taNoFld = unpacker.FindFieldIndex("prodta_no");
                    while (unpacker.IsEOF == false)
                    {
                        sbTradeAcct.Clear();
                        sbTradeAcct.Append(unpacker.GetStr(prodAcctFld));
                        sbTradeAcct.Append(TradeAcctSplitChar);
                        sbTradeAcct.Append(unpacker.GetStr(taNoFld));
                        unpacker.Next();
                        this._tradeAcctList.Add(sbTradeAcct.ToString());
                    }
                }
            }
            // 排除
            else if (this._useIgnoreAcctMode == true)
            {
                SettUft_系统管理_清算排除账号查询_Func uft = new SettUft_系统管理_清算排除账号查询_Func();
                uft.Owner = flow;
                uft.TimeOut = 180000;
                uft.Request.InitDate = flow.InitDate;
                uft.Request.BatchNo = flow.BatchNo;
                uft.Request.FlowId = flow.FlowId;
                uft.Request.FlowKind = flow.ConfigInfo.FlowKind;
                uft.Request.AcctType = AcctType.PROD_ACCT;
                IESBMessage send = uft.GetSendESB(flow.T2Context);
                send.GetTag(46).SetInt(nodeList[0].NodeId, 0);
                uft.Execute(flow.T2Context, flow.PubInfo);
                if (uft.ReturnCode != 0)
                {
                    return false;
                }

                IUnPacker unpacker = uft.RecvUnpacker;
                if (unpacker != null)
                {
                    int prodAcctFld = unpacker.FindFieldIndex("prod_account");
                    int taNoFld = unpacker.FindFieldIndex("prodta_no");
                    while (unpacker.IsEOF == false)
                    {
                        sbTradeAcct.Clear();
                        sbTradeAcct.Append(unpacker.GetStr(prodAcctFld));
                        sbTradeAcct.Append(TradeAcctSplitChar);
                        sbTradeAcct.Append(unpacker.GetStr(taNoFld));
                        unpacker.Next();
                        this._tradeAcctList.Add(sbTradeAcct.ToString());
                    }
                }
            }

            if (this._prepareFail == false)
            {
                int level = 50;
                StringBuilder builder = new StringBuilder();
                builder.Append("[清算账号管理]加载交易账号数据结束 ");
                if (this._usePreserveAcctMode == true)
                {
                    if (this._tradeAcctList.Count > 0)
                    {
                        builder.Append("保留场外账号数量" + this._tradeAcctList.Count);
                    }
                    else
                    {
                        // In keep mode an empty set logs a level-30 warning, since CheckProdAcct
                        // would then reject every record.
                        level = 30;
                        builder.Append("保留场外账号数量为0, 将不会转入任何文件数据！！！");
                    }
                }
                else if (this._useIgnoreAcctMode == true)
                {
                    builder.Append("排除场外账号数量" + this._tradeAcctList.Count);
                }

                ILogObject log = LogFactory.CreateNewLog(0);
                log.Level = level;
                log.Category = 4;
                log.Provider = nameof(SettAcctController);
                log.Stage = nameof(PrepareProdAcct);
                log.FlowInfo = flow;
                log.Content = builder.ToString();
                flow.LogContext.WriteLog(log);
            }
            // Returns false only when the query call fails. The log above reflects both this query
            // and any earlier failure.
            return true;
        }

        /// <summary>
        /// 检查场外基金账户是否需要加载
        /// </summary>
        /// <param name="taNo"></param>
        /// <param name="prodAcct"></param>
        public bool CheckProdAcct(string taNo, string prodAcct)
        {
            // Looks up prodAcct@taNo, account first, matching the order used when PrepareProdAcct
            // filled the set.
            if (this._usePreserveAcctMode == true)
            {
                return this._tradeAcctList.Contains(prodAcct + TradeAcctSplitChar + taNo);
            }
            else if (this._useIgnoreAcctMode == true)
            {
                return !this._tradeAcctList.Contains(prodAcct + TradeAcctSplitChar + taNo);
            }
            return true;
        }

        /// <summary>
        /// 判断需要读取的期权证券账户数据
        /// 需要在读取客户号后调用
        /// </summary>
        public bool PrepareOptStockAcct(IFlowContext flow)
        {
            // Same steps for OPT_SECUACCT on the first valid Opt node, with keys in the
            // stock_account@exchange_type form used for plain stock accounts.
            IReadOnlyList<ISettNodeInfo> nodeList = flow.SettNodeService.GetValidNodeListByBusi(flow.FlowId, flow.ConfigInfo.FlowKind, flow.BatchNo, BusinessProp.Opt);
            StringBuilder sbTradeAcct = new StringBuilder();
            // 保留
            if (this._usePreserveAcctMode == true)
            {
                SettUft_系统管理_清算保留账号查询_Func uft = new SettUft_系统管理_清算保留账号查询_Func();
                uft.Owner = flow;
                uft.TimeOut = 180000;
                uft.Request.InitDate = flow.InitDate;
                uft.Request.BatchNo = flow.BatchNo;
                uft.Request.FlowId = flow.FlowId;
                uft.Request.FlowKind = flow.ConfigInfo.FlowKind;
                uft.Request.AcctType = AcctType.OPT_SECUACCT;
                IESBMessage send = uft.GetSendESB(flow.T2Context);
                send.GetTag(46).SetInt(nodeList[0].NodeId, 0);
                uft.Execute(flow.T2Context, flow.PubInfo);
                if (uft.ReturnCode != 0)
                {
                    return false;
                }

                IUnPacker unpacker = uft.RecvUnpacker;
                if (unpacker != null)
                {
                    int stockFld = unpacker.FindFieldIndex("stock_account");
                    int exchFld = unpacker.FindFieldIndex("exchange_type");
                    while (unpacker.IsEOF == false)
                    {
                        sbTradeAcct.Clear();
                        sbTradeAcct.Append(unpacker.GetStr(stockFld));
                        sbTradeAcct.Append(TradeAcctSplitChar);
                        sbTradeAcct.Append(unpacker.GetStr(exchFld));
                        unpacker.Next();
                        // Option keys go into the same set as stock keys. After both Prepare
                        // calls, an identical account and exchange pair cannot be told apart
                        // between the two.
                        this._tradeAcctList.Add(sbTradeAcct.ToString());
                    }
                }
            }
            // 排除
            else if (this._useIgnoreAcctMode == true)
            {
                SettUft_系统管理_清算排除账号查询_Func uft = new SettUft_系统管理_清算排除账号查询_Func();
                uft.Owner = flow;
                uft.TimeOut = 180000;
                uft.Request.InitDate = flow.InitDate;
                uft.Request.BatchNo = flow.BatchNo;
                uft.Request.FlowId = flow.FlowId;
                uft.Request.FlowKind = flow.ConfigInfo.FlowKind;
                uft.Request.AcctType = AcctType.OPT_SECUACCT;
                IESBMessage send = uft.GetSendESB(flow.T2Context);
                send.GetTag(46).SetInt(nodeList[0].NodeId, 0);
                uft.Execute(flow.T2Context, flow.PubInfo);
                if (uft.ReturnCode != 0)
                {
                    return false;
                }

                IUnPacker unpacker = uft.RecvUnpacker;
                if (unpacker != null)
                {
                    int stockFld = unpacker.FindFieldIndex("stock_account");
                    int exchFld = unpacker.FindFieldIndex("exchange_type");
                    while (unpacker.IsEOF == false)
                    {
                        sbTradeAcct.Clear();
                        sbTradeAcct.Append(unpacker.GetStr(stockFld));
                        sbTradeAcct.Append(TradeAcctSplitChar);
                        sbTradeAcct.Append(unpacker.GetStr(exchFld));
                        unpacker.Next();
                        this._tradeAcctList.Add(sbTradeAcct.ToString());
                    }
                }
            }

            if (this._prepareFail == false)
            {
                int level = 50;
                StringBuilder builder = new StringBuilder();
                builder.Append("[清算账号管理]加载交易账号数据结束 ");
                if (this._usePreserveAcctMode == true)
                {
                    if (this._tradeAcctList.Count > 0)
                    {
                        builder.Append("保留期权证券账号数量" + this._tradeAcctList.Count);
                    }
                    else
                    {
                        // In keep mode an empty set logs a level-30 warning, since
                        // CheckOptStockAcct would then reject every record.
                        level = 30;
                        builder.Append("保留期权证券账号数量为0, 将不会转入任何文件数据！！！");
                    }
                }
                else if (this._useIgnoreAcctMode == true)
                {
                    builder.Append("排除期权证券账号数量" + this._tradeAcctList.Count);
                }

                ILogObject log = LogFactory.CreateNewLog(0);
                log.Level = level;
                log.Category = 4;
                log.Provider = nameof(SettAcctController);
                log.Stage = nameof(PrepareOptStockAcct);
                log.FlowInfo = flow;
                log.Content = builder.ToString();
                flow.LogContext.WriteLog(log);
            }
            return true;
        }

        /// <summary>
        /// 检查是否需要加载
        /// </summary>
        /// <param name="exchType"></param>
        /// <param name="stockAcct"></param>
        public bool CheckOptStockAcct(string exchType, string stockAcct)
        {
            // Same lookup as CheckStockAcct against the shared set, so it also matches keys added
            // by PrepareStockAcct.
            if (this._usePreserveAcctMode == true)
            {
                return this._tradeAcctList.Contains(stockAcct + TradeAcctSplitChar + exchType);
            }
            else if (this._useIgnoreAcctMode == true)
            {
                return !this._tradeAcctList.Contains(stockAcct + TradeAcctSplitChar + exchType);
            }
            return true;
        }
    }
}
