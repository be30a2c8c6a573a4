/*
 * Keeps a cache of system configuration entries, each keyed by config number and branch number,
 * and answers char, int and string lookups from it. An UpdateData overload fills the cache from
 * remote queries and fixes the main branch number, which is the fallback branch for every lookup.
 * A ReaderWriterLockSlim lets many getters read at once, while a refresh holds the write lock and
 * blocks them. The IFlowConfigInfo overload also shares the last fetched entries between instances
 * through static fields, so calls within ten seconds of a fetch skip the remote query.
 */
using JalviRel.Net.T2;
using JalviRel.Flow;
using JalviRel.SDK.Pub;
using JalviRel.SDK.UF20;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace JalviRel.Module.Pub.Sys
{
    /// <summary>
    /// 系统配置信息
    /// </summary>
    public class SysConfig : IDisposable
    {
        /// <summary>
        /// One row of the configuration query result. DataType is stored, but the getters choose
        /// the value column by which method is called, not by DataType.
        /// </summary>
        public class SysconfigItem
        {
            public int ConfigNo { get; internal set; }
            public int BranchNo { get; internal set; }
            public string ConfigName { get; internal set; }
            public Char DataType { get; internal set; }
            public Char CharValue { get; internal set; }
            public int IntValue { get; internal set; }
            public string StrValue { get; internal set; }
        };

        /// <summary>
        /// 配置是否已更新
        /// </summary>
        public bool IsUpdated { get; private set; }

        /// <summary>
        /// Holds the last successful fetch made by the IFlowConfigInfo overload of UpdateData,
        /// shared by every instance. It is also the monitor that serializes those refreshes.
        /// Instance dictionaries hold the same SysconfigItem objects by reference, not copies.
        /// </summary>
        private static Dictionary<string, SysconfigItem> _globalConfigDict = new Dictionary<string, SysconfigItem>();
        /// <summary>
        /// Set at type initialization, but the cache starts empty, so the Count check in UpdateData
        /// still forces the first fetch.
        /// </summary>
        private static DateTime _globalUpdateTime = DateTime.Now;

        bool _disposed = false;
        /// <summary>
        /// Keys have the form configNo_branchNo and are built by GetConfigKey. Reads and writes go
        /// through _lockObj.
        /// </summary>
        private Dictionary<string, SysconfigItem> _configDict = new Dictionary<string, SysconfigItem>();
        private int _mainBranchNo = 0;

        private ReaderWriterLockSlim  _lockObj = new ReaderWriterLockSlim();

        /// <summary>
        /// Getters return these when neither the requested branch nor the main branch has an entry.
        /// </summary>
        private static Char DEFAULT_CHARCONFIG = ' ';
        private static int  DEFAULT_INTCONFIG = 0;
        private static string DEFAULT_STRCONFIG = " ";

        /// <summary>
        /// None of the getters here return these values; a missing entry yields the DEFAULT_ values
        /// above.
        /// </summary>
        public const char INVALID_CHARCONFIG = '`';
        public const int INVALID_INTCONFIG = -2100000000;
        public const string INVALID_STRCONFIG = "$InvalidConfig$";

        /// <summary>
        /// 主营业部编号
        /// </summary>
        [Obsolete("不建议设置该属性")]
        public int MainBranchNo 
        {
            get
            {
                try
                {
                    _lockObj.EnterReadLock();
                    return _mainBranchNo;
                }
                finally
                {
                    _lockObj.ExitReadLock();
                }

            }
            set
            {
                try
                {
                    _lockObj.EnterWriteLock();
                    // The setter only fills an unset value. For example, from 0, setting 8 gives
                    // 8, and a later set of 9 leaves it at 8. Setting 0 never clears it.
                    // UpdateData writes the field directly and bypasses this rule.
                    if(value != 0 && _mainBranchNo == 0 )
                    {
                        _mainBranchNo = value;
                    }
                }
                finally
                {
                    _lockObj.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public SysConfig()
        {
            IsUpdated = false;
            _configDict = new Dictionary<string, SysconfigItem>();
            _lockObj = new ReaderWriterLockSlim();
        }

        /// <summary>
        /// 析构函数
        /// </summary>
        ~SysConfig()
        {
            Dispose(false);
        }

        /// <summary>
        /// 资源回收
        /// </summary>
        public  void Dispose()
        {
            Dispose(true);
            // 告诉GC，不要调用Finalize释放资源。
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 非public virtual方法，资源回收实际实现方法
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // 如果_disposed为true，退出；否则处理将要执行的资源回收。
            if (_disposed) return;

            // Only the explicit Dispose() path releases the lock. The _disposed flag makes
            // repeated calls do nothing.
            if (disposing)
            {
                _lockObj.Dispose();
            }
            // Runs from the finalizer too; after this every getter and UpdateData would hit a null
            // dictionary, or the lock that Dispose() released.
            if(_configDict != null)
            {
                _configDict.Clear();
                _configDict = null;
            }
            _disposed = true;

        }

        /// <summary>
        /// Builds the lookup key, for example configNo 1001 and branchNo 5 give "1001_5". The
        /// builder is cleared first, so a caller can reuse one builder for every row of a loop.
        /// </summary>
        private static string GetConfigKey(int configNo, int branchNo, StringBuilder strBuf)
        {
            strBuf.Clear();
            strBuf.Append(configNo);
            strBuf.Append('_');
            strBuf.Append(branchNo);
            return strBuf.ToString();
        }
        /// <summary>
        /// 读取配置信息
        /// </summary>
        /// <param name="flowId">流程Id</param>
        /// <param name="t2Context">API上下文信息</param>
        [Obsolete("此方法性能较差，建议使用含IFlowConfigInfo入参的版本")]
        public void UpdateData(string flowId, IT2Context t2Context)
        {
            try
            {
                // The whole refresh runs under the write lock, so getters wait until the finally
                // block. IsUpdated is false during loading and set to true in finally, even when
                // the method throws.
                _lockObj.EnterWriteLock();
                IsUpdated = false;
                _configDict.Clear();
                // The first remote call only supplies main_branch_no, read from the first returned
                // row. A nonzero ReturnCode leaves _mainBranchNo at its earlier value.
                资金日终_系统参数查询_Func sysConfigFunc = new 资金日终_系统参数查询_Func();
                sysConfigFunc.Owner = flowId;
                sysConfigFunc.TimeOut = 60000;
                sysConfigFunc.Execute(t2Context, null);
                if (sysConfigFunc.ReturnCode == 0)
                {
                    IUnPacker unpacker = sysConfigFunc.RecvUnpacker;
                    if (unpacker != null && !unpacker.IsEOF)
                    {
                        _mainBranchNo = unpacker.GetInt("main_branch_no");
                    }
                }
                //读取配置信息
                资金日终_系统配置查询_Func func = new 资金日终_系统配置查询_Func();
                func.Owner = flowId;
                func.TimeOut = 60000;
                func.Execute(t2Context, null);
                if (func.ReturnCode == 0)
                {
                    IUnPacker unpacker = func.RecvUnpacker;
                    StringBuilder strBuf = new StringBuilder();
                    if (unpacker != null)
                    {
                        // Each row is read before Next() advances the unpacker. A repeated
                        // config_no and branch_no pair makes Add throw, which leaves the
                        // dictionary partly filled.
                        while (!unpacker.IsEOF)
                        {
                            SysconfigItem item = new SysconfigItem();
                            item.ConfigNo = unpacker.GetInt("config_no");
                            item.BranchNo = unpacker.GetInt("branch_no");
                            item.ConfigName = unpacker.GetStr("config_name");
                            item.DataType = unpacker.GetChar("data_type");
                            item.IntValue = unpacker.GetInt("int_config");
                            item.CharValue = unpacker.GetChar("char_config");
                            item.StrValue = unpacker.GetStr("str_config");
                            unpacker.Next();
                            _configDict.Add(GetConfigKey(item.ConfigNo, item.BranchNo, strBuf), item);
                        }
                    }
                }
                // If neither remote call gave a positive main branch, the code runs a SQL query
                // and takes branch_no from its first row.
                if (_mainBranchNo <= 0)
                {
                    SDK.Pub.SqlQueryFunc sqlQuery = new SDK.Pub.SqlQueryFunc();
                    sqlQuery.Owner = flowId;
                    sqlQuery.TimeOut = 60000;
                    sqlQuery.Request.Sql = "select * from sysarg";
                    sqlQuery.Request.SubSystemId = BusinSystem.USER;
                    sqlQuery.Execute(t2Context, null);
                    if (sqlQuery.ReturnCode == 0)
                    {
                        IUnPacker unpacker = sqlQuery.RecvUnpacker;
                        if (unpacker != null && !unpacker.IsEOF)
                        {
                            _mainBranchNo = unpacker.GetInt("branch_no");
                        }
                    }
                }
                // The exception comes after the entries are loaded. The finally block still
                // releases the lock and marks IsUpdated.
                if (_mainBranchNo <= 0)
                {
                    throw new InvalidOperationException("未获取到主营业部编号");
                }
            }
            finally
            {
                IsUpdated = true;
                _lockObj.ExitWriteLock();
            }
        }

        public void UpdateData(IFlowConfigInfo flowConfigInfo, IT2Context t2Context, IT2FunctionPubInfo pubInfo )
        {
            // The static monitor is taken before the instance write lock, so refreshes of
            // different instances run one at a time and share the cache consistently.
            lock (_globalConfigDict)
            {
                try
                {
                    _lockObj.EnterWriteLock();
                    IsUpdated = false;
                    _configDict.Clear();
                    IFlowGlobalInfo globalInfo = flowConfigInfo.FlowConfigProvider.GlobalInfo;
                    // Here the main branch comes only from the flow's global info, with no query
                    // fallback.
                    _mainBranchNo = globalInfo.MainBranchNo;
        
                    DateTime currDt = DateTime.Now;
                    // For example, if the cache was filled at time T and this call runs at T+8s
                    // with entries present, the entries are copied and no request is sent. At
                    // T+11s the query runs again.
                    if( (currDt - _globalUpdateTime).TotalSeconds <= 10 && _globalConfigDict.Count > 0)
                    { //10秒内，直接拷贝上个交易的数据，省掉一次通讯请求
                        foreach (var item in _globalConfigDict)
                        {
                            // Copies references only, so this instance and the static cache point
                            // at the same item objects.
                            _configDict.Add(item.Key, item.Value);
                        }
                    }
                    else {
                        //读取配置信息
                        资金日终_系统配置查询_Func func = new 资金日终_系统配置查询_Func();
                        func.Owner = flowConfigInfo;
                        func.TimeOut = 60000;
                        func.Execute(t2Context, pubInfo);
                        if (func.ReturnCode == 0)
                        {
                            IUnPacker unpacker = func.RecvUnpacker;
                            StringBuilder strBuf = new StringBuilder();
                            if (unpacker != null)
                            {
                                while (!unpacker.IsEOF)
                                {
                                    SysconfigItem item = new SysconfigItem();
                                    item.ConfigNo = unpacker.GetInt("config_no");
                                    item.BranchNo = unpacker.GetInt("branch_no");
                                    item.ConfigName = unpacker.GetStr("config_name");
                                    item.DataType = unpacker.GetChar("data_type");
                                    item.IntValue = unpacker.GetInt("int_config");
                                    item.CharValue = unpacker.GetChar("char_config");
                                    item.StrValue = unpacker.GetStr("str_config");
                                    unpacker.Next();
                                    _configDict.Add(GetConfigKey(item.ConfigNo, item.BranchNo, strBuf), item);
                                }
                            }
                            // The shared cache is replaced only after a successful query. On
                            // failure this instance stays empty, the old cache and time are kept,
                            // and the next call queries again.
                            _globalUpdateTime = currDt;
                            _globalConfigDict.Clear();
                            foreach (var item in _configDict)
                            {
                                _globalConfigDict.Add(item.Key, item.Value);
                            }
                        }
                    }
                    if (_mainBranchNo <= 0)
                    {
                        throw new InvalidOperationException("未获取到主营业部编号");
                    }
                }
                finally
                {
                    IsUpdated = true;
                    _lockObj.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Callers must already hold the read lock, because this helper takes none. The requested
        /// branch is tried first, and only when branchNo is positive. The main branch is tried
        /// next. For example, with main branch 1, GetConfigItem(1001, 5) tries "1001_5" and then
        /// "1001_1", and returns null if neither exists.
        /// </summary>
        private SysconfigItem GetConfigItem(int configNo, int branchNo)
        {
            StringBuilder strBuf = new StringBuilder();
            SysconfigItem item = null;
            if (branchNo > 0)
            {
                if (_configDict.TryGetValue(GetConfigKey(configNo, branchNo, strBuf), out item))
                {
                    return item;
                }
            }
            if (_configDict.TryGetValue(GetConfigKey(configNo, _mainBranchNo, strBuf), out item))
            {
                return item;
            }
            return null;
        }

        /// <summary>
        /// With the default branchNo of 0, the lookup goes straight to the main branch entry.
        /// </summary>
        public Char GetCharConfig(int configNo, int branchNo = 0)
        {
            try
            {
                _lockObj.EnterReadLock();
                SysconfigItem item = GetConfigItem(configNo, branchNo);
                if (item != null)
                {
                    return item.CharValue;
                }
                return DEFAULT_CHARCONFIG;
            }
            finally
            {
                _lockObj.ExitReadLock();
            }
        }

        /// <summary>
        /// Passing _mainBranchNo makes both lookup steps use the same key, so only main-branch
        /// entries can match.
        /// </summary>
        public Char GetMainBranchCharConfig(int configNo)
        {
            try
            {
                _lockObj.EnterReadLock();
                SysconfigItem item = GetConfigItem(configNo, _mainBranchNo);
                if (item != null)
                {
                    return item.CharValue;
                }
                return DEFAULT_CHARCONFIG;
            }
            finally
            {
                _lockObj.ExitReadLock();
            }
        }

        /// <summary>
        /// Same lookup rules as GetCharConfig. A missing entry returns 0, which cannot be told
        /// apart from a stored 0.
        /// </summary>
        public int GetIntConfig(int configNo, int branchNo = 0)
        {
            try
            {
                _lockObj.EnterReadLock();
                SysconfigItem item = GetConfigItem(configNo, branchNo);
                if (item != null)
                {
                    return item.IntValue;
                }
                return DEFAULT_INTCONFIG;
            }
            finally
            {
                _lockObj.ExitReadLock();
            }
        }

        public int GetMainBranchIntConfig(int configNo)
        {
            try
            {
                _lockObj.EnterReadLock();
                SysconfigItem item = GetConfigItem(configNo, _mainBranchNo);
                if (item != null)
                {
                    return item.IntValue;
                }
                return DEFAULT_INTCONFIG;
            }
            finally
            {
                _lockObj.ExitReadLock();
            }
        }

        /// <summary>
        /// A missing entry returns a single space rather than null or an empty string. A stored
        /// string value is returned as read from the query.
        /// </summary>
        public String GetStrConfig(int configNo, int branchNo = 0)
        {
            try
            {
                _lockObj.EnterReadLock();
                SysconfigItem item = GetConfigItem(configNo, branchNo);
                if (item != null)
                {
                    return item.StrValue;
                }
                return DEFAULT_STRCONFIG;
            }
            finally
            {
                _lockObj.ExitReadLock();
            }
        }

        /// <summary>
        /// The main-branch-only string lookup. It falls back to a single space when absent.
        /// </summary>
        public String GetMainBranchStrConfig(int configNo)
        {
            try
            {
                _lockObj.EnterReadLock();
                SysconfigItem item = GetConfigItem(configNo, _mainBranchNo);
                if (item != null)
                {
                    return item.StrValue;
                }
                return DEFAULT_STRCONFIG;
            }
            finally
            {
                _lockObj.ExitReadLock();
            }
        }
    }
}
