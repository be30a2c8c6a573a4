/*
 * Builds an in-memory map of system nodes, the subsystems deployed on each, and the database name
 * and user behind each node subsystem, and answers trade-node lookups from that map. UpdateData
 * runs three SQL queries (nodes, subsystems, node-to-subsystem links) in that order. It then drops
 * non-UF20 nodes that lack subsystem 40 and records a fund placeholder for each non-headquarters
 * node without the fund subsystem. Database identities come from the tradenode_dbinfo.xml cache
 * when it covers every node subsystem; otherwise asynchronous per-subsystem queries fill the items
 * in place and the cache is rewritten. The GetTradeNodeCollection methods read the resulting
 * lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Threading;
using System.Linq;

using JalviRel.Core;
using JalviRel.Data;
using JalviRel.SDK;
using JalviRel.SDK.Pub;
using JalviRel.SDK.UF20;
using JalviRel.Net.T2;
using JalviRel.Flow;
using JalviRel.Log;

namespace JalviRel.Module.Pub.Sys
{
    /// <summary>
    /// 系统节点
    /// </summary>
    public class SysNode : IDisposable
    {
        #region Properties

        /// <summary>
        /// 是否更新完成
        /// </summary>
        public bool IsUpdated
        {
            // Set to false when a refresh starts its query phase and back to true in that phase's
            // finally block, so it also turns true when the refresh throws partway through.
            get;
            private set;
        }

        /// <summary>
        /// 所有系统节点清单，主要是用于获取节点版本和节点类型之用
        /// </summary>
        public IReadOnlyList<SysnodeItem> SysnodeCollection
        {
            // Returns the live filtered list, not a copy, so callers see the next refresh's
            // contents; after Dispose it returns null.
            get { return this.nodeList; }
        }

        /// <summary>
        /// 子系统清单
        /// </summary>
        public IReadOnlyList<SysdeployItem> SysdeployCollection
        {
            // Holds the subsystem catalog rows from sysdeploy with name and status; these items
            // carry no database names, unlike the per-node entries.
            get { return this.deployList; }
        }

        /// <summary>
        /// Unlike SysnodeCollection, this list keeps every node read from the sysnode query,
        /// including non-UF20 nodes that the refresh later removes from nodeList.
        /// </summary>
        public IReadOnlyList<SysnodeItem> AllSysnodeCollection
        {
            get { return this.allNodeList; }
        }
        #endregion
        #region Constructors

        /// <summary>
        /// All collections start empty and IsUpdated stays false until the first UpdateData call
        /// finishes.
        /// </summary>
        public SysNode()
        {
            this.IsUpdated = false;
            this.allNodeList = new List<SysnodeItem>();
            this.nodeList = new List<SysnodeItem>();
            this.deployList = new List<SysdeployItem>();
            this.missingFundTradeDeployList = new Dictionary<int, SysdeployItem>();
        }

        /// <summary>
        /// The finalizer takes the same clearing path as Dispose, with disposing set to false.
        /// </summary>
        ~SysNode()
        {
            Dispose(false);
        }
        #endregion

        #region Methods

        /// <summary>
        /// Suppresses finalization because the lists are already cleared; a second call returns
        /// early on the _disposed flag.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Both the explicit and the finalizer path clear and null every collection. After this,
        /// the read-only properties return null and any later UpdateData call fails on the null
        /// missingFundTradeDeployList.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // 如果已经被释放，那么就直接返回，避免重复对非托管资源进行释放
            if (this._disposed == true)
                return;

            // 判断是主动释放还是被动的垃圾清理， 只对托管资源进行释放
            if (disposing)
            { }

            if (this.allNodeList != null)
            {
                this.allNodeList.Clear();
                this.allNodeList = null;
            }

            if (this.nodeList != null)
            {
                this.nodeList.Clear();
                this.nodeList = null;
            }

            if (this.deployList != null)
            {
                this.deployList.Clear();
                this.deployList = null;
            }

            if (this.missingFundTradeDeployList != null)
            {
                this.missingFundTradeDeployList.Clear();
                this.missingFundTradeDeployList = null;
            }

            this._disposed = true;
        }

        [Obsolete("该方法已弃用")]
        public void UpdateData(string flowId, IT2Context t2Context)
        {
            // Kept for old callers: runs as non-standalone with no pub info and reuses the cache
            // file when it is valid.
            UpdateDataInternal(flowId, false, t2Context, null, false);
        }

        [Obsolete("该方法已弃用")]
        public void UpdateData(string flowId, IT2Context t2Context, IT2FunctionPubInfo pubInfo, bool forceUpdateDBInfo = false)
        {
            // Same as the current overload but always takes the non-standalone query path.
            UpdateDataInternal(flowId, false, t2Context, pubInfo, forceUpdateDBInfo);
        }

        public void UpdateData(IFlowConfigInfo flowConfigInfo, IT2Context t2Context, IT2FunctionPubInfo pubInfo, bool forceUpdateDBInfo = false)
        {
            // Takes both the flow id and the standalone flag from the flow configuration, which
            // decides which query function types are built.
            UpdateDataInternal(flowConfigInfo.FlowId, flowConfigInfo.IsStandalone, t2Context, pubInfo, forceUpdateDBInfo);
        }

        /// <summary>
        /// Standalone flows get the UF20 query function and the others get the Pub one; both carry
        /// the same SQL, target node and subsystem, and a timeout of 60000.
        /// </summary>
        private T2FuncBase GetSqlQueryFunc(string flowId, bool isStandalone, string sql, int nodeId, int subSysId)
        {
            if (isStandalone)
            {
                JalviRel.SDK.UF20.SqlQueryFunc func = new JalviRel.SDK.UF20.SqlQueryFunc();
                func.Owner = flowId;
                func.TimeOut = 60000;
                func.Request.Sql = sql;
                func.Request.SubSystemId = subSysId;
                func.Request.SystemId = nodeId;
                return func;
            }
            else
            {
                JalviRel.SDK.Pub.SqlQueryFunc func = new JalviRel.SDK.Pub.SqlQueryFunc();
                func.Owner = flowId;
                func.TimeOut = 60000;
                func.Request.Sql = sql;
                func.Request.SubSystemId = subSysId;
                func.Request.SystemId = nodeId;
                return func;
            }
        }

        private void UpdateDataInternal(string flowId, bool isStandalone, IT2Context t2Context, IT2FunctionPubInfo pubInfo, bool forceUpdateDBInfo)
        {
            // Holds the lock on the instance for the whole refresh, including the wait for the
            // asynchronous replies, so two refreshes never interleave; the reply callbacks do not
            // take this lock.
            lock (this)
            {
                // Stored so the asynchronous reply handler has a log context for failed queries.
                this.lastT2Context = t2Context;
                this.missingFundTradeDeployList.Clear();

                // The cache file lives in the configuration directory and is rewritten at the end
                // of every forced refresh.
                string filePath = Path.Combine(t2Context.ConfigContext.ConfigDirectory, "tradenode_dbinfo.xml");

                // Node id to cached per-subsystem database identities, read from the item elements
                // of the file.
                Dictionary<int, List<NodeDBInfo>> nodeInfoList = new Dictionary<int, List<NodeDBInfo>>();
                Dictionary<int, SysdeployItem> missingFundTradeDeployInFile = new Dictionary<int, SysdeployItem>();

                // When the caller forces a refresh, the cache file is not read at all.
                if (!forceUpdateDBInfo)
                {
                    if (!File.Exists(filePath))
                    {
                        forceUpdateDBInfo = true;
                    }
                    else
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        try
                        {
                            xmlDoc.Load(filePath);
                            XmlElement xmlDbInfo = xmlDoc.SelectSingleNode("dbinfo") as XmlElement;
                            if (xmlDbInfo != null)
                            {
                                string version = xmlDbInfo.GetAttribute("version");
                                // A file written with a different DB_CONFIG_VERSION is ignored;
                                // the empty nodeInfoList then forces a refresh below.
                                if (version == DB_CONFIG_VERSION)
                                {
                                    XmlNodeList combinedTradeNodes = xmlDbInfo.SelectNodes("item");
                                    if (combinedTradeNodes != null)
                                    {
                                        foreach (var nodesItem in combinedTradeNodes)
                                        {
                                            if (nodesItem is XmlElement)
                                            {
                                                XmlElement xmlSysNode = nodesItem as XmlElement;
                                                // A non-numeric node_id or a node_id that appears
                                                // twice throws here, and the catch below turns any
                                                // such error into a forced refresh.
                                                int nodeId = int.Parse(xmlSysNode.GetAttribute("node_id"));
                                                List<NodeDBInfo> dbInfoCollection = new List<NodeDBInfo>();
                                                nodeInfoList.Add(nodeId, dbInfoCollection);

                                                XmlNodeList subsysList = xmlSysNode.SelectNodes("subsys");
                                                foreach (var subsysItem in subsysList)
                                                {
                                                    if (subsysItem is XmlElement)
                                                    {
                                                        XmlElement xmlNodeDbInfo = subsysItem as XmlElement;
                                                        NodeDBInfo nodeDbInfo = new NodeDBInfo();
                                                        // Each subsys element becomes one cached identity
                                                        // for that node; its subsystem id must parse as an
                                                        // integer.
                                                        nodeDbInfo.SubsysId = int.Parse(xmlNodeDbInfo.GetAttribute("subsys_id"));
                                                        nodeDbInfo.DBName = xmlNodeDbInfo.GetAttribute("db_name");
                                                        nodeDbInfo.DBUserName = xmlNodeDbInfo.GetAttribute("db_user");
                                                        dbInfoCollection.Add(nodeDbInfo);
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // missing_item elements hold the cached identities for the
                                    // fund placeholders of nodes that do not deploy the fund
                                    // subsystem.
                                    combinedTradeNodes = xmlDbInfo.SelectNodes("missing_item");
                                    if (combinedTradeNodes != null)
                                    {
                                        foreach (var nodesItem in combinedTradeNodes)
                                        {
                                            if (nodesItem is XmlElement)
                                            {
                                                XmlElement xmlNodeDbInfo = nodesItem as XmlElement;
                                                int nodeId = int.Parse(xmlNodeDbInfo.GetAttribute("node_id"));
                                                SysdeployItem sysDeployItem = new SysdeployItem();
                                                // The subsystem is always set to FUND here; the
                                                // subsys_id attribute written for these elements is
                                                // not read back.
                                                sysDeployItem.SubsysId = BusinSystem.FUND;
                                                sysDeployItem.DBName = xmlNodeDbInfo.GetAttribute("db_name");
                                                sysDeployItem.DBUserName = xmlNodeDbInfo.GetAttribute("db_user");
                                                missingFundTradeDeployInFile.Add(nodeId, sysDeployItem);
                                            }
                                        }
                                    }
                                }
                            }

                            // A readable file that yields no item entries still forces a refresh,
                            // even if it has missing_item entries.
                            if (nodeInfoList.Count == 0)
                            {
                                forceUpdateDBInfo = true;
                            }
                        }
                        catch (Exception)
                        {
                            // Any load or parse failure discards everything read so far from the
                            // file and forces a refresh.
                            forceUpdateDBInfo = true;
                        }
                    }
                }

                try
                {
                    this.IsUpdated = false;

                    // All three lists are rebuilt from scratch; an earlier refresh's items are
                    // dropped, not merged.
                    this.allNodeList.Clear();
                    this.nodeList.Clear();
                    this.deployList.Clear();

                    // Resets the shared completion counter before any asynchronous query can
                    // increment it.
                    this.finishedCount_GetDBInfo = 0;
                    int taskCount = 0;
                    this.missingFundTradeDeployList.Clear();

                    // Only nodes with at least one sysnodedeploy row are loaded.
                    StringBuilder sysnodeSql = new StringBuilder();
                    sysnodeSql.Append("select a.* ");
                    sysnodeSql.Append("  from sysnode a ");
                    sysnodeSql.Append(" where exists(select 1 ");
                    sysnodeSql.Append("                from sysnodedeploy b ");
                    sysnodeSql.Append("               where b.sysnode_id = a.sysnode_id) ");
                    // Catalog queries go to node id 0 with the USER subsystem.
                    T2FuncBase sysnodeFunc = GetSqlQueryFunc(flowId, isStandalone, sysnodeSql.ToString(), 0, BusinSystem.USER);
                    sysnodeFunc.Execute(t2Context, pubInfo);
                    // A nonzero return code or a missing unpacker skips the rows without raising
                    // an error; the node list then stays empty.
                    if (sysnodeFunc.ReturnCode == 0 && sysnodeFunc.RecvUnpacker != null)
                    {
                        IUnPacker unpacker = sysnodeFunc.RecvUnpacker;
                        while (!unpacker.IsEOF)
                        {
                            int nodeType = unpacker.GetInt("node_type");
                            // node_type 0 marks a headquarters node and any other value a trade
                            // center.
                            AddSysNode(unpacker.GetInt("sysnode_id"), unpacker.GetStr("sysnode_name"), nodeType == 0 ? SysNodeType.HEADQUARTERS : SysNodeType.TRADECENTER, unpacker.GetStr("sysnode_version"));
                            unpacker.Next();
                        }
                    }

                    // Fills the subsystem catalog; it does not depend on the node list.
                    T2FuncBase sysdeployFunc = GetSqlQueryFunc(flowId, isStandalone, "select * from sysdeploy", 0, BusinSystem.USER);
                    sysdeployFunc.Execute(t2Context, pubInfo);
                    if (sysdeployFunc.ReturnCode == 0 && sysdeployFunc.RecvUnpacker != null)
                    {
                        IUnPacker unpacker = sysdeployFunc.RecvUnpacker;
                        while (!unpacker.IsEOF)
                        {
                            AddSysDeploy(unpacker.GetInt("subsys_id"), unpacker.GetStr("subsys_name"), unpacker.GetChar("subsys_status"));
                            unpacker.Next();
                        }
                    }

                    // Must run after the sysnode query, because AddNodeDeploy drops any link whose
                    // node is not yet in nodeList.
                    T2FuncBase sysnodedeployFunc = GetSqlQueryFunc(flowId, isStandalone, "select * from sysnodedeploy", 0, BusinSystem.USER);
                    sysnodedeployFunc.Execute(t2Context, pubInfo);
                    if (sysnodedeployFunc.ReturnCode == 0 && sysnodedeployFunc.RecvUnpacker != null)
                    {
                        IUnPacker unpacker = sysnodedeployFunc.RecvUnpacker;
                        while (!unpacker.IsEOF)
                        {
                            AddNodeDeploy(unpacker.GetInt("sysnode_id"), unpacker.GetInt("subsys_id"));
                            unpacker.Next();
                        }
                    }

                    // 剔除存储过程版本的节点
                    for (int i = nodeList.Count - 1; i >= 0; i--)
                    {
                        // The loop runs from the end so RemoveAt never shifts an unvisited item;
                        // removed nodes stay in allNodeList.
                        var nodeItem = nodeList[i];
                        if (nodeItem.NodeVersion != SysNodeVersion.UF20)
                        {
                            // 存储过程版本的只有core_sp子系统
                            if (!nodeItem.DeployCollection.Contains(40))
                            {
                                nodeList.RemoveAt(i);
                            }
                        }
                    }

                    // 为合并端点添加指向资金账务端点的特殊通道
                    foreach (SysnodeItem nodeItem in nodeList)
                    {
                        // Headquarters nodes never get the fund placeholder and never take part in
                        // database lookups below.
                        if (nodeItem.NodeType == SysNodeType.HEADQUARTERS)
                        {
                            continue;
                        }

                        // Each trade node without the fund subsystem gets one placeholder fund
                        // entry keyed by its node id; its names start empty and are filled from
                        // the cache or by a query.
                        if (!nodeItem.DeployList.Contains(BusinSystem.FUND))
                        {
                            SysdeployItem sysDeployItem = new SysdeployItem();
                            sysDeployItem.SubsysId = BusinSystem.FUND;
                            sysDeployItem.DBName = string.Empty;
                            sysDeployItem.DBUserName = string.Empty;
                            this.missingFundTradeDeployList.Add(nodeItem.NodeId, sysDeployItem);
                        }
                    }

                    // The cache must cover the current topology. For example, if the file lists
                    // node 10 with subsystems 3 and 8 but node 10 now deploys 3, 8 and 18, the
                    // lookup for 18 fails and the whole refresh is forced. Cached nodes that no
                    // longer exist are ignored.
                    if (!forceUpdateDBInfo)
                    {
                        foreach (SysnodeItem nodeItem in nodeList)
                        {
                            if (nodeItem.NodeType == SysNodeType.HEADQUARTERS)
                            {
                                continue;
                            }

                            List<NodeDBInfo> dbInfoCollection = null;
                            // A node absent from the cache, or a subsystem missing within a
                            // cached node, forces a refresh.
                            if (!nodeInfoList.TryGetValue(nodeItem.NodeId, out dbInfoCollection))
                            {
                                forceUpdateDBInfo = true;
                            }
                            else
                            {
                                foreach (SysdeployItem subSysItem in nodeItem.SysDeployList)
                                {
                                    // The inner break stops copying for this node only; the outer
                                    // loop still visits the remaining nodes.
                                    var db = dbInfoCollection.FirstOrDefault(item => item.SubsysId == subSysItem.SubsysId);
                                    if (db == null)
                                    {
                                        forceUpdateDBInfo = true;
                                        break;
                                    }

                                    // Copies into the SysdeployItem held by the node's
                                    // SysDeployList, so the node is ready without a query.
                                    subSysItem.DBName = db.DBName;
                                    subSysItem.DBUserName = db.DBUserName;
                                }
                            }
                        }

                        // Each current placeholder needs a cached missing_item for the same node
                        // id; a single gap forces a full refresh.
                        foreach (var item in this.missingFundTradeDeployList)
                        {
                            SysdeployItem itemInFile = null;
                            if (missingFundTradeDeployInFile.TryGetValue(item.Key, out itemInFile))
                            {
                                item.Value.DBName = itemInFile.DBName;
                                item.Value.DBUserName = itemInFile.DBUserName;
                            }
                            else
                            {
                                forceUpdateDBInfo = true;
                            }
                        }
                    }

                    // A forced refresh queries every trade-node subsystem again, including those
                    // already filled from the cache.
                    if (forceUpdateDBInfo)
                    {
                        foreach (SysnodeItem nodeItem in nodeList)
                        {
                            if (nodeItem.NodeType == SysNodeType.HEADQUARTERS)
                            {
                                continue;
                            }

                            foreach (SysdeployItem subSysItem in nodeItem.SysDeployList)
                            {
                                // Counts launched calls so the wait loop knows how many
                                // completions to expect.
                                ++taskCount;

                                StringBuilder sql = new StringBuilder();
                                // The query builds the text [host][db name][db domain][latest user
                                // creation time] together with the session user. The pair
                                // identifies the physical database and schema and later serves as
                                // the key for deduplication; nvl puts a space in place of an empty
                                // name or domain.
                                sql.Append("select '[' || SYS_CONTEXT('USERENV', 'SERVER_HOST') || '][' ||");
                                sql.Append("       nvl(SYS_CONTEXT('USERENV', 'DB_NAME'), ' ') || '][' ||");
                                sql.Append("       nvl(SYS_CONTEXT('USERENV', 'DB_DOMAIN'), ' ') || '][' ||");
                                sql.Append("       (select to_char(max(a.created),'YYYYMMDD_HH24MISS') from all_users a) || ']'");
                                sql.Append("       as db_name, ");
                                sql.Append("       SYS_CONTEXT('USERENV', 'SESSION_USER') as session_user ");
                                sql.Append("  from dual ");

                                T2FuncBase func = null;
                                // Standalone flows use the regular query function aimed at the
                                // node and subsystem; others use the dedicated database-info query
                                // function.
                                if (isStandalone)
                                {
                                    func = GetSqlQueryFunc(flowId, isStandalone, sql.ToString(), nodeItem.NodeId, subSysItem.SubsysId);
                                }
                                else
                                {
                                    func = GetSqlQueryDbInfoFunc(flowId, sql.ToString(), nodeItem.NodeId, subSysItem.SubsysId);
                                }

                                // The item travels with the call so the reply handler writes the
                                // result straight into this node's SysdeployItem.
                                func.CustomData = subSysItem;
                                // Failures are not shown through the function's own error log; the
                                // reply handler logs them itself.
                                func.IsShowErrorLog = false;
                                // Both handlers are attached before AsynExecute so that a quick
                                // reply or expiry is still counted.
                                func.FuncReply += FuncReply_GetDBInfo;
                                func.FuncExpired += FuncExpired_GetDBInfo;
                                func.AsynExecute(t2Context, pubInfo);
                            }
                        }

                        // Each placeholder is queried against its node id with the FUND subsystem,
                        // reaching that node's fund database through the node the fund subsystem
                        // is not deployed on.
                        foreach (var item in this.missingFundTradeDeployList)
                        {
                            ++taskCount;

                            StringBuilder sql = new StringBuilder();
                            sql.Append("select '[' || SYS_CONTEXT('USERENV', 'SERVER_HOST') || '][' ||");
                            sql.Append("       nvl(SYS_CONTEXT('USERENV', 'DB_NAME'), ' ') || '][' ||");
                            sql.Append("       nvl(SYS_CONTEXT('USERENV', 'DB_DOMAIN'), ' ') || '][' ||");
                            sql.Append("       (select to_char(max(a.created),'YYYYMMDD_HH24MISS') from all_users a) || ']'");
                            sql.Append("       as db_name, ");
                            sql.Append("       SYS_CONTEXT('USERENV', 'SESSION_USER') as session_user ");
                            sql.Append("  from dual ");

                            T2FuncBase func = null;
                            if (isStandalone)
                            {
                                func = GetSqlQueryFunc(flowId, isStandalone, sql.ToString(), item.Key, item.Value.SubsysId);
                            }
                            else
                            {
                                func = GetSqlQueryDbInfoFunc(flowId, sql.ToString(), item.Key, item.Value.SubsysId);
                            }

                            func.CustomData = item.Value;
                            func.IsShowErrorLog = false;
                            func.FuncReply += FuncReply_GetDBInfo;
                            func.FuncExpired += FuncExpired_GetDBInfo;
                            func.AsynExecute(t2Context, pubInfo);
                        }

                        // Polls every 20 ms until every launched call has raised its reply or
                        // expiry handler. For example, two trade nodes with three subsystems each
                        // plus one placeholder launch seven calls, and the loop ends when the
                        // counter reaches 7.
                        while (this.finishedCount_GetDBInfo < taskCount)
                        {
                            Thread.Sleep(20);
                        }

                        //将数据库名写入本地文件
                        try
                        {
                            // Rewrites the cache from the current in-memory data so the next
                            // non-forced refresh can skip the queries.
                            XmlDocument xmlDoc = new XmlDocument();

                            // <?xml version="1.0" encoding="UTF-8"?>
                            XmlDeclaration xmlDecl = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
                            xmlDoc.AppendChild(xmlDecl);

                            // <dbinfo version="20190409">
                            XmlElement xmlDbInfo = xmlDoc.CreateElement("dbinfo");
                            xmlDbInfo.SetAttribute("version", DB_CONFIG_VERSION);
                            xmlDoc.AppendChild(xmlDbInfo);

                            // <item>
                            foreach (SysnodeItem nodeItem in nodeList)
                            {
                                // Every node in nodeList is written, headquarters included,
                                // together with all its subsystem entries.
                                XmlElement xmlSysNode = xmlDoc.CreateElement("item");
                                xmlSysNode.SetAttribute("node_id", nodeItem.NodeId.ToString());
                                xmlDbInfo.AppendChild(xmlSysNode);

                                // <subsys>
                                foreach (SysdeployItem subSysItem in nodeItem.SysDeployList)
                                {
                                    XmlElement xmlNodeDbInfo = xmlDoc.CreateElement("subsys");
                                    xmlNodeDbInfo.SetAttribute("subsys_id", subSysItem.SubsysId.ToString());
                                    xmlNodeDbInfo.SetAttribute("db_name", subSysItem.DBName);
                                    xmlNodeDbInfo.SetAttribute("db_user", subSysItem.DBUserName);
                                    xmlSysNode.AppendChild(xmlNodeDbInfo);
                                }
                            }

                            // Placeholders are written separately as missing_item elements,
                            // matching what the loader reads back.
                            foreach (var item in this.missingFundTradeDeployList)
                            {
                                XmlElement xmlNodeDbInfo = xmlDoc.CreateElement("missing_item");
                                xmlNodeDbInfo.SetAttribute("node_id", item.Key.ToString());
                                xmlNodeDbInfo.SetAttribute("subsys_id", item.Value.SubsysId.ToString());
                                xmlNodeDbInfo.SetAttribute("db_name", item.Value.DBName);
                                xmlNodeDbInfo.SetAttribute("db_user", item.Value.DBUserName);
                                xmlDbInfo.AppendChild(xmlNodeDbInfo);
                            }

                            // Opening the writer truncates or creates the file; the finally block
                            // closes it even when Save throws.
                            XmlTextWriter writer = new XmlTextWriter(filePath, Encoding.UTF8);
                            try
                            {
                                //每个缩进级别使用两个空格
                                writer.Formatting = Formatting.Indented;
                                xmlDoc.Save(writer);
                            }
                            finally
                            {
                                writer.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed cache write is only printed; the refreshed in-memory data
                            // is kept and the refresh still completes.
                            Console.WriteLine(ex.ToString());
                        }
                    }
                }
                finally
                {
                    // Reached whether or not the queries or the cache write succeeded.
                    this.IsUpdated = true;
                }
            }
        }

        /// <summary>
        /// Runs on whatever thread delivers the reply and writes into the SysdeployItem passed as
        /// CustomData. The finally increment ensures that a failed query, or an exception in this
        /// handler, still releases the wait loop.
        /// </summary>
        private void FuncReply_GetDBInfo(object sender, T2FunctionReplyEventArgs args)
        {
            try
            {
                ISqlQueryFunc func = sender as ISqlQueryFunc;
                // Only the first row is read; with no rows the item keeps its empty names.
                if (func.ReturnCode == 0)
                {
                    IUnPacker unpacker = func.RecvUnpacker;
                    if (unpacker != null && unpacker.RowCount >= 1)
                    {
                        var subSysItem = func.CustomData as SysdeployItem;
                        subSysItem.DBName = unpacker.GetStr("db_name");
                        subSysItem.DBUserName = unpacker.GetStr("session_user");
                    }
                }
                else if (func.ReturnCode == 120165)
                {
                    //获取失败
                }
                else
                {
                    // Other failures are written to the text log with the SQL, the error number,
                    // the message and the error path.
                    ILogObject log = LogFactory.CreateNewLog(0);
                    log.Level = 50;
                    log.Provider = "SysNode";
                    log.Stage = "UpdateData";
                    log.Category = 4;
                    log.Content = "SQL语句["
                        + func.GetQuerySql()
                        + "]执行失败！错误号："
                        + func.ReturnCode + " 错误信息：" + func.ErrorInfo
                        + " 错误路径：" + func.ErrorPathInfo;
                    this.lastT2Context.LogContext.WriteLog(log, LogDest.TXT);
                }
            }
            finally
            {
                Interlocked.Increment(ref this.finishedCount_GetDBInfo);
            }
        }

        /// <summary>
        /// An expired call counts as finished and leaves the item's names empty.
        /// </summary>
        private void FuncExpired_GetDBInfo(object sender, T2FunctionExpiredEventArgs args)
        {
            Interlocked.Increment(ref this.finishedCount_GetDBInfo);
        }

        /// <summary>
        /// The version is trimmed so surrounding blanks do not affect the comparison with
        /// SysNodeVersion.UF20; a null version would throw here.
        /// </summary>
        internal void AddSysNode(int nodeId, string nodeName, SysNodeType nodeType, string nodeVersion)
        {
            SysnodeItem item = new SysnodeItem
            {
                NodeId = nodeId,
                NodeName = nodeName,
                NodeType = nodeType,
                NodeVersion = nodeVersion.Trim()
            };

            // The same item goes into both lists, so the filtered and unfiltered views share
            // instances.
            this.allNodeList.Add(item);
            this.nodeList.Add(item);
        }

        internal void AddSysDeploy(int subsysId, string subsysName, char subsysStatus)
        {
            SysdeployItem item = new SysdeployItem
            {
                SubsysId = subsysId,
                SubsysName = subsysName,
                SubsysStatus = subsysStatus
            };

            // Appends to the catalog only; node deployments are linked separately by
            // AddNodeDeploy.
            this.deployList.Add(item);
        }

        internal void AddNodeDeploy(int nodeId, int subsysId)
        {
            // Looks the node up by id in nodeList; a link to an unknown node is dropped without
            // error.
            var node = nodeList.FirstOrDefault(item => item.NodeId == nodeId);
            if (node != null)
            {
                // DeployList keeps every linked id, while SysDeployList is a SortedSet ordered by
                // SubsysId, so a repeated subsystem for a node adds to the list but not to the
                // set.
                node.DeployList.Add(subsysId);
                SysdeployItem item = new SysdeployItem
                {
                    SubsysId = subsysId,
                    DBName = string.Empty,
                    DBUserName = string.Empty
                };

                node.SysDeployList.Add(item);
            }
        }

        /// <summary>
        /// 获取交易节点清单
        /// </summary>
        public IReadOnlyList<SysnodeItem> GetTradeNodeCollection()
        {
            // Builds a new list on each call from the filtered nodes in nodeList order, keeping
            // only trade centers.
            List<SysnodeItem> list = new List<SysnodeItem>();
            foreach (SysnodeItem item in this.nodeList)
            {
                if (item.NodeType == SysNodeType.TRADECENTER)
                {
                    list.Add(item);
                }
            }

            return list;
        }

        /// <summary>
        /// 获取交易节点清单
        /// </summary>
        public IReadOnlyList<SysnodeItem> GetTradeNodeCollection(int subSysId)
        {
            // Fund requests go to the deduplicating variant, so nodes sharing one fund database
            // appear only once.
            if (subSysId == BusinSystem.FUND)
            {
                return GetTradeNodeCollectionWithUniqueDB(subSysId);
            }

            List<SysnodeItem> list = new List<SysnodeItem>();
            foreach (SysnodeItem item in this.nodeList)
            {
                // Other subsystems only need the trade node to list the id among its deployments;
                // no deduplication is done.
                if (item.NodeType == SysNodeType.TRADECENTER && item.DeployCollection.Contains(subSysId))
                {
                    list.Add(item);
                }
            }

            return list;
        }

        /// <summary>
        /// 获取交易节点清单，保证数据库唯一
        /// </summary>
        public IReadOnlyList<SysnodeItem> GetTradeNodeCollectionWithUniqueDB(int subSysId)
        {
            // Key is database name plus user, value is the first node seen with that identity.
            Dictionary<string, SysnodeItem> list = new Dictionary<string, SysnodeItem>();

            // Incremented for every node in nodeList, so each node whose name is empty gets its
            // own key. For example, nodes A and B with the same name and user at positions 0 and
            // 1, and node C with an empty name at position 2, yield keys for A and "bad_2" for C,
            // and B is dropped.
            int badCount = 0;
            foreach (SysnodeItem item in this.nodeList)
            {
                if (item.NodeType == SysNodeType.TRADECENTER)
                {
                    SysdeployItem dbInfo = null;
                    foreach (var subsysItem in item.SysDeployList)
                    {
                        if (subsysItem.SubsysId == subSysId)
                        {
                            dbInfo = subsysItem;
                            break;
                        }
                    }

                    if (dbInfo != null)
                    {
                        // A node without this subsystem in its SysDeployList is skipped, never
                        // given a bad key.
                        string uniqueKey = "";
                        if (!string.IsNullOrWhiteSpace(dbInfo.DBName))
                        {
                            uniqueKey = dbInfo.DBName + "_&&_" + dbInfo.DBUserName;
                        }
                        else
                        {
                            // 针对数据库连接失败的情形，数据库名设置为bad_+序号
                            uniqueKey = "bad_" + badCount.ToString();
                        }

                        // The first node with a given identity wins; later nodes on the same
                        // database are left out.
                        if (!list.ContainsKey(uniqueKey))
                        {
                            list.Add(uniqueKey, item);
                        }
                    }
                }

                ++badCount;
            }

            // In the first pass, trade nodes without a fund deployment have no fund entry and were
            // skipped; this pass adds them through their placeholders.
            if (subSysId == BusinSystem.FUND)
            {
                // 若是资金账务，且没有部署if+，则拿到资金账务合并节点的数据库列表
                foreach (SysnodeItem item in this.nodeList)
                {
                    if (item.NodeType == SysNodeType.TRADECENTER
                        && !item.DeployList.Contains(BusinSystem.FUND))
                    {
                        SysdeployItem dbInfo = null;
                        foreach (var subsysItem in item.SysDeployList)
                        {
                            // 特殊通道：正常节点的子系统优先级规则：(3/6/4/18/15/68)
                            if (subsysItem.SubsysId == 3 // 证券核心
                                || subsysItem.SubsysId == 6 // 场外系统
                                || subsysItem.SubsysId == 4 // 代销系统
                                || subsysItem.SubsysId == 18 // 两融系统
                                || subsysItem.SubsysId == 15 // 场外期权
                                || subsysItem.SubsysId == 68) // 大宗交易
                            {
                                dbInfo = subsysItem;
                                break;
                            }
                        }

                        // The placeholder recorded during refresh supplies the identity; nodes
                        // without a placeholder are skipped.
                        if (this.missingFundTradeDeployList.TryGetValue(item.NodeId, out dbInfo))
                        {
                            // Unlike the first pass, a placeholder with an empty name is left out
                            // instead of getting a bad key.
                            if (!string.IsNullOrWhiteSpace(dbInfo.DBName))
                            {
                                string uniqueKey = dbInfo.DBName + "_&&_" + dbInfo.DBUserName;
                                if (!list.ContainsKey(uniqueKey))
                                {
                                    list.Add(uniqueKey, item);
                                }
                            }
                        }
                    }

                    ++badCount;
                }
            }

            // The result is a new list of one node per distinct database identity.
            return list.Values.ToList();
        }

        /// <summary>
        /// Looks at the subsystem id alone and reads no instance state.
        /// </summary>
        public bool IsTradeNode(int subSysId)
        {
            switch (subSysId)
            {
                case 3: // 证券核心
                case 4: // 代销系统
                case 5: // 结算系统
                case 6: // 场外系统
                case 8: // 资金账务
                case 18: // 两融系统
                    return true;
                case 7: // 估值分析
                default:
                    return false;
            }
        }

        /// <summary>
        /// Used only for non-standalone database-info queries, with the same request fields and
        /// timeout as GetSqlQueryFunc.
        /// </summary>
        private T2FuncBase GetSqlQueryDbInfoFunc(string flowId, string sql, int nodeId, int subSysId)
        {
            SqlQueryDbInfoFunc func = new SqlQueryDbInfoFunc();
            func.Owner = flowId;
            func.TimeOut = 60000;
            func.Request.Sql = sql;
            func.Request.SubSystemId = subSysId;
            func.Request.SystemId = nodeId;
            return func;
        }

        #endregion

        /// <summary>
        /// Nodes compare by NodeId only, so two items with the same id count as equal in sorting.
        /// </summary>
        public class SysnodeItem : IComparable<SysnodeItem>
        {
            #region Properties

            public int NodeId
            {
                get;
                internal set;
            }

            public string NodeName
            {
                get;
                internal set;
            }

            public SysNodeType NodeType
            {
                get;
                internal set;
            }

            public string NodeVersion
            {
                get;
                internal set;
            }

            /// <summary>
            /// Raw subsystem ids from sysnodedeploy in arrival order; repeats are kept.
            /// </summary>
            internal List<int> DeployList
            {
                get;
                private set;
            }

            /// <summary>
            /// Exposes the same list instance as DeployList, typed read-only.
            /// </summary>
            public IReadOnlyList<int> DeployCollection
            {
                get
                {
                    return DeployList;
                }
            }

            /// <summary>
            /// Per-subsystem entries whose database names are filled in place by the refresh;
            /// ordered and deduplicated by SubsysId through SysdeployItem.CompareTo.
            /// </summary>
            internal SortedSet<SysdeployItem> SysDeployList
            {
                get;
                private set;
            }

            #endregion
            #region Constructors

            internal SysnodeItem()
            {
                this.DeployList = new List<int>();
                this.SysDeployList = new SortedSet<SysdeployItem>();
            }
            #endregion

            #region Methods

            public int CompareTo(SysnodeItem other)
            {
                return this.NodeId.CompareTo(other.NodeId);
            }
            #endregion
        }

        /// <summary>
        /// Serves as a catalog row in deployList and as a per-node database identity in
        /// SysDeployList and the placeholder map; only the fields for the given use are set.
        /// </summary>
        public class SysdeployItem : IComparable<SysdeployItem>
        {
            #region Properties

            public int SubsysId
            {
                get;
                internal set;
            }

            public string SubsysName
            {
                get;
                internal set;
            }

            public char SubsysStatus
            {
                get;
                internal set;
            }

            /// <summary>
            /// Empty until filled from the cache or a query reply; stays empty when the lookup
            /// fails.
            /// </summary>
            public string DBName
            {
                get;
                internal set;
            }

            public string DBUserName
            {
                get;
                internal set;
            }
            #endregion
            #region Methods

            /// <summary>
            /// Equality for sorting is by SubsysId alone, so a SortedSet keeps at most one entry
            /// per subsystem.
            /// </summary>
            public int CompareTo(SysdeployItem other)
            {
                return this.SubsysId.CompareTo(other.SubsysId);
            }
            #endregion
        }

        /// <summary>
        /// One cached database identity for a node subsystem as read from the file; it is used only
        /// to fill the matching SysdeployItem.
        /// </summary>
        class NodeDBInfo : IComparable<NodeDBInfo>
        {
            #region Properties

            public int SubsysId
            {
                get;
                internal set;
            }

            public string DBName
            {
                get;
                internal set;
            }

            public string DBUserName
            {
                get;
                internal set;
            }
            #endregion
            #region Methods

            public int CompareTo(NodeDBInfo other)
            {
                return this.SubsysId.CompareTo(other.SubsysId);
            }
            #endregion
        }

        /// <summary>
        /// Must equal the file's version attribute for the cache to be read; changing it
        /// invalidates existing files.
        /// </summary>
        private const string DB_CONFIG_VERSION = "20190409";
        bool _disposed = false;
        /// <summary>
        /// Shared by the refreshing thread and the reply threads; volatile so the wait loop sees
        /// increments, which are done with Interlocked.
        /// </summary>
        volatile int finishedCount_GetDBInfo = 0;
        List<SysnodeItem> allNodeList;
        List<SysnodeItem> nodeList;
        List<SysdeployItem> deployList;
        /// <summary>
        /// Node id to fund placeholder for trade nodes that do not deploy the fund subsystem.
        /// </summary>
        Dictionary<int, SysdeployItem> missingFundTradeDeployList;
        IT2Context lastT2Context;
    }
}
