/*
 * Exercises SettAcctController against a backend whose databases are created from SQL scripts. The
 * flow's custom-data JSON picks the mode: OnlyIncludeTable keeps only the accounts of the clients
 * its scripts select, and IgnoreTable passes every account except those. The controller first
 * fetches client ids by running the scripts. It then loads them to the nodes, prepares one account
 * set per requested account type, and finally answers the Check calls from those sets. The failure
 * paths cover a script naming an unknown database user and a mode value of the wrong JSON kind.
 */
using System;
using JalviRel.Flow;

namespace JalviRel.Module.Pub.Sys.Tests
{
    public class SettAcctControllerTests
    {
        /// <summary>
        /// Every account table has a row for X999, a client that no script selects. In each mode,
        /// checks on X999's accounts can therefore be expected to give the opposite answer to the
        /// selected clients' accounts.
        /// </summary>
        private static TestBackend CreateBackend()
        {
            return new TestBackend(
                ("hs_asset", TestBackend.Accounts),
                ("hs_secu", "create table stockholder (client_id, exchange_type, stock_account); insert into stockholder values ('C001', '1', 'A001'), ('X999', '1', 'A999');"),
                ("hs_prod", "create table prodaccount (client_id, prod_account, prodta_no); insert into prodaccount values ('C001', 'P001', 'T1'), ('X999', 'P999', 'T1');"),
                ("hs_opt", "create table optholder (client_id, exchange_type, stock_account); insert into optholder values ('C002', '1', 'O002'), ('X999', '1', 'O999');"),
                ("hs_settarg", "create table settarg (init_date);"),
                ("3/hs_secu", "create table stockholder (client_id, exchange_type, stock_account);"));
        }

        [Fact]
        public void PreserveMode_LoadsTheScriptsAccountsToEveryNodeAndKeepsOnlyThem()
        {
            using (TestBackend backend = CreateBackend())
            {
                // OnlyIncludeTable is given as an array of objects, each with a Table script. The
                // first script selects fund accounts, the second client ids from bank accounts.
                FlowContext flow = backend.CreateFlow(@"{""OnlyIncludeTable"": [
                    {""Table"": ""select fund_account from hs_asset.fundaccount where fund_account like '9%'""},
                    {""Table"": ""select client_id from hs_asset.bankaccount where bank_no = '02'""}]}");
                // Only the account types listed here are later prepared. A controller built with
                // an empty list prepares nothing.
                var controller = new SettAcctController(flow.ConfigInfo.CustomData, new[] { AcctType.SECU_ACCT, AcctType.BANK_ACCT, AcctType.PROD_ACCT, AcctType.OPT_SECUACCT });

                // LoadAcctToDB fetches again; the pieces are built afresh, not appended.
                Assert.True(controller.FetchClientId(flow));
                Assert.True(controller.LoadAcctToDB(flow));

                Assert.True(controller.UsePreserveAcctMode);
                // 95 clients of the fund_account script and D001 of the table script, in pieces of 90.
                Assert.Equal(96, controller.ClientIdCollection.Count);
                Assert.Equal(2, controller.ClientIdPieceCollection.Count);
                // Nodes 2 and 3 each get the same flow parameter row. It carries OnlyIncludeTable
                // with the value "1" rather than the script text.
                Assert.Equal(new[] { "{\"OnlyIncludeTable\":\"1\"}" }, backend.Query(3, "select param_data from hs_settarg.flowparam where node_id = 2"));
                Assert.Equal(new[] { "{\"OnlyIncludeTable\":\"1\"}" }, backend.Query(3, "select param_data from hs_settarg.flowparam where node_id = 3"));

                Assert.True(controller.PrepareStockAcct(flow));
                Assert.True(controller.PrepareBankAcct(flow));
                Assert.True(controller.PrepareProdAcct(flow));
                Assert.True(controller.PrepareOptStockAcct(flow));
                // C001 is among the kept clients, so its stock account A001 passes, while X999's
                // A999 does not. The same holds for the product and option accounts below.
                Assert.True(controller.CheckStockAcct("1", "A001"));
                Assert.False(controller.CheckStockAcct("1", "A999"));
                Assert.True(controller.CheckBankAcct("01", "B001"));
                Assert.True(controller.CheckBankAcct("02", "B101", "10000001"));
                // A blank bank account is matched by the client account.
                Assert.True(controller.CheckBankAcct("01", " ", "90000002"));
                Assert.False(controller.CheckBankAcct("01", "B999", "90000099"));
                Assert.True(controller.CheckProdAcct("T1", "P001"));
                Assert.False(controller.CheckProdAcct("T1", "P999"));
                Assert.True(controller.CheckOptStockAcct("1", "O002"));
                Assert.False(controller.CheckOptStockAcct("1", "O999"));
                // The controller is disposed explicitly before the backend, inside the using
                // block.
                controller.Dispose();
            }
        }

        [Fact]
        public void IgnoreMode_PassesEverythingButTheScriptsAccounts()
        {
            using (TestBackend backend = CreateBackend())
            {
                // IgnoreTable is given here as one plain string, not an array. This script selects
                // the single fund account 90000001.
                FlowContext flow = backend.CreateFlow(@"{""IgnoreTable"": ""select fund_account from hs_asset.fundaccount where fund_account = '90000001'""}");
                var controller = new SettAcctController(flow.ConfigInfo.CustomData, new[] { AcctType.SECU_ACCT });

                // LoadAcctToDB is called without a prior FetchClientId. The client collection
                // checked below is filled anyway.
                Assert.True(controller.LoadAcctToDB(flow));
                Assert.True(controller.PrepareStockAcct(flow));

                Assert.True(controller.UseIgnoreAcctMode);
                // Fund account 90000001 belongs to C001, which becomes the only client to ignore.
                Assert.Equal(new[] { "C001" }, controller.ClientIdCollection);
                // In ignore mode the answers flip: the ignored client's A001 fails and the
                // unlisted X999's A999 passes.
                Assert.False(controller.CheckStockAcct("1", "A001"));
                Assert.True(controller.CheckStockAcct("1", "A999"));
                // With no custom data and no account types, the controller uses neither mode and
                // passes every account.
                Assert.True(new SettAcctController(null, new char[0]).CheckStockAcct("1", "A001"));
            }
        }

        [Fact]
        public void UnknownDatabaseUserFailsTheFetchAndOtherModeValuesThrow()
        {
            using (TestBackend backend = CreateBackend())
            {
                // hs_other is not a database user of the backend, so the script cannot be routed.
                FlowContext flow = backend.CreateFlow("{\"OnlyIncludeTable\": \"select client_id from hs_other.client\"}");
                var controller = new SettAcctController(flow.ConfigInfo.CustomData, new char[0]);

                // The fetch reports failure by returning false rather than throwing. It writes a
                // level-20 log naming the table.
                Assert.False(controller.FetchClientId(flow));
                Assert.Contains(backend.Logs, log => log.Level == 20 && log.Content.Contains("hs_other.client"));
                // A mode value that is neither a string nor an array is rejected when the
                // controller is constructed.
                Assert.Throws<NotSupportedException>(() => new SettAcctController(flow.JsonContext.Parse("{\"IgnoreTable\": 5}"), new char[0]));
            }
        }
    }
}
