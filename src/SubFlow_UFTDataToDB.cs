/*
 * Copies in-memory table data back to the database as a four-stage batch of remote calls. Stage 1
 * queries the fund accounts belonging to each client-id piece held by the account controller.
 * Stage 2 packs those accounts into quoted, comma-separated lists of up to 200. Stage 3 sends a
 * clear request for every listed table, split per account list for a fixed set of tables when
 * preserve-account mode is on. Stage 4 sends one write-back request per table and compares the row
 * counts in each reply. The stages share fundAcctList and fundAcctPieceList, so each later stage
 * only sees complete data once the earlier stage's replies have all arrived.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using JalviRel.Flow;
using JalviRel.Net.T2;
using JalviRel.SDK.UF20;
using JalviRel.SDK.Pub;


namespace JalviRel.Module.Pub.Sys
{
    /// <summary>
    /// 内存数据回库
    /// 功能码: UFTDataToDB
    /// 功能调度（辅功能）:
    /// UFTDataWriteToDBClear
    /// UFTDataWriteToDB    
    /// </summary>
    [Obsolete("已转移到JalviRel.Module.UFTDataToDB模块")]
    public class SubFlow_UFTDataToDB : SubFlow_BatchDealFuncMultiStage
    {
        /// <summary>
        /// 功能码
        /// </summary>
        public const string CurrSubFlowId = SubFlowIdCollections.SubFlowId_UFTDataToDB;
        /// <summary>
        /// 功能标题
        /// </summary>
        public const string CurrSubFlowCaption = "内存数据回库";

        #region 数据成员
        private SettAcctController settAcctController = null;
        /// <summary>
        /// Filled from stage 1 reply callbacks, which may add at the same time, hence the
        /// concurrent bag; its enumeration order is not the insertion order.
        /// </summary>
        private ConcurrentBag<string> fundAcctList = null;
        /// <summary>
        /// Each entry is one SQL-ready list of at most 200 quoted accounts built in stage 2 and
        /// used as a clear request's DeleteCondition in stage 3.
        /// </summary>
        private List<string> fundAcctPieceList = null;
        /// <summary>
        /// Sent as SettNodeGroupId in every clear and write request; forced to -1 for the DataSync,
        /// SysInit and SettFinal flows.
        /// </summary>
        private int settNodeGroupId = -1;
        #endregion

        /// <summary>
        ///获取本功能的参数对象.
        /// </summary>
        public SubFlowParam Param
        {
            get;
            private set;
        }

        /// <summary>
        /// Reads the table list from the subflow's JSON parameter and the account controller from
        /// the flow's custom data; the account collections start empty and are filled only by
        /// stages 1 and 2.
        /// </summary>
        public SubFlow_UFTDataToDB(IFlowContext context, ISubFlowInfo subFlowInfo)
            :base(context, subFlowInfo)
        {
            // TableList may come back null or empty here; PrepareFuncList then registers no
            // stages.
            this.Param = context.JsonContext.Deserialize<SubFlowParam>(subFlowInfo.Param);
            this.settAcctController = new SettAcctController(this.FlowContext.ConfigInfo.CustomData, new char[0]);
            this.fundAcctList = new ConcurrentBag<string>();
            this.fundAcctPieceList = new List<string>();
            this.settNodeGroupId = this.FlowContext.ConfigInfo.SettNodeGroupId;
            // For these three flows the requests carry -1 instead of the configured node group.
            if (this.FlowContext.FlowId == FlowIdCollections.DataSync || this.FlowContext.FlowId == FlowIdCollections.SysInit || this.FlowContext.FlowId == FlowIdCollections.SettFinal)
            {
                this.settNodeGroupId = -1;
            }
        }

        /// <summary>
        /// 资源清理
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // The controller is disposed before the references are dropped, and base.Dispose sits
            // in finally so it still runs if that disposal throws.
            try
            {
                if (this.settAcctController != null)
                {
                    this.settAcctController.Dispose();
                }
                this.settAcctController = null;
                this.fundAcctList = null;
                this.fundAcctPieceList = null;
                this.Param = null;
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
        /// <summary>
        /// 释放引用
        /// </summary>
        public override void ClearRef()
        {
            // Unlike Dispose, this only drops the references and leaves the controller undisposed.
            this.settAcctController = null;
            this.fundAcctList = null;
            this.fundAcctPieceList = null;
            this.Param = null;
            base.ClearRef();
        }

        /// <summary>
        /// 准备功能列表
        /// </summary>
        protected override void PrepareFuncList()
        {
            // With no tables, no stage is registered and the subflow does nothing.
            if (this.Param.TableList == null || this.Param.TableList.Length ==0)
            {
                return;
            }

            //阶段1：查询所有已加载账户
            this.AddFuncAction(1, "", (stage) =>
               {
                   // With no controller or in ignore-account mode, no queries are added, so
                   // fundAcctList stays empty and stage 2 builds no pieces.
                   if (this.settAcctController == null || this.settAcctController.UseIgnoreAcctMode)
                   {
                       return;
                   }
                   // If client ids cannot be fetched, the error is raised and no account queries
                   // are sent.
                   if (!this.settAcctController.FetchClientId(this.FlowContext))
                   {
                       this.RaiseError();
                       return;
                   }
                   // One query per client-id piece; the piece is spliced straight into the IN
                   // clause, so it has to be a ready-made comma-separated list.
                   foreach (var clientIdPiece in this.settAcctController.ClientIdPieceCollection)
                   {
                       var func = new SDK.Pub.SqlQueryFunc();
                       // 180000 ms, that is three minutes per query.
                       func.TimeOut = 180000;
                       func.Request.SubSystemId = BusinSystem.ASSET;
                       func.Request.Sql = "select fund_account from fundaccount where client_id in (" + clientIdPiece + ")";
                       func.FuncReply = (s, e) =>
                       {
                           try
                           {
                               var t2Func = s as T2FuncBase;
                               // Only successful replies add accounts, each read from the first
                               // column of every returned row.
                               if (t2Func.ReturnCode == 0)
                               {
                                   var unpacker = t2Func.RecvUnpacker;
                                   if (unpacker != null)
                                   {
                                       while (!unpacker.IsEOF)
                                       {
                                           this.fundAcctList.Add(unpacker.GetStr(0));
                                           unpacker.Next();
                                       }
                                   }
                               }
                           }
                           finally
                           {
                               // Runs in finally so the base completion handling happens on failed
                               // replies and when reading rows throws.
                               this.CommonFuncReply(s, e);
                           }
                       };
                       this.AddFunc(stage, func);
                   }
               });
            //阶段2：拼装账号查询条件
            this.AddFuncAction(2, "", (stage)=>
               {
                   if(this.settAcctController == null || this.settAcctController.UseIgnoreAcctMode)
                   {
                       return;
                   }
                   // Example: 450 accounts give pieces of 200, 200 and 50; an account ab'c is
                   // written as 'ab''c' because single quotes are doubled.
                   int cnt = 0;
                   var sb = new StringBuilder();
                   foreach (var acct in this.fundAcctList)
                   {
                       if (cnt > 0)
                       {
                           sb.Append(',');
                       }
                       sb.Append('\'');
                       sb.Append(acct == null ? acct : acct.Replace("'", "''"));
                       sb.Append('\'');
                       cnt ++;

                       // A full piece is stored and the builder and counter restart for the next
                       // 200.
                       if (cnt == 200)
                       {
                           this.fundAcctPieceList.Add(sb.ToString());
                           sb.Clear();
                           cnt = 0;
                       }
                   }
                   // Stores the leftover accounts; with no accounts at all, no piece is stored.
                   if (sb.Length > 0)
                   {
                       this.fundAcctPieceList.Add(sb.ToString());
                   }
               });
            //阶段3：回库清理
            this.AddFuncAction(3, "", (stage) =>
            {
                // The set serves only for the Contains check below; these tables are cleared per
                // account list when preserve mode is on.
                var tableList = new SortedSet<string>();
                tableList.Add("settetfustockinfo");
                tableList.Add("settipounfinished");
                tableList.Add("settpreclear_hk");
                tableList.Add("settpreclearwh");
                tableList.Add("settpunfinished");
                tableList.Add("settsecuclear");
                tableList.Add("settstock_old");
                tableList.Add("settstockcheckpre");
                tableList.Add("settunassurejour");
                tableList.Add("unsettpreclear");
                tableList.Add("overinfo");
                tableList.Add("authoritystock");

                foreach (var table in this.Param.TableList)
                {
                    // A table in the set gets one clear request per account piece, so with no
                    // pieces it gets no clear request at all.
                    if (tableList.Contains(table) && this.settAcctController != null && this.settAcctController.UsePreserveAcctMode)
                    {
                        foreach (var fundAcctPiece in this.fundAcctPieceList)
                        {
                            #region 第一笔业务参数
                            var clearFunc = new SettArg_UFTDataWriteToDBClearFunc();
                            clearFunc.TimeOut = 300000;
                            clearFunc.Request.InitDate = this.FlowContext.InitDate;
                            clearFunc.Request.BatchNo = this.FlowContext.BatchNo;
                            clearFunc.Request.FlowId = this.FlowContext.FlowId;
                            clearFunc.Request.FlowKind = this.FlowContext.ConfigInfo.FlowKind;
                            clearFunc.Request.SettNodeGroupId = this.settNodeGroupId;
                            clearFunc.Request.TableName = table;
                            // Because the branch requires preserve mode, ActionIn is 1 unless
                            // ignore mode is also set, which gives 2.
                            if (this.settAcctController.UseIgnoreAcctMode)
                            {
                                clearFunc.Request.ActionIn = 2;
                            }
                            else if (this.settAcctController.UsePreserveAcctMode)
                            {
                                clearFunc.Request.ActionIn = 1;
                            }
                            // The account list from stage 2 narrows the clear to those accounts.
                            clearFunc.Request.DeleteCondition = fundAcctPiece;
                            #endregion

                            this.AddFunc(stage, clearFunc);
                        }
                    }
                    else
                    {
                        #region 第一笔业务参数
                        var clearFunc = new SettArg_UFTDataWriteToDBClearFunc();
                        clearFunc.TimeOut = 300000;
                        clearFunc.Request.InitDate = this.FlowContext.InitDate;
                        clearFunc.Request.BatchNo = this.FlowContext.BatchNo;
                        clearFunc.Request.FlowId = this.FlowContext.FlowId;
                        clearFunc.Request.FlowKind = this.FlowContext.ConfigInfo.FlowKind;
                        clearFunc.Request.SettNodeGroupId = this.settNodeGroupId;
                        clearFunc.Request.TableName = table;
                        // Every other table, or any table when preserve mode is off, gets a single
                        // clear with ActionIn 0 and an empty condition, plus a log entry.
                        clearFunc.Request.ActionIn = 0;
                        clearFunc.Request.DeleteCondition = string.Empty;
                        #endregion

                        this.AddFunc(stage, clearFunc);

                        this.WriteLog(LogRank.Info, 7, "UFTDataWriteToDBClear", "自动回库清理" + table, null);
                    }
                }
            });

            //阶段4：回库
            this.AddFuncAction(4, "", (stage) =>
            {
                // All write requests are collected first and handed over together through
                // AddFuncList, one per table, each with a ten-minute timeout.
                var funcList = new List<T2FuncBase>();

                foreach (var table in this.Param.TableList)
                {
                    #region 第一笔业务参数

                    var writeFunc = new SettArg_UFTDataWriteToDBFunc();
                    writeFunc.TimeOut = 600000;
                    writeFunc.Request.InitDate = this.FlowContext.InitDate;
                    writeFunc.Request.BatchNo = this.FlowContext.BatchNo;
                    writeFunc.Request.FlowId = this.FlowContext.FlowId;
                    writeFunc.Request.FlowKind = this.FlowContext.ConfigInfo.FlowKind;
                    writeFunc.Request.SettNodeGroupId = this.settNodeGroupId;
                    writeFunc.Request.TableName = table;
                    // The reply handler checks that the in-memory and database row counts agree.
                    writeFunc.FuncReply = this.FuncReply_UFTDataWriteToDB;
                    funcList.Add(writeFunc);

                    this.WriteLog(LogRank.Info, 7, "UFTDataWriteToDB", "自动回库" + table, null);

                    #endregion
                }

                this.AddFuncList(stage, funcList);
            });
        }


        /// <summary>
        /// 自动回库功能应答
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void FuncReply_UFTDataWriteToDB(object sender, T2FunctionReplyEventArgs args)
        {
            try
            {
                var func = sender as SettArg_UFTDataWriteToDBFunc;
                // On success, the reply's rowcount is compared with count_local and a mismatch
                // only logs a warning without failing the stage.
                if (func.ReturnCode == 0)
                {
                    //记录数校核
                    var unpacker = func.RecvUnpacker;
                    if (unpacker != null)
                    {
                        var splitType = unpacker.GetChar("split_type");
                        var rowCount = unpacker.GetInt("rowcount");
                        var localCount = unpacker.GetInt("count_local");
                        if (rowCount != localCount)
                        {
                            this.WriteLog(LogRank.Warn, 4, "FuncReply_UFTDataWriteToDB", "自动回库：表" + func.Request.TableName + "内存记录数" + rowCount + "与数据库记录数" + localCount + "不一致", null);
                        }
                    }
                }
            }
            finally
            {
                // In finally so the base completion handling runs on failure and when reading the
                // reply throws.
                this.CommonFuncReply(sender, args);
            }
        }


        /// <summary>
        /// 本功能 的参数
        /// </summary>
        public class SubFlowParam
        {
            /// <summary>
            /// Names of the tables to clear and write back, taken from the subflow's JSON parameter
            /// and processed in array order.
            /// </summary>
            public string[] TableList { get; set; }
        }
    }
}
