/*
 * Checks module helpers with inputs built in memory, without a backend. Covered are how a flow's
 * real batch number is taken from a deal group, how file-read thread counts follow configured or
 * default size rules, how subsystems map to database users, how the batch hash dictionary inserts,
 * and how data-sync parameters name their table and key. Each test sets only the fields its helper
 * reads and asserts on the returned values or thrown exceptions.
 */
using System;
using System.Collections.Generic;
using JalviRel.Configuration;
using JalviRel.Flow;

namespace JalviRel.Module.Pub.Sys.Tests
{
    public class HelperTests
    {
        /// <summary>
        /// Builds a flow config holding only what the batch lookup reads: the flow id, batch
        /// number, node group and the provider whose groups are searched.
        /// </summary>
        private static FlowConfigInfo Flow(string flowId, int batchNo, int nodeGroupId, FlowConfigProvider provider = null)
        {
            return new FlowConfigInfo { FlowId = flowId, SettBatchInfo = new SettBatchInfo { BatchNo = batchNo }, SettNodeGroupId = nodeGroupId, FlowConfigProvider = provider };
        }

        [Fact]
        public void GetRealFlowBatchNo_FollowsTheDealGroup()
        {
            var provider = new FlowConfigProvider();
            var group = new List<IFlowConfigInfo> { Flow("DataDeal1", 3, 2), Flow("DataDeal2", 5, 1) };
            // The group is registered under "DataDeal", and both its flows are named DataDeal1 and
            // DataDeal2. They sit in node groups 2 and 1 with batch numbers 3 and 5.
            provider.Groups.Add("DataDeal", group);

            // The same batch number in the group keeps it; else the one flow of the node group lends its own.
            Assert.Equal(3, ModuleEntryHelper.GetRealFlowBatchNo(Flow("SecuDataSync", 3, 1, provider)));
            // Batch 4 matches neither 3 nor 5, and node group 1 has exactly one member, DataDeal2,
            // so its batch 5 is expected.
            Assert.Equal(5, ModuleEntryHelper.GetRealFlowBatchNo(Flow("SecuDataSync", 4, 1, provider)));
            // Node group 7 has no member in the group, so the flow's own batch 4 is kept.
            Assert.Equal(4, ModuleEntryHelper.GetRealFlowBatchNo(Flow("SecuDataSync", 4, 7, provider)));
            // With the flow id DataSync rather than SecuDataSync, the group is not consulted and 4
            // stays, even though node group 1 would offer 5.
            Assert.Equal(4, ModuleEntryHelper.GetRealFlowBatchNo(Flow("DataSync", 4, 1, provider)));

            // A second node-group-1 flow with batch 6 leaves two candidates, 5 and 6, and the
            // lookup is expected to throw rather than pick one.
            group.Add(Flow("DataDeal3", 6, 1));
            Assert.Throws<InvalidOperationException>(() => ModuleEntryHelper.GetRealFlowBatchNo(Flow("SecuDataSync", 4, 1, provider)));
        }

        [Fact]
        public void FileThreadNumCalculator_ConfiguredRules()
        {
            var reader = new ConfigReader();
            // The rule string mixes valid pairs with a non-numeric size (abc=3), a zero count
            // (500=0), a repeated size (100000 twice) and a bare value (7), to show which entries
            // take effect.
            reader.Values.Add("file_read_thread_rule", "100000=2;abc=3;500=0;1000000=40;100000=8;7");
            var calculator = new FileThreadNumCalculator(new FlowContext { ConfigReader = reader });

            // Under the first usable threshold the count is 1. The 500=0 rule does not lower it to
            // 0.
            Assert.Equal(1, calculator.GetReadThreadNum(99999));
            // The first 100000 entry wins: 2 is expected, not 8.
            Assert.Equal(2, calculator.GetReadThreadNum(100000));
            Assert.Equal(2, calculator.GetReadThreadNum(999999));
            // 1000000=40 comes out as 16, so a configured count above 16 is not used as given.
            Assert.Equal(16, calculator.GetReadThreadNum(1000000));
            // The size is beyond int.MaxValue, so GetReadThreadNum must take a long. The highest
            // rule still applies.
            Assert.Equal(16, calculator.GetReadThreadNum(3000000000));
            Assert.Equal(1, calculator.GetReadThreadNum(-1));
        }

        [Fact]
        public void FileThreadNumCalculator_DefaultRules()
        {
            // With no file_read_thread_rule value, the default rules give 1 below 50000, 2 from
            // 50000 and 4 by 2000000 and above.
            var calculator = new FileThreadNumCalculator(new FlowContext { ConfigReader = new ConfigReader() });

            Assert.Equal(1, calculator.GetReadThreadNum(49999));
            Assert.Equal(2, calculator.GetReadThreadNum(50000));
            Assert.Equal(4, calculator.GetReadThreadNum(2000000));
            Assert.Equal(4, calculator.GetReadThreadNum(3000000000));
        }

        [Fact]
        public void GetDatabaseUser_KnownAndUnsupportedSubsystems()
        {
            // HKTRADE maps to hs_cbs, not to a name built from its own. A subsystem with no
            // mapping, as SETTARG, throws NotSupportedException.
            Assert.Equal("hs_user", BusinSystem.GetDatabaseUser(BusinSystem.USER));
            Assert.Equal("hs_cbs", BusinSystem.GetDatabaseUser(BusinSystem.HKTRADE));
            Assert.Throws<NotSupportedException>(() => BusinSystem.GetDatabaseUser(BusinSystem.SETTARG));
        }

        [Fact]
        public void BusinAcctHashDictionary_IgnoreKeepsTheFirstValueAndUpdateTheLast()
        {
            long[] keys = { 1, 2, 1, 3 };
            short[] values = { 10, 20, 30, 40 };
            var ignore = new BusinAcctHashDictionary(4);
            var update = new BusinAcctHashDictionary(4);
            short value;

            // Only the first 3 pairs are taken. In them key 1 appears twice, with the values 10
            // and then 30.
            ignore.AddOrIgnoreBatch(keys, values, 3);
            update.AddOrUpdateBatch(keys, values, 3);

            Assert.True(ignore.TryGetValue(1, out value));
            Assert.Equal(10, value);
            // AddOrUpdateBatch lets the later duplicate overwrite, so key 1 holds 30.
            // AddOrIgnoreBatch keeps the first value, 10.
            Assert.True(update.TryGetValue(1, out value));
            Assert.Equal(30, value);
            // The count is where the batch ends.
            Assert.False(ignore.TryGetValue(3, out value));
        }

        [Fact]
        public void DataSyncParamBase_DBTableNameAndKey()
        {
            // A non-blank RealTableName replaces TableName as the database table name. The key is
            // still built from TableName and SubSystemId.
            var param = new DataSyncParam { TableName = "stock", SubSystemId = 3, CustomData = new DataSyncCustomData { RealTableName = "stock_real" } };

            Assert.Equal("stock_real", param.DBTableName);
            Assert.Equal("stock#3", param.GetKey());
            // A real name of only whitespace counts as unset, so DBTableName falls back to
            // TableName.
            param.CustomData.RealTableName = " ";
            Assert.Equal("stock", param.DBTableName);
        }
    }
}
