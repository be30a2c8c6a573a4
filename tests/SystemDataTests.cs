/*
 * Checks the loaders for system arguments, system configuration, business flags, branches,
 * companies, branch accounts and settlement deployment. Each is filled either from the flow's
 * global info or from SQL tables in the hs_user and hs_settarg databases of a TestBackend. Several
 * tests drive the fallbacks: a config value looked up for a branch, then for the main branch, then
 * a default; the main branch taken from sysarg; rows shared between instances; and earlier data
 * kept when a reload fails.
 */
using System;
using System.Linq;
using JalviRel.Flow;

namespace JalviRel.Module.Pub.Sys.Tests
{
    public class SystemDataTests
    {
        /// <summary>
        /// Main branch 8 trades on 20261211; config 1001 has rows for branches 8 and 18; only flag
        /// 4001 exists; branch 18 sits under branch 8; branch 8 has account types '0' and '1',
        /// while branch 18 has only '0'.
        /// </summary>
        private const string User = @"
create table sysarg (branch_no, branch_name, init_date, sys_status, system_name, counter_type);
insert into sysarg values (8, 'head branch', 20261211, '6', 'sett', '2');
create table sysconfig (config_no, branch_no, config_name, data_type, int_config, char_config, str_config);
insert into sysconfig values (1001, 8, 'a', 'I', 4, 'Y', 'main'), (1001, 18, 'a', 'I', 2, 'N', 'other');
create table businflag (business_flag, business_name, business_subject, business_kind, business_group, borrow_lend, business_group_user, join_business_flag, opp_business_flag);
insert into businflag values (4001, 'buy', '1101', '3', '300001', '0', 'admin', 0, 4002);
create table allbranch (branch_no, branch_name, up_branch_no, sysnode_id, branch_type, company_no, local_no, csrc_code, cmcc_id, exch_id);
insert into allbranch values (8, 'head branch', 0, 2, '1', 1, 'R8', 'C8', 'M8', 'E8'), (18, 'city branch', 8, 3, '4', 1, 'R18', 'C18', 'M18', 'E18');
create table company (company_no, company_name, open_seat);
insert into company values (1, 'first securities', '28010');
create table branchaccount (branch_no, branch_acct_type, fund_account);
insert into branchaccount values (8, '0', '80000001'), (8, '1', '80000002'), (18, '0', '80000018');";

        /// <summary>
        /// settarg gives the settlement date 20261214 and the execute date 20261215; busin_flow 'Z'
        /// matches no known system.
        /// </summary>
        private const string SettArg = @"
create table settarg (init_date, system_type, execute_date, settsys_mode);
insert into settarg values (20261214, '1', 20261215, '2');
create table settbusindeploy (busin_flow, businsys_name, version_no);
insert into settbusindeploy values ('0', 'core', 'V0'), ('5', 'secu', 'V5'), ('Z', 'other', 'V9');";

        /// <summary>
        /// Tests pass a changed hs_user script to remove a column or all sysarg rows.
        /// </summary>
        private static TestBackend CreateBackend(string user = User)
        {
            return new TestBackend(("hs_user", user), ("hs_settarg", SettArg));
        }

        [Fact]
        public void SysArg_UpdateDataFromGlobalInfo()
        {
            // InitDate and TradeDate differ, so the asserts show which field each property comes
            // from.
            var global = new FlowGlobalInfo { MainBranchNo = 8, MainBranchName = "head", InitDate = 20261214, SystemStatus = '1', SettSystemMode = '2', TradeDate = 20261211, ExecuteDate = 20261215, CounterType = '3' };
            var sysArg = new SysArg();

            sysArg.UpdateData(new FlowConfigInfo { FlowConfigProvider = new FlowConfigProvider { GlobalInfo = global } });

            Assert.True(sysArg.IsUpdated);
            Assert.Equal(8, sysArg.MainBranchNo);
            Assert.Equal("head", sysArg.MainBranchName);
            Assert.Equal(20261214, sysArg.InitDate);
            // SettDate takes the global InitDate.
            Assert.Equal(20261214, sysArg.SettDate);
            Assert.Equal(20261211, sysArg.TradeDate);
            Assert.Equal('2', sysArg.SettSystemMode);
            // CurrDate is a yyyyMMdd number, so dividing by 10000 leaves the current year.
            Assert.Equal(DateTime.Now.Year, sysArg.CurrDate / 10000);
        }

