/*
 * Checks SysNode, which reads system nodes and their deployed subsystems from the hs_user tables,
 * picks the trade nodes for a subsystem and keeps what it finds in tradenode_dbinfo.xml in the
 * config folder. The tests also cover when that file is read instead of the back end and when an
 * incomplete file is rewritten.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JalviRel.Flow;

namespace JalviRel.Module.Pub.Sys.Tests
{
    public class SysNodeTests
    {
        /// <summary>
        /// The root scripts and the "3/" scripts give two separate sets of trading databases; each
        /// holds only a table definition with no rows.
        /// </summary>
        private static TestBackend CreateBackend()
        {
            return new TestBackend(
                ("hs_user", TestBackend.Nodes),
                ("hs_secu", "create table stockholder (client_id);"),
                ("hs_fund", "create table fundreal (fund_account);"),
                ("3/hs_secu", "create table stockholder (client_id);"),
                ("3/hs_crdt", "create table crdtcontract (fund_account);"),
                ("3/hs_fund", "create table fundreal (fund_account);"));
        }

        private static int[] Ids(System.Collections.Generic.IEnumerable<SysNode.SysnodeItem> nodes)
        {
            // Ids keep collection order, so each assert also checks the order of the nodes.
            return nodes.Select(n => n.NodeId).ToArray();
        }

        /// <summary>
        /// Both settings must give the same nodes.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UpdateData_FindsTradeNodesPerSubsystem(bool isStandalone)
        {
            using (TestBackend backend = CreateBackend())
            {
                FlowContext flow = backend.CreateFlow();
                ((FlowConfigInfo)flow.ConfigInfo).IsStandalone = isStandalone;
                var sysNode = new SysNode();

                sysNode.UpdateData(flow.ConfigInfo, backend.T2, null);

                Assert.True(sysNode.IsUpdated);
                // Node 9 deploys nothing; node 4 is a stored-procedure node without core_sp.
                Assert.Equal(new[] { 1, 2, 3, 5 }, Ids(sysNode.SysnodeCollection));
                // The full collection keeps node 4, which the trade collection drops, but still
                // leaves out node 9.
                Assert.Equal(new[] { 1, 2, 3, 4, 5 }, Ids(sysNode.AllSysnodeCollection));
                // One entry for each row of sysdeploy.
                Assert.Equal(5, sysNode.SysdeployCollection.Count);
                // With no subsystem given the result matches subsystem 3; node 1 deploys only
                // subsystem 1 and is never a trade node.
                Assert.Equal(new[] { 2, 3, 5 }, Ids(sysNode.GetTradeNodeCollection()));
                Assert.Equal(new[] { 2, 3, 5 }, Ids(sysNode.GetTradeNodeCollection(3)));
                // Node 3 is the only node that deploys subsystem 6.
                Assert.Equal(new[] { 3 }, Ids(sysNode.GetTradeNodeCollection(6)));
                // Nodes 2 and 5 share the head folder's database; node 3 has its own.
                Assert.Equal(new[] { 2, 3 }, Ids(sysNode.GetTradeNodeCollectionWithUniqueDB(3)));
                // Subsystem 8: node 2 deploys it, node 3 is reached through the fund channel and
                // node 5's channel leads to node 2's database.
                Assert.Equal(new[] { 2, 3 }, Ids(sysNode.GetTradeNodeCollection(8)));
            }
        }

        /// <summary>
        /// The first load writes the cache file; every db_name in it is then set to "one", so
        /// reading the file would make all trade nodes seem to share one database.
        /// </summary>
        [Fact]
        public void UpdateData_ReadsTheCacheFileUnlessForced()
        {
            using (TestBackend backend = CreateBackend())
            {
                FlowContext flow = backend.CreateFlow();
                var sysNode = new SysNode();
                sysNode.UpdateData(flow.ConfigInfo, backend.T2, null);
                string file = Path.Combine(backend.ConfigFolder, "tradenode_dbinfo.xml");
                File.WriteAllText(file, Regex.Replace(File.ReadAllText(file), "db_name=\"[^\"]*\"", "db_name=\"one\""));

                // An unforced load reads the changed file, so only node 2 is left once duplicate
                // databases are removed.
                sysNode.UpdateData(flow.ConfigInfo, backend.T2, null);
                Assert.Equal(new[] { 2 }, Ids(sysNode.GetTradeNodeCollectionWithUniqueDB(3)));

                // The extra true argument forces a new read of the back end, which restores the
                // real database names.
                sysNode.UpdateData(flow.ConfigInfo, backend.T2, null, true);
                Assert.Equal(new[] { 2, 3 }, Ids(sysNode.GetTradeNodeCollectionWithUniqueDB(3)));
            }
        }

        /// <summary>
        /// Deleting node 3's item, or its missing_item entry, leaves the cache incomplete;
        /// Singleline lets ".*?" match across the line breaks inside the item element.
        /// </summary>
        [Theory]
        [InlineData("<item node_id=\"3\">.*?</item>")]
        [InlineData("<missing_item node_id=\"3\"[^>]*>")]
        public void UpdateData_NodeOrFundChannelMissingFromTheCacheFileForcesRefresh(string entry)
        {
            using (TestBackend backend = CreateBackend())
            {
                FlowContext flow = backend.CreateFlow();
                var sysNode = new SysNode();
                sysNode.UpdateData(flow.ConfigInfo, backend.T2, null);
                string file = Path.Combine(backend.ConfigFolder, "tradenode_dbinfo.xml");
                string written = File.ReadAllText(file);
                File.WriteAllText(file, Regex.Replace(written, entry, "", RegexOptions.Singleline));

                sysNode.UpdateData(flow.ConfigInfo, backend.T2, null);

                // The incomplete file is written again and comes out the same as the first write.
                Assert.Equal(written, File.ReadAllText(file));
                Assert.Equal(new[] { 2, 3 }, Ids(sysNode.GetTradeNodeCollection(8)));
            }
        }

        [Fact]
        public void IsTradeNode_OnlyTradingSubsystems()
        {
            // IsTradeNode needs no loaded data: subsystems 3 and 8 count as trading, 7 and 1 do
            // not.
            var sysNode = new SysNode();
            Assert.True(sysNode.IsTradeNode(3));
            Assert.True(sysNode.IsTradeNode(8));
            Assert.False(sysNode.IsTradeNode(7));
            Assert.False(sysNode.IsTradeNode(1));
        }
    }
}
