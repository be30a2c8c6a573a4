/*
 * Builds a throwaway back end for the tests from SQL scripts, each written to a .sql file in a new
 * temporary folder and turned into databases by T2Context.Build. It offers a config folder, a
 * Query helper that runs SQL on a subsystem's database, and a ready FlowContext whose logs are
 * collected in Logs. Dispose deletes the whole folder, databases and cache files included, so
 * tests create it in a using block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JalviRel.Flow;
using JalviRel.Log;
using JalviRel.Net.T2;
using JalviRel.Node;
using JalviRel.Serialization;

namespace JalviRel.Module.Pub.Sys.Tests
{
    /// <summary>
    /// A back end built on a temporary folder from the scripts that a test gives, each as
    /// ("path of the database without .db", "sql").
    /// </summary>
    internal sealed class TestBackend : IDisposable
    {
        /// <summary>
        /// Node 1 is the only one with node_type 0, node 9 has no deploy rows, nodes 4 and 5 carry
        /// sysnode_version '10', and only node 5 deploys subsystem 40.
        /// </summary>
        public const string Nodes = @"
create table sysnode (sysnode_id, sysnode_name, node_type, sysnode_version);
insert into sysnode values (1, 'hq', 0, '0'), (2, 'two', 1, '0'), (3, 'three', 1, '0'), (4, 'old', 1, '10'), (5, 'sp', 1, '10'), (9, 'idle', 1, '0');
create table sysdeploy (subsys_id, subsys_name, subsys_status);
insert into sysdeploy values (1, 'user', '1'), (3, 'secu', '1'), (6, 'crdt', '1'), (8, 'fund', '1'), (40, 'core_sp', '1');
create table sysnodedeploy (sysnode_id, subsys_id);
insert into sysnodedeploy values (1, 1), (2, 3), (2, 8), (3, 3), (3, 6), (4, 3), (5, 3), (5, 40);";

        /// <summary>
        /// The recursive query makes 95 branch-8 fund accounts, 90000001 to 90000095, for clients
        /// C001 to C095; one more account sits in branch 18, and client C002's bank account is
        /// empty.
        /// </summary>
        public const string Accounts = @"
create table fundaccount (fund_account, client_id, branch_no);
with recursive n(i) as (select 1 union all select i + 1 from n where i < 95)
insert into fundaccount select printf('9%07d', i), printf('C%03d', i), 8 from n;
insert into fundaccount values ('10000001', 'D001', 18);
create table bankaccount (client_id, bank_no, bank_account, client_account);
insert into bankaccount values ('C001', '01', 'B001', '90000001'), ('C002', '01', '', '90000002'), ('D001', '02', 'B101', '10000001');";

        private readonly string folder;

        public TestBackend(params (string Path, string Sql)[] scripts)
        {
            // A new GUID per instance keeps tests that run at the same time from sharing a folder.
            folder = Path.Combine(Path.GetTempPath(), "jalvirel-test-" + Guid.NewGuid().ToString("N"));
            string scriptFolder = Path.Combine(folder, "scripts");
            foreach (var script in scripts)
            {
                // A path such as "3/hs_secu" becomes scripts/3/hs_secu.sql, so its subfolder must
                // exist before the file is written.
                string file = Path.Combine(scriptFolder, script.Path + ".sql");
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, script.Sql);
            }
            ConfigFolder = Path.Combine(folder, "config");
            Directory.CreateDirectory(ConfigFolder);
            T2 = new T2Context(Path.Combine(folder, "backend"), ConfigFolder);
            // Build runs after every script is written, so all databases exist before the
            // constructor returns.
            T2Context.Build(scriptFolder, T2.BackendFolder);
        }

        public T2Context T2 { get; private set; }

        public string ConfigFolder { get; private set; }

        public List<ILogObject> Logs { get; } = new List<ILogObject>();

        /// <summary>
        /// Runs sql for a subsystem and gives the first column of each row.
        /// </summary>
        public List<string> Query(int subSysId, string sql)
        {
            var func = new SDK.Pub.SqlQueryFunc();
            func.Request.Sql = sql;
            func.Request.SubSystemId = subSysId;
            func.Execute(T2);
            // A failing statement fails the test at once with the back end's error text.
            Assert.True(func.ReturnCode == 0, func.ErrorInfo);
            var values = new List<string>();
            // Only the first column is read, as a string; a statement that returns no rows, such
            // as a drop, gives an empty list.
            for (IUnPacker rows = func.RecvUnpacker; !rows.IsEOF; rows.Next())
            {
                values.Add(rows.GetStr(0));
            }
            return values;
        }

        /// <summary>
        /// A flow of this back end as the host creates it, with the given custom data.
        /// </summary>
        public FlowContext CreateFlow(string customData = null)
        {
            var json = new JsonContext();
            // Main branch 8 and init date 20261214 match the sysarg and settarg rows of the data
            // tests.
            var provider = new FlowConfigProvider { GlobalInfo = new FlowGlobalInfo { MainBranchNo = 8, InitDate = 20261214 } };
            var nodeService = new SettNodeService();
            // Nodes 2 and 3 are the trade nodes of the node scripts.
            nodeService.Nodes.Add(new SettNodeInfo { NodeId = 2, BusinessProps = "56dn" });
            nodeService.Nodes.Add(new SettNodeInfo { NodeId = 3, BusinessProps = "6" });
            nodeService.Deploys.Add(JalviRel.Node.SettBusinSystem.Settl, new SettBusinDeployInfo { Version = "V1" });
            return new FlowContext
            {
                FlowId = "DataDealAfter",
                InitDate = 20261214,
                BatchNo = 1,
                SubFlowInsideMaxThreadNum = 2,
                ConfigInfo = new FlowConfigInfo
                {
                    FlowId = "DataDealAfter",
                    FlowKind = '1',
                    SettNodeGroupId = 1,
                    SettBatchInfo = new SettBatchInfo { BatchNo = 1 },
                    FlowConfigProvider = provider,
                    CustomData = customData == null ? null : json.Parse(customData),
                },
                T2Context = T2,
                JsonContext = json,
                LogContext = new CapturingLog(Logs),
                SettNodeService = nodeService,
            };
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Collects every log into the shared Logs list; the lock is there because a flow may write
        /// from several threads at once.
        /// </summary>
        private class CapturingLog : ILogContext
        {
            private readonly List<ILogObject> logs;

            public CapturingLog(List<ILogObject> logs)
            {
                this.logs = logs;
            }

            public void WriteLog(ILogObject log)
            {
                lock (logs)
                {
                    logs.Add(log);
                }
            }

            public void WriteLog(ILogObject log, LogDest dest)
            {
                // The destination is ignored, so every log ends up in Logs.
                WriteLog(log);
            }
        }
    }
}
