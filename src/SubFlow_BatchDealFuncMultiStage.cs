/*
 * Runs a sub-flow's work as numbered stages, in ascending order. A subclass's PrepareFuncList
 * registers plain actions and asynchronous T2 functions against stage numbers. StartInternal then
 * visits stages 0 to maxStage: it runs a stage's actions first, then dispatches its functions and
 * polls until that stage's FuncDealInfo reports as many finished calls as it holds. The reply and
 * expiry callbacks find their stage through the function's CustomData and update both that stage's
 * counters and the shared SubFlowThreadInfo, which Progress and the custom data properties report.
 * A query-type function's reply can add follow-up functions to its own stage, which raises that
 * stage's total so the wait covers them too. An Error or Canceling status stops later stages from
 * running.
 */
using System;
using System.Text;
using System.Runtime.Serialization;
using JalviRel.Flow;
using JalviRel.Net.T2;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;

namespace JalviRel.Module.Pub.Sys
{
    /// <summary>
    /// [不同批次可并发]批量处理多个阶段功能的子流程
    /// </summary>
    [DataContract]
    public abstract class SubFlow_BatchDealFuncMultiStage : SubFlowBase
    {
        /// <summary>
        /// Set under lock(this) by ClearRef and ClearInternalData; once true, every Add* method
        /// returns without registering anything.
        /// </summary>
        private Boolean disposed;
        /// <summary>
        /// Indexed directly by stage number; a slot stays null until EnsureDealInfo fills it and
        /// holds the T2 functions queued for that stage.
        /// </summary>
        private FuncDealInfo[] funcDealInfoList;
        /// <summary>
        /// Per-stage actions that StartInternal runs before dispatching that stage's functions, in
        /// the order they were added.
        /// </summary>
        private List<IBatchDealAction>[] funcDealInfoPrepareActionList;
        /// <summary>
        /// Highest stage index registered so far. Each Add* method raises it under the lock, so
        /// every non-null slot in either array sits at or below it, and the loops only scan up to
        /// it.
        /// </summary>
        private volatile Int32 maxStage;

        /// <summary>
        /// Counters shared by all stages and updated from reply threads: total, active and finished
        /// function calls. Progress, CustomData and CustomFormattedData read them. Dispose sets
        /// this field to null.
        /// </summary>
        private SubFlowThreadInfo _threadInfo;

        /// <summary>
        /// 最大阶段数
        /// </summary>
        public const Int32 MaxStageNum = 65535;

        /// <summary>
        /// 步骤一：准备功能列表以及批次序号，使用 AddFuncAction 或 AddFunc 方法来添加功能阶段实例
        /// </summary>
        protected abstract void PrepareFuncList();


        /// <summary>
        /// 外部调用该方法
        /// </summary>
        [DataMember]
        public override Double Progress
        {
            // Ratio of finished to total calls across all stages so far. For example, 3 of 12
            // gives 0.25. Totals grow stage by stage, so the value can drop: 5/5 gives 1.0, then a
            // next stage of 5 gives 5/10 = 0.5. With a total of zero, it is 1.0 only once Finished
            // and 0 otherwise.
            get
            {
                if (_threadInfo.TotalCount > 0)
                {
                    return _threadInfo.FinishedCount * 1.0 / _threadInfo.TotalCount;
                }
                else
                {
                    if (Status == FlowStatus.Finished && _threadInfo.TotalCount == 0)
                    {
                        return 1.0;
                    }
                    return 0;
                }
            }
        }

        [DataMember]
        public override String CustomData
        {
            get
            {
                // Serializes the whole counter object with the flow context's JSON serializer.
                return FlowContext.JsonContext.Serialize(_threadInfo);
            }
        }

        [DataMember]
        public override String CustomFormattedData
        {
            // The numbers are function calls summed over the stages reached so far, not stage
            // numbers. For example, 3 of 12 finished calls shows as 批次3/12.
            get
            {
                StringBuilder result = new StringBuilder();
                if (IsEmptyDealData)
                {
                    result.Append("无数据");
                }
                else
                {
                    result.Append("批次");
                    result.Append(_threadInfo.FinishedCount);
                    result.Append('/');
                    result.Append(_threadInfo.TotalCount);
                }
                return result.ToString();
            }
        }

        /// <summary>
        /// 外部不需要调用此属性，拿到进度信息数据缓存对象
        /// </summary>
        [Obsolete("外部不需要调用此属性")]
        public SubFlowThreadInfo ThreadInfo { get { return _threadInfo; } }