        [Fact]
        public void SysArg_UpdateDataFromTheBackEnd()
        {
            using (TestBackend backend = CreateBackend())
            {
                var sysArg = new SysArg();

                sysArg.UpdateData("flow", backend.T2);

                Assert.Equal(8, sysArg.MainBranchNo);
                Assert.Equal("head branch", sysArg.MainBranchName);
                // The trade date comes from sysarg.init_date, while the settlement date comes from
                // settarg.
                Assert.Equal(20261211, sysArg.TradeDate);
                // Status comes from sys_status and CounterType from counter_type.
                Assert.Equal('6', sysArg.Status);
                Assert.Equal('2', sysArg.CounterType);
                // The settlement date comes from settarg and InitDate mirrors it.
                Assert.Equal(20261214, sysArg.SettDate);
                Assert.Equal(20261214, sysArg.InitDate);
                Assert.Equal(20261215, sysArg.ExecuteDate);
                Assert.Equal('2', sysArg.SettSystemMode);
            }
        }

        [Fact]
        public void SysConfig_LooksUpTheBranchThenTheMainBranchThenDefaults()
        {
            using (TestBackend backend = CreateBackend())
            {
                FlowContext flow = backend.CreateFlow();
                var sysConfig = new SysConfig();

                sysConfig.UpdateData(flow.ConfigInfo, backend.T2, null);

                // Branch 18 has its own row for config 1001, so its values 2 and 'N' win over the
                // main branch's.
                Assert.Equal(2, sysConfig.GetIntConfig(1001, 18));
                Assert.Equal('N', sysConfig.GetCharConfig(1001, 18));
                // Branch 99 has no row, so the lookup falls back to main branch 8 and gives 4.
                Assert.Equal(4, sysConfig.GetIntConfig(1001, 99));
                Assert.Equal("main", sysConfig.GetStrConfig(1001));
                Assert.Equal('Y', sysConfig.GetMainBranchCharConfig(1001));
                // A config number with no row at all gives 0, ' ' and " " rather than throwing.
                Assert.Equal(0, sysConfig.GetIntConfig(9999));
                Assert.Equal(' ', sysConfig.GetCharConfig(9999));
                Assert.Equal(" ", sysConfig.GetMainBranchStrConfig(9999));
            }
        }

        [Fact]
        public void SysConfig_CopiesTheSharedRowsWithinTenSeconds()
        {
            using (TestBackend backend = CreateBackend())
            {
                FlowContext flow = backend.CreateFlow();
                new SysConfig().UpdateData(flow.ConfigInfo, backend.T2, null);
                // The table is dropped after the first instance has loaded it.
                backend.Query(1, "drop table sysconfig");
                var sysConfig = new SysConfig();

                sysConfig.UpdateData(flow.ConfigInfo, backend.T2, null);

                // A new instance still finds branch 18's value with the table gone, so it takes
                // the rows the first instance loaded instead of querying again.
                Assert.Equal(2, sysConfig.GetIntConfig(1001, 18));
            }
        }

        [Fact]
        public void SysConfig_ObsoleteUpdateDataFallsBackToSysargAndThrowsWithoutMainBranch()
        {
            using (TestBackend backend = CreateBackend())
            {
                var sysConfig = new SysConfig();
                // This overload takes the main branch from sysarg and then loads the config rows
                // for it.
                sysConfig.UpdateData("flow", backend.T2);
                Assert.Equal(8, sysConfig.MainBranchNo);
                Assert.Equal(4, sysConfig.GetIntConfig(1001));
            }

            // Without branch_name the parameter query fails and sysarg itself gives the branch.
            using (TestBackend backend = CreateBackend(User.Replace("branch_name, init_date", "init_date").Replace("'head branch', 20261211", "20261211")))
            {
                var sysConfig = new SysConfig();
                sysConfig.UpdateData("flow", backend.T2);
                Assert.Equal(8, sysConfig.MainBranchNo);
            }

            // With sysarg empty there is no main branch to fall back to.
            using (TestBackend backend = CreateBackend(User + "delete from sysarg;"))
            {
                var sysConfig = new SysConfig();
                Assert.Throws<InvalidOperationException>(() => sysConfig.UpdateData("flow", backend.T2));
                // IsUpdated is already set when the exception is thrown.
                Assert.True(sysConfig.IsUpdated);
            }
        }

