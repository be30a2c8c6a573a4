/*
 * Base for a subflow that registers work as actions grouped by stage number and runs the stages in
 * ascending order. A subclass registers actions in PrepareFuncList through the AddFuncAction
 * overloads, and each registration adds one to the shared TotalCount. StartInternal calls
 * StartBefore and then PrepareFuncList. It then runs each stage, either one action after another
 * or all at once as tasks, and adds one to FinishedCount after each action that succeeds. The
 * first stage that ends in Error stops the run, and StartFinished is called afterwards. Progress,
 * CustomData and CustomFormattedData all report from the same counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;

using JalviRel.Flow;
using System.Threading.Tasks;

namespace JalviRel.Module.Pub.Sys
{
    /// <summary>
    /// 子流程-多阶段分批处理组件基类
    /// </summary>
    [DataContract]
    public abstract class SubFlow_BatchDealActionMultiStage : SubFlowBase
    {
        /// <summary>
        /// 允许的最大阶段编号
        /// </summary>
        public const int MaxStageNum = ushort.MaxValue;

        /// <summary>
        /// Maps each stage to its actions in registration order. Dispose sets it to null, after
        /// which StartInternal returns before running any stage.
        /// </summary>
        private Dictionary<int, List<IBatchDealAction>> actDic = null;

        private volatile int maxStage;
        /// <summary>
        /// Holds the shared counters. TotalCount rises once per registered action and FinishedCount
        /// once per action that completed without throwing.
        /// </summary>
        private SubFlowThreadInfo _threadInfo = null;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="context"></param>
        /// <param name="subFlowInfo"></param>
        public SubFlow_BatchDealActionMultiStage(IFlowContext context, ISubFlowInfo subFlowInfo)
            : base(context, subFlowInfo)
        {
            this._threadInfo = new SubFlowThreadInfo();
            this.actDic = new Dictionary<int, List<IBatchDealAction>>();
            this.maxStage = 0;
            // Actions in a stage run one after another unless a subclass enables parallel mode
            // through the protected setter.
            this.ParallelFuncActionInSameStage = false;
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // Clearing sits inside try so that base.Dispose still runs if clearing throws.
                ClearInternalData();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        #region 辅助方法
        /// <summary>
        /// 清理内部数据
        /// </summary>
        private void ClearInternalData()
        {
            if (this.actDic != null)
            {
                actDic.Clear();
                actDic = null;
            }
        }
        /// <summary>
        /// 设置错误状态
        /// </summary>
        protected void RaiseError()
        {
            // Subclasses call this, for example inside PrepareFuncList, to stop the batch.
            // StartInternal checks Status after PrepareFuncList and after every action or parallel
            // stage.
            if (this.Status != FlowStatus.Error)
            {
                this.Status = FlowStatus.Error;
            }
        }

        /// <summary>
        /// Adds one to the total for every registered action, so TotalCount equals the number of
        /// actions across all stages.
        /// </summary>
        private void EnsureDealInfo(int stage)
        {
            this._threadInfo.IncrementTotalCount(1);
        }

        /// <summary>
        /// A stage's list is created on first use, so only stages that received an action become
        /// keys. Callers hold the instance lock.
        /// </summary>
        private ICollection<IBatchDealAction> GetFuncActionList(int stage)
        {
            if (!this.actDic.Keys.Contains(stage))
            {
                this.actDic.Add(stage, new List<IBatchDealAction>());
            }
            return this.actDic[stage];
        }
        #endregion

        /// <summary>
        /// 构建阶段待处理功能列表
        /// </summary>
        protected abstract void PrepareFuncList();

        #region 允许外界使用的方法
        /// <summary>
        /// 添加功能动作
        /// </summary>
        /// <param name="stage">阶段</param>
        /// <param name="action">功能动作</param>
        protected void AddFuncAction(int stage, Action<int> action)
        {
            // Stages 0 through 65535 are accepted. For example, -1 or 70000 throws before anything
            // is counted or stored.
            if (stage < 0 || stage > MaxStageNum)
            {
                throw new ArgumentOutOfRangeException("stage");
            }

            // The lock keeps concurrent registrations from corrupting the Dictionary and List, and
            // keeps the count, the list and maxStage updated together.
            lock (this)
            {
                this.EnsureDealInfo(stage);
                ICollection<IBatchDealAction> funcActionList = this.GetFuncActionList(stage);
                // Actions registered without a name get an empty one.
                funcActionList.Add(new BatchDealAction(stage, string.Empty, action));
                this.maxStage = Math.Max(this.maxStage, stage);
            }
        }

        /// <summary>
        /// 添加功能动作
        /// </summary>
        /// <param name="stage">阶段</param>
        /// <param name="action">功能动作</param>
        protected void AddFuncAction(int stage, string name, Action<int> action)
        {
            if (stage < 0 || stage > MaxStageNum)
            {
                throw new ArgumentOutOfRangeException("stage");
            }

            lock (this)
            {
                this.EnsureDealInfo(stage);
                ICollection<IBatchDealAction> funcActionList = this.GetFuncActionList(stage);
                funcActionList.Add(new BatchDealAction(stage, name, action));
                this.maxStage = Math.Max(this.maxStage, stage);
            }
        }

        /// <summary>
        /// These typed overloads apply the same range check and bookkeeping. The extra arguments
        /// are handed to DealAction together with the action when it is registered.
        /// </summary>
        protected void AddFuncAction<T1>(int stage, string name, Action<int, T1> action, T1 arg1)
        {
            if (stage < 0 || stage > MaxStageNum)
            {
                throw new ArgumentOutOfRangeException("stage");
            }

            lock (this)
            {
                this.EnsureDealInfo(stage);
                ICollection<IBatchDealAction> funcActionList = this.GetFuncActionList(stage);
                funcActionList.Add(new DealAction<T1>(stage, name, action, arg1));
                this.maxStage = Math.Max(this.maxStage, stage);
            }
        }

        protected void AddFuncAction<T1, T2>(int stage, string name, Action<int, T1, T2> action, T1 arg1, T2 arg2)
        {
            if (stage < 0 || stage > MaxStageNum)
            {
                throw new ArgumentOutOfRangeException("stage");
            }

            lock (this)
            {
                this.EnsureDealInfo(stage);
                ICollection<IBatchDealAction> funcActionList = this.GetFuncActionList(stage);
                funcActionList.Add(new DealAction<T1, T2>(stage, name, action, arg1, arg2));
                this.maxStage = Math.Max(this.maxStage, stage);
            }
        }

        protected void AddFuncAction<T1, T2, T3>(int stage, string name, Action<int, T1, T2, T3> action, T1 arg1, T2 arg2, T3 arg3)
        {
            if (stage < 0 || stage > MaxStageNum)
            {
                throw new ArgumentOutOfRangeException("stage");
            }

            lock (this)
            {
                this.EnsureDealInfo(stage);
                ICollection<IBatchDealAction> funcActionList = this.GetFuncActionList(stage);
                funcActionList.Add(new DealAction<T1, T2, T3>(stage, name, action, arg1, arg2, arg3));
                this.maxStage = Math.Max(this.maxStage, stage);
            }
        }

        protected void AddFuncAction<T1, T2, T3, T4>(int stage, string name, Action<int, T1, T2, T3, T4> action, T1 arg1, T2 arg2, T3 arg3, T4 arg4)
        {
            if (stage < 0 || stage > MaxStageNum)
            {
                throw new ArgumentOutOfRangeException("stage");
            }

            lock (this)
            {
                this.EnsureDealInfo(stage);
                ICollection<IBatchDealAction> funcActionList = this.GetFuncActionList(stage);
                funcActionList.Add(new DealAction<T1, T2, T3, T4>(stage, name, action, arg1, arg2, arg3, arg4));
                this.maxStage = Math.Max(this.maxStage, stage);
            }
        }
        #endregion

        #region 分批处理

        /// <summary>
        /// 分批处理开始之前
        /// </summary>
        protected virtual void StartBefore()
        {
        }

        /// <summary>
        /// 开始
        /// </summary>
        protected override void StartInternal()
        {
            // 开始之前
            StartBefore();

            // 功能列表
            this.PrepareFuncList();

            // 出错,中止批处理
            if (this.Status == FlowStatus.Error || this.actDic == null)
            {
                // Returning here also skips StartFinished, so that callback runs only when stage
                // execution was reached.
                return;
            }

            // 执行处理
            foreach (var stg in this.actDic.Keys.OrderBy(key => key))
            {
                // Stages run in ascending stage order.
                var funcActList = this.actDic[stg];

                if (funcActList != null)
                {
                    List<IBatchDealAction> funcActions = funcActList;
                    if (funcActions == null || funcActions.Count <= 0)
                    {
                        continue;
                    }

                    // A stage with a single action runs inline even in parallel mode, so no task
                    // is started.
                    if (this.ParallelFuncActionInSameStage == false || funcActions.Count == 1)
                    {
                        foreach (IBatchDealAction funcAction in funcActions)
                        {
                            try
                            {
                                funcAction.Invoke();
                                // FinishedCount rises only after Invoke returns. After a failure,
                                // Progress therefore stays below 1.
                                this.ThreadInfo.IncrementFinishedCount();
                            }
                            catch (Exception ex)
                            {
                                // The exception is logged and the break below skips the rest of
                                // this stage and every later stage. For example, with three
                                // actions in stage 0 and one in stage 5, a failure in the second
                                // action leaves Progress at 1/4.
                                this.WriteLog(ex);
                                this.Status = FlowStatus.Error;
                            }
                            // 出错,中止执行
                            if (this.Status == FlowStatus.Error)
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        List<Task> tasks = new List<Task>();
                        foreach (IBatchDealAction funcAction in funcActions)
                        {
                            // Each action is passed as the task state, so every task invokes its
                            // own action.
                            tasks.Add(Task.Factory.StartNew((object obj) =>
                            {
                                IBatchDealAction da = obj as IBatchDealAction;
                                da.Invoke();
                                this.ThreadInfo.IncrementFinishedCount();
                            }, funcAction));
                        }
                        try
                        {
                            // WaitAll returns only after every task ends, even when some fail. The
                            // other actions in a failing parallel stage still run to completion
                            // and are counted.
                            Task.WaitAll(tasks.ToArray());
                        }
                        catch (AggregateException aggEx)
                        {
                            // Returning true marks every inner exception as handled, so none is
                            // rethrown. Each failure is logged, then Status is set to Error once.
                            aggEx.Handle((ex) =>
                            {
                                this.WriteLog(ex);
                                return true;
                            });
                            this.Status = FlowStatus.Error;
                        }
                        // 出错,中止执行
                        if (this.Status == FlowStatus.Error)
                        {
                            break;
                        }
                    }
                }
                // 出错,中止执行
                if (this.Status == FlowStatus.Error)
                {
                    // This also catches Error set inside an action through RaiseError even though
                    // the action returned normally.
                    break;
                }
            }

            // 结束后回调
            StartFinished();
        }

        /// <summary>
        /// 结束后回调
        /// </summary>
        protected virtual void StartFinished()
        {
        }
        #endregion

        #region 元数据/进度信息
        /// <summary>
        /// 进度
        /// </summary>
        [DataMember]
        public override double Progress
        {
            get
            {
                // With 3 of 4 actions finished, Progress is 0.75.
                if (this._threadInfo.TotalCount > 0)
                {
                    return (this._threadInfo.FinishedCount * 1.0) / this._threadInfo.TotalCount;
                }
                else
                {
                    // With no registered actions, Progress is 1 once Status is Finished and 0
                    // otherwise.
                    if (this.Status == FlowStatus.Finished && this._threadInfo.TotalCount == 0)
                    {
                        return 1.0f;
                    }
                    else
                    {
                        return 0.0f;
                    }
                }
            }
        }

        /// <summary>
        /// 内部元数据
        /// </summary>
        [DataMember]
        public override string CustomData
        {
            get
            {
                // The whole thread-info object, counters included, is serialised through the flow
                // context's JSON serializer.
                return this.FlowContext.JsonContext.Serialize(_threadInfo);
            }
        }

        /// <summary>
        /// 自定义格式化字符串
        /// </summary>
        [DataMember]
        public override string CustomFormattedData
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                // The "无数据" text appears only when no action was registered and Status is not
                // ErrorByOt. Otherwise the output looks like 批次3/4.
                if (this.IsEmptyDealData)
                {
                    sb.Append("无数据");
                }
                else
                {
                    sb.Append("批次");
                    sb.Append(this._threadInfo.FinishedCount);
                    sb.Append('/');
                    sb.Append(this._threadInfo.TotalCount);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// 线程信息
        /// </summary>
        public SubFlowThreadInfo ThreadInfo
        {
            get { return this._threadInfo; }
        }

        /// <summary>
        /// 同阶段功能并行执行
        /// </summary>
        [DataMember]
        public bool ParallelFuncActionInSameStage { get; protected set; }

        /// <summary>
        /// 是否空数据临时中间数据
        /// </summary>
        protected bool IsEmptyDealData
        {
            get
            {
                // An ErrorByOt status with no registered actions still counts as having data, so
                // the formatted text then shows 批次0/0.
                return this.Status != FlowStatus.ErrorByOt && this._threadInfo.TotalCount == 0;
            }
        }

        /// <summary>
        /// OT终止
        /// </summary>
        /// <exception cref="NotSupportedException"></exception>
        public override void Stop()
        {
            // Stop always throws NotSupportedException, so this subflow cannot be halted through
            // this call once started.
            throw new NotSupportedException();
        }

        #endregion
    }
}