        /// <summary>
        /// 是否显示阶段日志，默认 false
        /// </summary>
        [DataMember]
        public Boolean ShowStageLog { get; protected set; }

        /// <summary>
        /// 同阶段可以并行功能动作，默认 false
        /// </summary>
        [DataMember]
        public Boolean ParallelFuncActionInSameStage { get; protected set; }

        /// <summary>
        /// 使用子流程内部最大线程数控制模式，默认 false
        /// </summary>
        public Boolean UseSubFlowInsideMaxThreadNum { get; protected set; }

        /// <summary>
        /// 流程内部没有数据进行处理
        /// </summary>
        protected Boolean IsEmptyDealData
        {
            get
            {
                // Also true before the flow starts, because the total is still zero then; while
                // Running it is always false.
                return Status != FlowStatus.Running && _threadInfo.TotalCount == 0;
            }
        }

        /// <summary>
        /// Both arrays get MaxStageNum + 1 = 65536 slots, so any stage from 0 to 65535 can be used
        /// directly as an index.
        /// </summary>
        public SubFlow_BatchDealFuncMultiStage(IFlowContext context, ISubFlowInfo subFlowInfo) : base(context, subFlowInfo)
        {
            _threadInfo = new SubFlowThreadInfo();
            funcDealInfoList = new FuncDealInfo[MaxStageNum + 1];
            funcDealInfoPrepareActionList = new List<IBatchDealAction>[MaxStageNum + 1];
            maxStage = 0;
            ShowStageLog = false;
            ParallelFuncActionInSameStage = false;
            UseSubFlowInsideMaxThreadNum = false;
        }

        /// <summary>
        /// The clearing runs inside try so base.Dispose still runs if clearing throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                ClearInternalData();
                _threadInfo = null;
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// 清除对外部对象的引用
        /// </summary>
        public override void ClearRef()
        {
            // Takes the same lock as the Add* methods, so a registration cannot interleave with
            // the clearing.
            lock(this)
            {
                // trigger action clear ref
                if (funcDealInfoPrepareActionList != null)
                {
                    // Scanning up to maxStage inclusive reaches every filled slot, because each
                    // add raises maxStage to its stage.
                    for (Int32 idx = 0; idx <= maxStage; idx++)
                    {
                        if (funcDealInfoPrepareActionList[idx] != null)
                        {
                            // Empties the list before dropping the reference to it.
                            funcDealInfoPrepareActionList[idx].Clear();
                            funcDealInfoPrepareActionList[idx] = null;
                        }
                    }

                    funcDealInfoPrepareActionList = null;
                }

                if (funcDealInfoList != null)
                {
                    for (Int32 idx = 0; idx <= maxStage; idx++)
                    {
                        if (funcDealInfoList[idx] != null)
                        {
                            funcDealInfoList[idx] = null;
                        }
                    }

                    funcDealInfoList = null;
                }

                // After this reset and the disposed flag, Add* calls return without effect and
                // StartInternal has nothing to scan.
                maxStage = 0;
                disposed = true;
            }

            // Called after the lock is released.
            base.ClearRef();
        }

        /// <summary>
        /// 清理内部使用到的数据
        /// </summary>
        private void ClearInternalData()
        {
            // Same clearing as ClearRef, but without calling base.ClearRef; Dispose uses this one.
            lock (this)
            {
                // trigger action clear ref
                if (funcDealInfoPrepareActionList != null)
                {
                    for (Int32 idx = 0; idx <= maxStage; idx++)
                    {
                        if (funcDealInfoPrepareActionList[idx] != null)
                        {
                            funcDealInfoPrepareActionList[idx].Clear();
                            funcDealInfoPrepareActionList[idx] = null;
                        }
                    }

                    funcDealInfoPrepareActionList = null;
                }

                if (funcDealInfoList != null)
                {
                    for (Int32 idx = 0; idx <= maxStage; idx++)
                    {
                        if (funcDealInfoList[idx] != null)
                        {
                            funcDealInfoList[idx] = null;
                        }
                    }

                    funcDealInfoList = null;
                }

                maxStage = 0;
                disposed = true;
            }
        }

        /// <summary>
        /// 执行错误时调用
        /// </summary>
        protected void RaiseError()
        {
            // Moves any other status, including Canceling, to Error; if the status is already
            // Error, it is not assigned again.
            if (Status != FlowStatus.Error)
            {
                Status = FlowStatus.Error;
            }
        }

        #region DealFuncInfo Manage块