        [Fact]
        public void SysBusinFlag_UpdateDataAndName()
        {
            using (TestBackend backend = CreateBackend())
            {
                var businFlag = new SysBusinFlag();

                businFlag.UpdateData("flow", backend.T2);

                Assert.Equal("buy", businFlag.GetBusinFlagName(4001));
                // Flag 4002 appears only as the opposite flag of 4001 and has no row of its own,
                // so its name is an empty string.
                Assert.Equal(string.Empty, businFlag.GetBusinFlagName(4002));
            }
        }

        [Fact]
        public void Branch_Company_BranchAccount_UpdateData()
        {
            using (TestBackend backend = CreateBackend())
            {
                var branch = new Branch();
                var company = new Company();
                var branchAccount = new BranchAccount();

                branch.UpdateData("flow", backend.T2);
                company.UpdateData("flow", backend.T2);
                branchAccount.UpdateData("flow", backend.T2);

                // The branch keeps up_branch_no and branch_type, and csrc_code is exposed as
                // CsrcId; an unknown branch gives null.
                Branch.BranchItem item = branch.GetBranch(18);
                Assert.Equal("city branch", item.BranchName);
                Assert.Equal(8, item.UpBranchNo);
                Assert.Equal('4', item.BranchType);
                Assert.Equal("C18", item.CsrcId);
                Assert.Null(branch.GetBranch(99));

                Assert.True(company.IsUpdated);
                // The branch's CompanyNo of 1 leads to the company row, whose fields keep the
                // column names.
                Assert.Equal("first securities", company.GetCompany(item.CompanyNo).company_name);
                Assert.Equal("28010", company.GetCompany(1).open_seat);
                Assert.Null(company.GetCompany(2));

                Assert.True(branchAccount.IsUpdated);
                // The fare type picks branch 8's first account and the interest type its second.
                Assert.Equal("80000001", branchAccount.GetAccount(8, Const.CNST_BRANCHACCOUNTTYPE_FARE));
                Assert.Equal("80000002", branchAccount.GetAccount(8, Const.CNST_BRANCHACCOUNTTYPE_INTEREST));
                Assert.Equal("80000018", branchAccount.GetAccount(18, Const.CNST_BRANCHACCOUNTTYPE_FARE));
                // A missing account type for a known branch and an unknown branch both give an
                // empty string, not null.
                Assert.Equal(string.Empty, branchAccount.GetAccount(18, Const.CNST_BRANCHACCOUNTTYPE_INTEREST));
                Assert.Equal(string.Empty, branchAccount.GetAccount(99, Const.CNST_BRANCHACCOUNTTYPE_FARE));

                // A failed reload keeps the earlier data and does not count as an update.
                backend.Query(1, "drop table allbranch; drop table company; drop table branchaccount");
                // All three tables are gone, so each reload fails.
                branch.UpdateData("flow", backend.T2);
                company.UpdateData("flow", backend.T2);
                branchAccount.UpdateData("flow", backend.T2);
                Assert.False(branch.IsUpdated);
                Assert.Equal("city branch", branch.GetBranch(18).BranchName);
                Assert.False(company.IsUpdated);
                Assert.NotNull(company.GetCompany(1));
                Assert.False(branchAccount.IsUpdated);
                Assert.Equal("80000018", branchAccount.GetAccount(18, Const.CNST_BRANCHACCOUNTTYPE_FARE));
            }
        }

        [Fact]
        public void SettBusinDeploy_UpdateData()
        {
            using (TestBackend backend = CreateBackend())
            {
                var deploy = new SettBusinDeploy();

                deploy.UpdateData("flow", backend.T2);

                // Rows keep the table order, busin_flow '0' maps to Main, '5' to Secu and 'Z' to
                // Unknown.
                Assert.Equal(new[] { SettBusinSystem.Main, SettBusinSystem.Secu, SettBusinSystem.Unknown }, deploy.BusinInfoCollection.Select(b => b.Busin));
                Assert.Equal(new[] { "V0", "V5", "V9" }, deploy.BusinInfoCollection.Select(b => b.Version));
                Assert.Equal("secu", deploy.BusinInfoCollection[1].Name);
                Assert.True(deploy.Contains(SettBusinSystem.Secu));
                // No row maps to Fund, so Contains is false.
                Assert.False(deploy.Contains(SettBusinSystem.Fund));
            }
        }
    }
}
