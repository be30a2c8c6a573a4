/*
 * Runs the multi-stage sub-flow bases and the UFTDataToDB sub-flow against a SQL-backed test
 * backend. The nested FuncFlow and ActionFlow expose the protected adders, and each test passes a
 * lambda that adds its stages when the base calls PrepareFuncList during Start. After Start
 * returns, the tests assert on the flow's status, the order its work ran in, its progress and
 * formatted counts, and the rows and logs left in the backend. Calls with a forced return code, or
 * a reply handler that samples the active thread count, let the tests steer error and threading
 * paths without a failing backend.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using JalviRel.Flow;
using JalviRel.Net.T2;

namespace JalviRel.Module.Pub.Sys.Tests
{
    public class SubFlowTests
    {
        /// <summary>
        /// Every FuncFlow and ActionFlow uses this shared sub-flow info, so tests tell flows apart
        /// only by the stages their lambdas add.
        /// </summary>
        private static readonly SubFlowInfo TestInfo = new SubFlowInfo { SubFlowId = "Test", Caption = "test" };

        /// <summary>
        /// A caller's sub-flow of calls: the test adds the stages.
        /// </summary>
        private class FuncFlow : SubFlow_BatchDealFuncMultiStage
        {
            private readonly Action<FuncFlow> prepare;

            /// <summary>
            /// The lambda is only stored here. It runs when the base asks for the function list, so
            /// the threading flag set below is already in place by then.
            /// </summary>
            public FuncFlow(IFlowContext context, bool useThreadLimit, Action<FuncFlow> prepare) : base(context, TestInfo)
            {
                this.prepare = prepare;
                UseSubFlowInsideMaxThreadNum = useThreadLimit;
            }

            /// <summary>
            /// This is the highest ThreadInfo.ActiveCount seen in any reply. It is written under a
            /// lock because replies can arrive on several thread-pool threads at once.
            /// </summary>
            public int MaxActiveCount;

            protected override void PrepareFuncList()
            {
                prepare(this);
            }

            public void Action(int stage, Action<int> action)
            {
                AddFuncAction(stage, action);
            }

            /// <summary>
            /// SubSystemId 1 is the same number the tests pass to backend.Query to reach the log
            /// table. Queries sent by the flow and direct checks therefore see the same rows.
            /// </summary>
            public static SDK.Pub.SqlQueryFunc NewQuery(string sql)
            {
                var func = new SDK.Pub.SqlQueryFunc();
                func.Request.Sql = sql;
                func.Request.SubSystemId = 1;
                return func;
            }

            public void Call(int stage, string sql, int returnCode = 0)
            {
                SDK.Pub.SqlQueryFunc func = NewQuery(sql);
                // A nonzero code is forced inside the reply before CommonFuncReply runs. The
                // sub-flow then sees that code even when the SQL itself succeeded, as "select 1"
                // does with -65.
                if (returnCode != 0)
                {
                    func.FuncReply = (s, e) =>
                    {
                        func.ReturnCode = returnCode;
                        CommonFuncReply(s, e);
                    };
                }
                AddFunc(stage, func);
            }

            public void CallCounted(int stage, string sql)
            {
                SDK.Pub.SqlQueryFunc func = NewQuery(sql);
                func.FuncReply = (s, e) =>
                {
                    // The flow itself is the lock, shared by every counted call of this flow.
                    lock (this)
                    {
                        MaxActiveCount = Math.Max(MaxActiveCount, ThreadInfo.ActiveCount);
                    }
                    CommonFuncReply(s, e);
                };
                AddFunc(stage, func);
            }

            /// <summary>
            /// The callback receives the finished query and returns further calls. The test expects
            /// these to finish before the next stage starts.
            /// </summary>
            public void Query(int stage, string sql, DealQueryDataDelegate_2n callback)
            {
                SDK.Pub.SqlQueryFunc func = NewQuery(sql);
                AddQueryDataFunc_MultiReply(stage, func, callback);
            }
        }

        /// <summary>
        /// A caller's sub-flow of actions.
        /// </summary>
        private class ActionFlow : SubFlow_BatchDealActionMultiStage
        {
            private readonly Action<ActionFlow> prepare;

            /// <summary>
            /// The flag decides whether the actions of one stage run in parallel. The ordering test
            /// runs both settings.
            /// </summary>
            public ActionFlow(IFlowContext context, bool parallel, Action<ActionFlow> prepare) : base(context, TestInfo)
            {
                this.prepare = prepare;
                ParallelFuncActionInSameStage = parallel;
            }

            protected override void PrepareFuncList()
            {
                prepare(this);
            }

            public void Action(int stage, Action<int> action)
            {
                AddFuncAction(stage, action);
            }
        }

        private static TestBackend CreateBackend()
        {
            // The log table records the stage and item each step wrote, so later stages and
            // assertions can read what earlier ones did.
            return new TestBackend(("hs_user", "create table log (stage, item);"));
        }

        [Fact]
        public void FuncMultiStage_RunsActionsCallsAndFollowUpCallsStageByStage()
        {
            using (TestBackend backend = CreateBackend())
            {
                FlowContext context = backend.CreateFlow();
                // Stays null unless stage 3 runs. The equality assertion therefore also proves
                // stage 3 ran.
                List<string> seenInStage3 = null;
                var flow = new FuncFlow(context, false, f =>
                {
                    f.Action(1, stage => backend.Query(1, "insert into log values (1, 'action')"));
                    f.Call(1, "insert into log values (1, 'call')");
                    // Stage 2 reads both stage-1 rows in item order ("action", "call") and returns
                    // one follow-up insert per row.
                    f.Query(2, "select item from log where stage = 1 order by item", (func, args) =>
                    {
                        var followUps = new List<T2FuncBase>();
                        for (IUnPacker rows = func.RecvUnpacker; !rows.IsEOF; rows.Next())
                        {
                            followUps.Add(FuncFlow.NewQuery("insert into log values (2, 'after " + rows.GetStr("item") + "')"));
                        }
                        return followUps;
                    });
                    // Stage 3 sees the follow-ups' "after action" and "after call" rows only if
                    // both follow-ups completed before it started.
                    f.Action(3, stage => seenInStage3 = backend.Query(1, "select item from log where stage = 2 order by item"));
                });
                // Before Start the formatted data holds the initial text, as nothing has been
                // counted yet.
                Assert.Equal("无数据", flow.CustomFormattedData);

                flow.Start();

                Assert.Equal(FlowStatus.Finished, flow.Status);
                Assert.Equal(new[] { "after action", "after call" }, seenInStage3);
                Assert.Equal(1.0, flow.Progress);
                // The count is 4 for the two stage-1 items, the query and the stage-3 action. The
                // two follow-up calls are not added to the total.
                Assert.Equal("批次4/4", flow.CustomFormattedData);
                Assert.Contains("\"TotalCount\":4", flow.CustomData);
            }
        }

        [Fact]
        public void FuncMultiStage_ThreadLimitRunsOneCallAtATime()
        {
            using (TestBackend backend = CreateBackend())
            {
                FlowContext context = backend.CreateFlow();
                // The limit is set on the flow context and the FuncFlow turns the flag on. With
                // both set, at most one call is expected to be active at a time.
                context.SubFlowInsideMaxThreadNum = 1;
                var flow = new FuncFlow(context, true, f =>
                {
                    for (int i = 0; i < 6; i++)
                    {
                        f.CallCounted(1, "insert into log values (1, 'call')");
                    }
                });

                flow.Start();

                Assert.Equal(FlowStatus.Finished, flow.Status);
                // A reply never saw a second call active, yet all 6 inserts still ran.
                Assert.Equal(1, flow.MaxActiveCount);
                Assert.Equal(6, backend.Query(1, "select item from log").Count);
            }
        }

        [Fact]
        public void FuncMultiStage_ErrorCodeStopsLaterStagesAndMinus65Cancels()
        {
            using (TestBackend backend = CreateBackend())
            {
                FlowContext context = backend.CreateFlow();
                bool laterStageRan = false;
                var failing = new FuncFlow(context, false, f =>
                {
                    // The missing table makes the call fail with a nonzero code, and no forced
                    // code is needed.
                    f.Call(1, "select * from no_such_table");
                    f.Action(2, stage => laterStageRan = true);
                });
                failing.Start();
                Assert.Equal(FlowStatus.Error, failing.Status);
                // The stage-2 action never ran after the failure in stage 1.
                Assert.False(laterStageRan);

                var canceled = new FuncFlow(context, false, f =>
                {
                    // The query succeeds, but the reply forces -65. laterStageRan is still false
                    // from the first flow, so the next assertion tests this flow alone.
                    f.Call(1, "select 1", -65);
                    f.Action(2, stage => laterStageRan = true);
                });
                canceled.Start();
                // -65 leads to Canceling rather than Error, and later stages still do not run.
                Assert.Equal(FlowStatus.Canceling, canceled.Status);
                Assert.False(laterStageRan);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ActionMultiStage_RunsStagesInAscendingOrder(bool parallel)
        {
            using (TestBackend backend = CreateBackend())
            {
                var order = new ConcurrentQueue<int>();
                var flow = new ActionFlow(backend.CreateFlow(), parallel, f =>
                {
                    // Stage 2 is added first, yet its action runs last. Stages run in ascending
                    // number, not in the order they were added.
                    f.Action(2, stage => order.Enqueue(stage));
                    f.Action(1, stage => order.Enqueue(stage));
                    f.Action(1, stage => order.Enqueue(stage));
                    f.Action(1, stage => order.Enqueue(stage));
                });

                flow.Start();

                Assert.Equal(FlowStatus.Finished, flow.Status);
                // Every stage-1 action enqueues 1, so the expected order holds even when they run
                // in parallel and finish in any order.
                Assert.Equal(new[] { 1, 1, 1, 2 }, order.ToArray());
                Assert.Equal(1.0, flow.Progress);
                Assert.Equal("批次4/4", flow.CustomFormattedData);
            }
        }

        [Fact]
        public void ActionMultiStage_ThrowingActionStopsLaterStages()
        {
            using (TestBackend backend = CreateBackend())
            {
                var ran = new List<string>();
                var flow = new ActionFlow(backend.CreateFlow(), false, f =>
                {
                    // The throwing action comes first in a serial stage.
                    f.Action(1, stage => { throw new InvalidOperationException("broken"); });
                    f.Action(1, stage => ran.Add("same stage"));
                    f.Action(2, stage => ran.Add("later stage"));
                });

                flow.Start();

                Assert.Equal(FlowStatus.Error, flow.Status);
                // Neither the other stage-1 action nor stage 2 runs after the throw.
                Assert.Empty(ran);
                // Progress stays 0.0: the failed stage adds nothing, although one action was
                // attempted.
                Assert.Equal(0.0, flow.Progress);
                Assert.Contains(backend.Logs, log => log.Content.Contains("broken"));
            }
        }

        private static SubFlow_UFTDataToDB CreateUFTDataToDB(FlowContext context, params string[] tables)
        {
            // The sub-flow's parameter is a JSON object whose TableList array names the tables to
            // copy.
            return new SubFlow_UFTDataToDB(context, new SubFlowInfo { SubFlowId = "UFTDataToDB", Param = context.JsonContext.Serialize(new { TableList = tables }) });
        }

        [Fact]
        public void UFTDataToDB_ClearsAndWritesWholeTablesAndChecksRowCounts()
        {
            // The uft database holds the rows the sub-flow reads, and hs_settarg holds the target
            // tables. The target settdict replaces rows on a duplicate code, so the two source
            // rows with code 'a' leave one row.
            using (var backend = new TestBackend(
                ("hs_settarg", @"create table settfundjour (fund_account, amount); insert into settfundjour values ('old', 1);
                                 create table settdict (code primary key on conflict replace, name);"),
                ("uft", @"create table settfundjour (fund_account, amount); insert into settfundjour values ('90000001', 5), ('90000002', 6);
                          create table settdict (code, name); insert into settdict values ('a', 'first'), ('a', 'second');")))
            {
                SubFlow_UFTDataToDB flow = CreateUFTDataToDB(backend.CreateFlow(), "settfundjour", "settdict");

                flow.Start();

                Assert.Equal(FlowStatus.Finished, flow.Status);
                // The 'old' row is gone and exactly the two source rows remain, so the whole table
                // was cleared before the write.
                Assert.Equal(new[] { "90000001", "90000002" }, backend.Query(71, "select fund_account from settfundjour order by 1"));
                Assert.Equal("批次4/4", flow.CustomFormattedData);
                // Two memory rows of settdict became one database row.
                Assert.Single(backend.Logs, log => log.Level == LogRank.Warn && log.Content.Contains("内存记录数"));
                // The only warning names settdict, so the settfundjour counts matched.
                Assert.Contains("settdict", backend.Logs.Single(log => log.Level == LogRank.Warn).Content);
            }
        }

        [Fact]
        public void UFTDataToDB_PreserveModeClearsOnlyTheKeptAccounts()
        {
            using (var backend = new TestBackend(
                ("hs_asset", TestBackend.Accounts),
                ("hs_settarg", "create table settsecuclear (fund_account, amount); insert into settsecuclear values ('90000001', 1), ('90000002', 2);"),
                ("uft", "create table settsecuclear (fund_account, amount); insert into settsecuclear values ('90000001', 10);")))
            {
                // Preserve mode keeps only fund account 90000001, through a script that selects
                // just that account.
                FlowContext context = backend.CreateFlow("{\"OnlyIncludeTable\": [{\"Table\": \"select fund_account from hs_asset.fundaccount where fund_account = '90000001'\"}]}");
                SubFlow_UFTDataToDB flow = CreateUFTDataToDB(context, "settsecuclear");

                flow.Start();

                Assert.Equal(FlowStatus.Finished, flow.Status);
                // 90000001's old row was replaced by the source amount 10. 90000002, not kept,
                // still has its old amount 2, so only the kept account's rows were cleared.
                Assert.Equal(new[] { "90000001:10", "90000002:2" }, backend.Query(71, "select fund_account || ':' || amount from settsecuclear order by 1"));
                flow.Dispose();
            }
        }
    }
}