        /// <summary>
        /// Called only under lock(this). A stage that has only actions still gets an empty
        /// FuncDealInfo; StartInternal skips it because its collection count is 0.
        /// </summary>
        private void EnsureDealInfo(Int32 stage)
        {
            if (funcDealInfoList[stage] == null)
            {
                funcDealInfoList[stage] = new FuncDealInfo();
            }
        }

        /// <summary>
        /// Creates the stage's action list on first use; called only under lock(this).
        /// </summary>
        private ICollection<IBatchDealAction> GetFuncActionList(Int32 stage)
        {
            if (funcDealInfoPrepareActionList[stage] == null)
            {
                funcDealInfoPrepareActionList[stage] = new List<IBatchDealAction>();
            }
            return funcDealInfoPrepareActionList[stage];
        }

        /// <summary>
        /// The range is checked before taking the lock. For example, -1 or 65536 throws
        /// ArgumentOutOfRangeException. The action is wrapped with an empty name and runs in
        /// StartInternal before this stage's functions.
        /// </summary>
        protected void AddFuncAction(Int32 stage, Action<Int32> action)
        {
            if (stage < 0 || stage > MaxStageNum) { throw new ArgumentOutOfRangeException("stage"); }

            lock (this)
            {
                if (disposed)
                {
                    return;
                }
                EnsureDealInfo(stage);
                ICollection<IBatchDealAction> funcList = GetFuncActionList(stage);
                funcList.Add(new BatchDealAction(stage, String.Empty, action));
                maxStage = Math.Max(maxStage, stage);
            }
        }

        /// <summary>
        /// Same as the unnamed overload, but keeps the given name on the wrapped action.
        /// </summary>
        protected void AddFuncAction(Int32 stage, String name, Action<Int32> action)
        {
            if (stage < 0 || stage > MaxStageNum) { throw new ArgumentOutOfRangeException("stage"); }

            lock (this)
            {
                if (disposed)
                {
                    return;
                }
                EnsureDealInfo(stage);
                ICollection<IBatchDealAction> funcList = GetFuncActionList(stage);
                funcList.Add(new BatchDealAction(stage, name, action));
                maxStage = Math.Max(maxStage, stage);
            }
        }

        /// <summary>
        /// Arguments are supplied at registration and stored with the action, not read at run time.
        /// The overloads for two to four arguments below follow the same steps.
        /// </summary>
        protected void AddFuncAction<T1>(Int32 stage, String name,
            Action<Int32, T1> action, T1 arg1)
        {
            if (stage < 0 || stage > MaxStageNum) { throw new ArgumentOutOfRangeException("stage"); }

            lock (this)
            {
                if (disposed)
                {
                    return;
                }
                EnsureDealInfo(stage);
                ICollection<IBatchDealAction> funcList = GetFuncActionList(stage);
                funcList.Add(new DealAction<T1>(stage, name, action, arg1));
                maxStage = Math.Max(maxStage, stage);
            }
        }

        protected void AddFuncAction<T1, T2>(Int32 stage, String name,
            Action<Int32, T1, T2> action, T1 arg1, T2 arg2)
        {
            if (stage < 0 || stage > MaxStageNum) { throw new ArgumentOutOfRangeException("stage"); }

            lock (this)
            {
                if (disposed)
                {
                    return;
                }
                EnsureDealInfo(stage);
                ICollection<IBatchDealAction> funcList = GetFuncActionList(stage);
                funcList.Add(new DealAction<T1, T2>(stage, name, action, arg1, arg2));
                maxStage = Math.Max(maxStage, stage);
            }
        }

        protected void AddFuncAction<T1, T2, T3>(Int32 stage, String name,
            Action<Int32, T1, T2, T3> action, T1 arg1, T2 arg2, T3 arg3)
        {
            if (stage < 0 || stage > MaxStageNum) { throw new ArgumentOutOfRangeException("stage"); }

            lock (this)
            {
                if (disposed)
                {
                    return;
                }
                EnsureDealInfo(stage);
                ICollection<IBatchDealAction> funcList = GetFuncActionList(stage);
                funcList.Add(new DealAction<T1, T2, T3>(stage, name, action, arg1, arg2, arg3));
                maxStage = Math.Max(maxStage, stage);
            }
        }

