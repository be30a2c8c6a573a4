// Stand-in for the host's flow framework (JalviRel.Flow): the objects a flow host creates and hands
// to a module, and the runner of a sub-flow. Written from what the module calls.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using JalviRel.Configuration;
using JalviRel.Log;
using JalviRel.Net.T2;
using JalviRel.Node;
using JalviRel.Serialization;

namespace JalviRel.Flow
{
    public enum FlowStatus
    {
        Waiting,
        Running,
        Finished,
        Error,
        Canceling,
        ErrorByOt,
    }

    /// <summary>
    /// Log levels as the host numbers them.
    /// </summary>
    public static class LogRank
    {
        public const int Error = 20;
        public const int Warn = 30;
        public const int Info = 50;
    }

    [DataContract]
    public class FlowStartInfoBase
    {
    }

    public interface ISettBatchInfo
    {
        int BatchNo { get; }
    }

    public class SettBatchInfo : ISettBatchInfo
    {
        public int BatchNo { get; set; }
    }

    public interface IFlowGlobalInfo
    {
        int MainBranchNo { get; }
        string MainBranchName { get; }
        int InitDate { get; }
        char SystemStatus { get; }
        string SystemName { get; }
        char SettSystemType { get; }
        char SettSystemMode { get; }
        int TradeDate { get; }
        int ExecuteDate { get; }
        char CounterType { get; }
        string[] LicenseCollection { get; }
    }

    public class FlowGlobalInfo : IFlowGlobalInfo
    {
        public int MainBranchNo { get; set; }
        public string MainBranchName { get; set; }
        public int InitDate { get; set; }
        public char SystemStatus { get; set; }
        public string SystemName { get; set; }
        public char SettSystemType { get; set; }
        public char SettSystemMode { get; set; }
        public int TradeDate { get; set; }
        public int ExecuteDate { get; set; }
        public char CounterType { get; set; }
        public string[] LicenseCollection { get; set; }
    }

    public interface IFlowConfigProvider
    {
        IFlowGlobalInfo GlobalInfo { get; }
        IReadOnlyList<IFlowConfigInfo> GetFlowConfigInfoList(string groupName);
    }

    public class FlowConfigProvider : IFlowConfigProvider
    {
        public IFlowGlobalInfo GlobalInfo { get; set; }

        /// <summary>
        /// The flows of each node group, by group name.
        /// </summary>
        public Dictionary<string, List<IFlowConfigInfo>> Groups { get; } = new Dictionary<string, List<IFlowConfigInfo>>();

        public IReadOnlyList<IFlowConfigInfo> GetFlowConfigInfoList(string groupName)
        {
            List<IFlowConfigInfo> list;
            return Groups.TryGetValue(groupName, out list) ? list : new List<IFlowConfigInfo>();
        }
    }

    public interface IFlowConfigInfo
    {
        string FlowId { get; }
        char FlowKind { get; }
        bool IsStandalone { get; }
        int SettNodeGroupId { get; }
        ISettBatchInfo SettBatchInfo { get; }
        IFlowConfigProvider FlowConfigProvider { get; }
        IJsonObject CustomData { get; }
    }

    public class FlowConfigInfo : IFlowConfigInfo
    {
        public string FlowId { get; set; }
        public char FlowKind { get; set; }
        public bool IsStandalone { get; set; }
        public int SettNodeGroupId { get; set; }
        public ISettBatchInfo SettBatchInfo { get; set; } = new SettBatchInfo();
        public IFlowConfigProvider FlowConfigProvider { get; set; }
        public IJsonObject CustomData { get; set; }
    }

    public interface IFlowContext
    {
        string FlowId { get; }
        int InitDate { get; }
        int BatchNo { get; }
        int SubFlowInsideMaxThreadNum { get; }
        IFlowConfigInfo ConfigInfo { get; }
        IT2Context T2Context { get; }
        IT2FunctionPubInfo PubInfo { get; }
        ILogContext LogContext { get; }
        IJsonContext JsonContext { get; }
        ISettNodeService SettNodeService { get; }
        IConfigReader ConfigReader { get; }
    }

    public class FlowContext : IFlowContext
    {
        public string FlowId { get; set; }
        public int InitDate { get; set; }
        public int BatchNo { get; set; }
        public int SubFlowInsideMaxThreadNum { get; set; }
        public IFlowConfigInfo ConfigInfo { get; set; }
        public IT2Context T2Context { get; set; }
        public IT2FunctionPubInfo PubInfo { get; set; }
        public ILogContext LogContext { get; set; } = new LogContext();
        public IJsonContext JsonContext { get; set; } = new JsonContext();
        public ISettNodeService SettNodeService { get; set; }
        public IConfigReader ConfigReader { get; set; }
    }

    public interface ISubFlowInfo
    {
        string SubFlowId { get; }
        string Caption { get; }
        string Param { get; }
    }

    public class SubFlowInfo : ISubFlowInfo
    {
        public string SubFlowId { get; set; }
        public string Caption { get; set; }
        public string Param { get; set; }
    }

    public interface ISubFlow
    {
        IFlowContext FlowContext { get; }
    }

    /// <summary>
    /// Counters of a sub-flow's calls, shown as its progress.
    /// </summary>
    public class SubFlowThreadInfo
    {
        private int totalCount;
        private int finishedCount;
        private int activeCount;

        public int TotalCount { get { return totalCount; } }
        public int FinishedCount { get { return finishedCount; } }
        public int ActiveCount { get { return activeCount; } }

        public void IncrementTotalCount(int count) { Interlocked.Add(ref totalCount, count); }
        public void IncrementFinishedCount() { Interlocked.Increment(ref finishedCount); }
        public void IncrementActiveCount() { Interlocked.Increment(ref activeCount); }
        public void DecrementActiveCount() { Interlocked.Decrement(ref activeCount); }
    }

    /// <summary>
    /// The host's runner of a sub-flow.
    /// </summary>
    [DataContract]
    public abstract class SubFlowBase : ISubFlow, IDisposable
    {
        protected SubFlowBase(IFlowContext context, ISubFlowInfo subFlowInfo)
        {
            FlowContext = context;
            Info = subFlowInfo;
            Status = FlowStatus.Waiting;
        }

        public IFlowContext FlowContext { get; private set; }

        public ISubFlowInfo Info { get; private set; }

        [DataMember]
        public FlowStatus Status { get; protected set; }

        public virtual double Progress { get { return 0; } }

        public virtual string CustomData { get { return null; } }

        public virtual string CustomFormattedData { get { return null; } }

        /// <summary>
        /// Runs the sub-flow; it ends Finished unless the flow set Error or Canceling.
        /// </summary>
        public void Start()
        {
            Status = FlowStatus.Running;
            try
            {
                StartInternal();
                if (Status != FlowStatus.Error && Status != FlowStatus.Canceling)
                {
                    Status = FlowStatus.Finished;
                }
            }
            catch (Exception ex)
            {
                WriteLog(ex);
                Status = FlowStatus.Error;
            }
        }

        protected abstract void StartInternal();

        public abstract void Stop();

        public virtual void ClearRef()
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        protected void WriteLog(Exception ex)
        {
            WriteLog(LogRank.Error, 4, "StartInternal", ex.ToString(), ex);
        }

        protected void WriteLog(int level, int category, string stage, string content, Exception ex)
        {
            ILogObject log = LogFactory.CreateNewLog(0);
            log.Level = level;
            log.Category = category;
            log.Provider = Info.SubFlowId;
            log.Stage = stage;
            log.FlowInfo = FlowContext;
            log.Content = content;
            FlowContext.LogContext.WriteLog(log);
        }
    }
}