        protected void AddFuncAction<T1, T2, T3, T4>(Int32 stage, String name,
            Action<Int32, T1, T2, T3, T4> action, T1 arg1, T2 arg2, T3 arg3, T4 arg4)
        {
            if (stage < 0 || stage > MaxStageNum) { throw new ArgumentOutOfRangeException("stage"); }

            lock (this)
            {
                if (disposed)
                {
                    return;
                }
                EnsureDealInfo(stage);
                ICollection<IBatchDealAction> funcList = GetFuncActionList(stage);
                funcList.Add(new DealAction<T1, T2, T3, T4>(stage, name, action, arg1, arg2, arg3, arg4));
                maxStage = Math.Max(maxStage, stage);
            }
        }


        /// <summary>
        /// 为避免外部直接调用功能后 功能返回时 没有进度变化，这里再包一下 Reply，再处理
        /// </summary>
        private void SetFuncReply(T2FuncBase func)
        {
            // Installs the common handlers only when the function has neither handler of that
            // kind. In this class, only the common handlers and QueryDataFuncReply raise a stage's
            // finished count. A function with its own Reply or Expired handler must therefore call
            // IncreaseCurrStageFinishedCount, or StartInternal's wait for that stage never ends.
            if (func.FuncReply == null && func.Reply == null)
            {
                func.FuncReply = CommonFuncReply;
            }

            if (func.FuncExpired == null && func.Expired == null)
            {
                func.FuncExpired = CommonFuncExpired;
            }
        }

        /// <summary>
        /// Sets Owner only when it is missing, but always overwrites FlowId and SubFlowId. This
        /// stamping happens outside the lock and before the disposed check, so functions are
        /// stamped even when they end up not being queued.
        /// </summary>
        protected void AddFuncList(Int32 stage, IReadOnlyCollection<T2FuncBase> funcList)
        {
            foreach (T2FuncBase func in funcList)
            {
                if (func.Owner == null)
                {
                    func.Owner = Info;
                }
                func.FlowId = FlowContext.FlowId;
                func.SubFlowId = Info.SubFlowId;
                SetFuncReply(func);
            }

            lock (this)
            {
                if (disposed)
                {
                    return;
                }
                EnsureDealInfo(stage);
                FuncDealInfo item = funcDealInfoList[stage];
                // AddFunc points each function's CustomData at this FuncDealInfo; the callbacks
                // use that link to find the stage's counters.
                item.AddFunc(funcList);
                maxStage = Math.Max(maxStage, stage);
            }
        }

        /// <summary>
        /// Single-function version of AddFuncList, with the same stamping, handler defaults and
        /// disposed check.
        /// </summary>
        protected void AddFunc(Int32 stage, T2FuncBase func)
        {
            if (func.Owner == null)
            {
                func.Owner = Info;
            }
            func.FlowId = FlowContext.FlowId;
            func.SubFlowId = Info.SubFlowId;
            SetFuncReply(func);

            lock (this)
            {
                if (disposed)
                {
                    return;
                }
                EnsureDealInfo(stage);
                FuncDealInfo item = funcDealInfoList[stage];
                item.AddFunc(func);
                maxStage = Math.Max(maxStage, stage);
            }
        }

        [Obsolete("该方法已弃用")]
        protected void AddQueryDataFunc_SingleReply(Int32 stage, T2FuncBase func, DealQueryDataDelegate_1 qryDataCallback)
        {
            // Adapts the older one-argument callback; the reply arguments are dropped.
            AddQueryDataFunc_SingleReply(stage, func, (qryFunc, args) => qryDataCallback(qryFunc));
        }

        /// <summary>
        /// 增加类查询型功能，这类功能自动使用 FuncReply， 该功能的结果（ReplyEventArgs，对应函数定义里面的 Func_N）构造出来的参数集，作为下一个批次的处理数据
        /// 该类添加的功能，第二批功能的单个只能返回一个功能 并且遵循 echo 原则： 即给功能 A 发查询，回来的 ReplyEventArgs 就是要给 功能 A+1
        /// 用 查询 msg 的事件原来发么？（如果是组播事件消息呢？），约定回来的的当前执行功能battch 不支持组播地址 传递，不然没法跟着 这个查询的 功能 stage 走对应的 flowId、subflowId，2个都是必要的，此外还有其他逻辑惟一标志字段，比如Date（int 类型）
        /// </summary>
        /// <param name="stage">阶段号</param>
        /// <param name="func">执行单个功能的查询功能，FlowId 、SubFlowId 会自动设置，所以 这里构造出来的功能 不传也无所谓</param>
        protected void AddQueryDataFunc_SingleReply(Int32 stage, T2FuncBase func,
            DealQueryDataDelegate_1n qryDataCallback)
        {
            // Unlike AddFunc, this overwrites FuncReply unconditionally, so any handler already
            // set on the function is replaced.
            if (func.Owner == null)
            {
                func.Owner = Info;
            }
            func.FlowId = FlowContext.FlowId;
            func.SubFlowId = Info.SubFlowId;
            func.FuncReply = (s, e) =>
            {
                // Turns a single follow-up into a one-item list; a null callback or a null result
                // yields null, which QueryDataFuncReply treats as no follow-up work.
                DealQueryDataDelegate_2n qryDataCallback_multi = (qryFunc, args) =>
                {
                    if (qryDataCallback != null)
                    {
                        T2FuncBase newFunc = qryDataCallback(qryFunc, args);
                        if (newFunc != null)
                        {
                            return new List<T2FuncBase> { newFunc };
                        }
                    }
                    return null;
                };
                QueryDataFuncReply(s, e, qryDataCallback_multi);
            };
            // Expiry goes through the common path, which sets Error and still counts the call as
            // finished.
            func.FuncExpired = CommonFuncExpired;

            lock (this)
            {
                if (disposed)
                {
                    return;
                }
                EnsureDealInfo(stage);
                FuncDealInfo item = funcDealInfoList[stage];
                item.AddFunc(func);
                maxStage = Math.Max(maxStage, stage);
            }
        }

        [Obsolete("该方法已弃用")]
        protected void AddQueryDataFunc_MultiReply(Int32 stage, T2FuncBase func, DealQueryDataDelegate_2 qryDataCallback)
        {
            // Adapts the older one-argument callback to the two-argument form.
            AddQueryDataFunc_MultiReply(stage, func, (qryFunc, args) => qryDataCallback(qryFunc));
        }

        /// <summary>
        /// 增加类查询型功能，这类功能自动使用 FuncReply， 该功能的结果（ReplyEventArgs，对应函数定义里面的 Func_N）构造出来的参数集，作为下一个批次的处理数据
        /// 该类添加的功能，第二批功能的单个只能返回多个功能 并且遵循 echo 原则： 即给功能 A 发查询，回来的 ReplyEventArgs 就是要给 功能 A+1
        /// 用 查询 msg 的事件原来发么？（如果是组播事件消息呢？），约定回来的的当前执行功能battch 不支持组播地址 传递，不然没法跟着 这个查询的 功能 stage 走对应的 flowId、subflowId，2个都是必要的，此外还有其他逻辑惟一标志字段，比如Date（int 类型）
        /// </summary>
        /// <param name="stage">阶段号</param>
        /// <param name="func">执行单个功能的查询功能，FlowId 、SubFlowId 会自动设置，所以 这里构造出来的功能 不传也无所谓</param>
        protected void AddQueryDataFunc_MultiReply(Int32 stage, T2FuncBase func,
            DealQueryDataDelegate_2n qryDataCallback)
        {
            // Same as the single-reply variant, except the callback may return any number of
            // follow-up functions for this stage.
            if (func.Owner == null)
            {
                func.Owner = Info;
            }
            func.FlowId = FlowContext.FlowId;
            func.SubFlowId = Info.SubFlowId;
            func.FuncReply = (s, e) =>
            {
                QueryDataFuncReply(s, e, qryDataCallback);
            };
            func.FuncExpired = CommonFuncExpired;

            lock (this)
            {
                if (disposed)
                {
                    return;
                }
                EnsureDealInfo(stage);
                FuncDealInfo item = funcDealInfoList[stage];
                item.AddFunc(func);
                maxStage = Math.Max(maxStage, stage);
            }
        }
        #endregion

        protected override void StartInternal()
        {
            #region 步骤一：准备批量功能列表实例
            // Runs on the calling thread before anything is dispatched. If it leaves the status at
            // Error, the method returns at once and StartFinished is not called.
            PrepareFuncList();
            if (Status == FlowStatus.Error)
            {
                return;
            }
            #endregion

            // Counts only stages that actually dispatch functions and is used just for log
            // numbering. For example, functions in stages 0 and 5 are logged as 第[1] and 第[2].
            Int32 stage = 0;
            FuncDealInfo item = null;
            // Read once per run and used only in throttled mode.
            Int32 maxThreadNum = FlowContext.SubFlowInsideMaxThreadNum;

            #region 步骤二：按批次处理分发批处理功能到具体功能实现
            // Stages run strictly in index order. Stage N+1 starts only after every call of stage
            // N, including follow-ups, has finished.
            for (Int32 stageIdx = 0; stageIdx <= maxStage; stageIdx++)
            {
                #region 阶段方法调度
                if (funcDealInfoPrepareActionList[stageIdx] != null)
                {
                    List<IBatchDealAction> actionList = funcDealInfoPrepareActionList[stageIdx];
                    // Runs the actions in order on this thread. The first action that throws, or
                    // that leaves the status at Error, stops the remaining actions of the stage.
                    if (!ParallelFuncActionInSameStage || actionList.Count <= 1)
                    {
                        foreach (IBatchDealAction action in actionList)
                        {
                            try
                            {
                                action.Invoke();
                            }
                            catch (Exception ex)
                            {
                                WriteLog(ex);
                                Status = FlowStatus.Error;
                            }

                            if (Status == FlowStatus.Error)
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Each action runs on its own task, so the actions of one stage must
                        // tolerate running concurrently. All tasks are awaited, even when some
                        // fail.
                        List<Task> tasks = new List<Task>();
                        foreach (IBatchDealAction action in actionList)
                        {
                            tasks.Add(Task.Factory.StartNew(obj =>
                            {
                                IBatchDealAction act = obj as IBatchDealAction;
                                act.Invoke();
                            }, action));
                        }

                        try
                        {
                            Task.WaitAll(tasks.ToArray());
                        }
                        catch (AggregateException ex)
                        {
                            // Every inner exception is logged and marked handled, so nothing is
                            // rethrown; the stage then ends in Error.
                            ex.Handle(e =>
                            {
                                WriteLog(e);
                                return true;
                            });
                            Status = FlowStatus.Error;
                        }

                        if (Status == FlowStatus.Error)
                        {
                            break;
                        }
                    }
                }
                #endregion

                // Catches an Error set by an action in either path; this stage's functions are
                // then not dispatched.
                if (Status == FlowStatus.Error)
                {
                    break;
                }

                #region 功能方法调度
                item = funcDealInfoList[stageIdx];
                if (item != null && item.FuncCollection.Count > 0)
                {
                    // Adds only the functions queued before dispatch. Follow-ups created by query
                    // replies are added to the total in QueryDataFuncReply.
                    _threadInfo.IncrementTotalCount(item.FuncCollection.Count);

                    stage++;
                    if (ShowStageLog)
                    {
                        WriteLog(50, 3, "StartInternal", Info.Caption + " 第[" + stage + "]批功能执行开始...", null);
                    }

                    // Throttled mode: dispatches while ActiveCount is below the limit, and
                    // otherwise sleeps 1 ms and checks again; reply and expiry callbacks lower
                    // ActiveCount. For example, with a limit of 4 and 10 queued calls, 4 start and
                    // the fifth waits until a reply brings the count to 3.
                    if (UseSubFlowInsideMaxThreadNum)
                    {
                        T2FuncBase func = null;
                        while (item.HaveFunc)
                        {
                            if (_threadInfo.ActiveCount < maxThreadNum)
                            {
                                if (item.PopFunc(out func))
                                {
                                    _threadInfo.IncrementActiveCount();
                                    func.AsynExecute(FlowContext.T2Context, FlowContext.PubInfo);
                                }
                            }
                            else
                            {
                                Thread.Sleep(1);
                            }
                        }
                    }
                    else
                    {
                        T2FuncBase func = null;
                        // Unthrottled mode: dequeues and starts every queued function at once.
                        // ActiveCount is raised before each start so a fast reply cannot decrement
                        // it first.
                        while (item.PopFunc(out func))
                        {
                            _threadInfo.IncrementActiveCount();
                            func.AsynExecute(FlowContext.T2Context, FlowContext.PubInfo);
                        }
                    }

                    // Polls every 10 ms. TotalCount can grow during the wait: a query that returns
                    // 3 follow-ups raises the stage total from 1 to 4, and the loop waits for all
                    // 4.
                    while (item.FinishedCount < item.TotalCount)
                    {
                        Thread.Sleep(10);
                    }

                    if (ShowStageLog)
                    {
                        WriteLog(50, 3, "StartInternal", Info.Caption + " 第[" + stage + "]批功能执行结束！", null);
                    }

                    // An error or a cancel reported by any call of this stage stops the flow after
                    // the whole stage has finished, so no call is left running.
                    if (Status == FlowStatus.Error || Status == FlowStatus.Canceling)
                    {
                        break;
                    }
                }
                #endregion
            }
            #endregion

            // Also runs when the loop stopped early on Error or Canceling.
            StartFinished();
        }

        /// <summary>
        /// Hook for subclasses, run after the stage loop; empty by default.
        /// </summary>
        protected virtual void StartFinished()
        {

        }

        public override void Stop()
        {
            // Stopping a running batch is not supported; this always throws.
            throw new NotSupportedException();
        }

        /// <summary>
        /// 增加当前阶段已执行完毕的功能数
        /// </summary>
        protected void IncreaseCurrStageFinishedCount(T2FuncBase func)
        {
            // Depends on CustomData having been set by FuncDealInfo.AddFunc or QueryDataFuncReply.
            // The reply and expiry handlers set CustomData to null after calling this.
            FuncDealInfo result = func.CustomData as FuncDealInfo;
            result.IncreaseFinishedCount();
        }

        [Obsolete("该方法已弃用")]
        protected void CommonFuncReply(Object sender, EventArgs e)
        {
            // Same handling as the overload taking T2FunctionReplyEventArgs.
            T2FuncBase func = sender as T2FuncBase;
            if (func.ReturnCode != 0)
            {
                if (func.ReturnCode == -65)
                {
                    if (Status != FlowStatus.Error && Status != FlowStatus.Canceling)
                    {
                        Status = FlowStatus.Canceling;
                    }
                }
                else
                {
                    RaiseError();
                }
            }
            IncreaseCurrStageFinishedCount(func);
            _threadInfo.DecrementActiveCount();
            _threadInfo.IncrementFinishedCount();
            func.CustomData = null;
        }

        protected void CommonFuncReply(Object sender, T2FunctionReplyEventArgs e)
        {
            T2FuncBase func = sender as T2FuncBase;
            // A nonzero return code of -65 moves the status to Canceling unless it is already
            // Error or Canceling; any other nonzero code sets Error.
            if (func.ReturnCode != 0)
            {
                if (func.ReturnCode == -65)
                {
                    if (Status != FlowStatus.Error && Status != FlowStatus.Canceling)
                    {
                        Status = FlowStatus.Canceling;
                    }
                }
                else
                {
                    RaiseError();
                }
            }
            // Counting happens whatever the return code, so a failed call still lets the stage's
            // wait end. ActiveCount is lowered here, which frees a slot in throttled mode.
            IncreaseCurrStageFinishedCount(func);
            _threadInfo.DecrementActiveCount();
            _threadInfo.IncrementFinishedCount();
            func.CustomData = null;
        }

        [Obsolete("该方法已弃用")]
        protected void CommonFuncExpired(Object sender, EventArgs e)
        {
            // Same handling as the overload taking T2FunctionExpiredEventArgs.
            T2FuncBase func = sender as T2FuncBase;
            RaiseError();
            IncreaseCurrStageFinishedCount(func);
            _threadInfo.DecrementActiveCount();
            _threadInfo.IncrementFinishedCount();
            func.CustomData = null;
        }

        protected void CommonFuncExpired(Object sender, T2FunctionExpiredEventArgs e)
        {
            T2FuncBase func = sender as T2FuncBase;
            // An expired call always sets Error, but it is still counted as finished so the stage
            // can complete.
            RaiseError();
            IncreaseCurrStageFinishedCount(func);
            _threadInfo.DecrementActiveCount();
            _threadInfo.IncrementFinishedCount();
            func.CustomData = null;
        }

        /// <summary>
        /// Reply path for query-type functions, where a successful reply can create more work for
        /// the same stage.
        /// </summary>
        private void QueryDataFuncReply(Object sender, T2FunctionReplyEventArgs args, DealQueryDataDelegate_2n qryDataCallback)
        {
            T2FuncBase func = sender as T2FuncBase;
            FuncDealInfo item = func.CustomData as FuncDealInfo;
            if (func.ReturnCode == 0)
            {
                if (qryDataCallback != null)
                {
                    IReadOnlyCollection<T2FuncBase> funcList = null;
                    try
                    {
                        // If the callback throws, the error is logged and funcList stays null, so
                        // no follow-ups are dispatched. The query itself is still counted as
                        // finished below.
                        funcList = qryDataCallback(func, args);
                    }
                    catch (Exception ex)
                    {
                        WriteLog(ex);
                        RaiseError();
                    }

                    #region 执行功能添加及管理
                    if (funcList != null && funcList.Count > 0)
                    {
                        // Both totals are raised before any follow-up starts and before this query
                        // counts itself finished. The stage's finished count therefore cannot
                        // reach its total while follow-ups are still pending.
                        item.IncreaseTotalCount(funcList.Count);
                        _threadInfo.IncrementTotalCount(funcList.Count);
                        foreach (T2FuncBase itemFunc in funcList)
                        {
                            // A null entry counts as finished immediately. For example, [f1, null,
                            // f2] raises the total by 3, counts one finished at once and
                            // dispatches f1 and f2.
                            if (itemFunc != null)
                            {
                                _threadInfo.IncrementActiveCount();
                                itemFunc.FlowId = FlowContext.FlowId;
                                itemFunc.SubFlowId = Info.SubFlowId;
                                // Each follow-up joins the same stage counters and gets the common
                                // handlers unless it already has its own.
                                itemFunc.CustomData = item;
                                SetFuncReply(itemFunc);
                                itemFunc.AsynExecute(FlowContext.T2Context, FlowContext.PubInfo);
                            }
                            else
                            {
                                item.IncreaseFinishedCount();
                                _threadInfo.IncrementFinishedCount();
                            }
                        }
                    }
                    #endregion
                }
            }
            else
            {
                if (func.ReturnCode == -65)
                {
                    if (Status != FlowStatus.Error && Status != FlowStatus.Canceling)
                    {
                        Status = FlowStatus.Canceling;
                    }
                }
                else
                {
                    RaiseError();
                }
            }
            // The query's own completion is counted last, after any follow-ups have been added to
            // the totals.
            item.IncreaseFinishedCount();
            _threadInfo.DecrementActiveCount();
            _threadInfo.IncrementFinishedCount();
            func.CustomData = null;
        }

        #region 内部数据结构定义

        private class ActionData
        {
            public Action<Int32> DealFunc { get; set; }
        }

        /// <summary>
        /// Per-stage state: a queue of functions not yet dispatched, plus two counters. The total
        /// includes every function ever added, including follow-ups, and the finished count rises
        /// with each completion. Dequeuing shrinks the queue but never changes either counter.
        /// </summary>
        public class FuncDealInfo
        {
            /// <summary>
            /// Written through Interlocked from reply threads; the volatile fields let
            /// StartInternal's polling loop see fresh values.
            /// </summary>
            private volatile Int32 totalCount;
            private volatile Int32 finishedCount;
            private ConcurrentQueue<T2FuncBase> funcQueue;

            /// <summary>
            /// Reflects only the functions still waiting in the queue; calls already running are
            /// not included.
            /// </summary>
            public Boolean HaveFunc { get { return funcQueue.Count > 0; } }

            /// <summary>
            /// Exposes the live queue itself, so Count is the number still waiting. StartInternal
            /// reads it before dispatching anything.
            /// </summary>
            public IReadOnlyCollection<T2FuncBase> FuncCollection { get { return funcQueue; } }

            public Int32 TotalCount { get { return this.totalCount; } }

            public Int32 FinishedCount { get { return this.finishedCount; } }

            public FuncDealInfo()
            {
                this.totalCount = 0;
                this.finishedCount = 0;
                this.funcQueue = new ConcurrentQueue<T2FuncBase>();
            }

            public void AddFunc(T2FuncBase func)
            {
                // Links the function to this stage's counters for the reply and expiry callbacks.
                func.CustomData = this;
                funcQueue.Enqueue(func);
                Interlocked.Increment(ref totalCount);
            }

            public void AddFunc(IReadOnlyCollection<T2FuncBase> funcList)
            {
                foreach (T2FuncBase item in funcList)
                {
                    item.CustomData = this;
                    funcQueue.Enqueue(item);
                }
                // The total is raised once for the whole list, after all items have been enqueued.
                Interlocked.Add(ref totalCount, funcList.Count);
            }

            public Boolean PopFunc(out T2FuncBase func)
            {
                // Returns false once the queue is empty, which ends the dispatch loops in
                // StartInternal.
                return funcQueue.TryDequeue(out func);
            }

            public void IncreaseTotalCount()
            {
                // Raises the total by one without queuing anything, for work that is counted but
                // not dispatched from this queue.
                Interlocked.Increment(ref totalCount);
            }

            public void IncreaseTotalCount(Int32 count)
            {
                Interlocked.Add(ref totalCount, count);
            }

            public void IncreaseFinishedCount()
            {
                // Called once per completed call by the reply and expiry callbacks, and once for
                // each null follow-up entry.
                Interlocked.Increment(ref finishedCount);
            }
        }
        #endregion
    }
}
