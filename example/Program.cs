/*
 * Runs one flow against a throwaway back end and prints what each part loads. It builds SQLite
 * files from the .sql scripts of the given folder into a fresh temporary work folder. It then
 * reads flow.json from that same folder to fill the config info, flow context and T2 context. Each
 * system-data class loads itself through that context and its contents are printed. The listed
 * sub-flows run last. T2Context.Build must come before any UpdateData call, because every back-end
 * query opens the files it writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using JalviRel.Flow;
using JalviRel.Module.Pub.Sys;
using JalviRel.Net.T2;
using JalviRel.Serialization;

namespace JalviRel.Example
{
    /// <summary>
    /// Does the host's part: builds a back end from the scripts of a folder, creates the host objects
    /// from its flow.json, loads and prints the module's system data and runs the flow's sub-flows.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly one argument is accepted: the folder that holds both the .sql scripts and
            // flow.json. Anything else exits with code 2.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <backend folder>");
                return 2;
            }

            // A GUID in "N" format (32 hex digits, no dashes) names a new work folder, so separate
            // runs do not share back-end files.
            string workFolder = Path.Combine(Path.GetTempPath(), "jalvirel-" + Guid.NewGuid().ToString("N"));
            string backendFolder = Path.Combine(workFolder, "backend");
            string configFolder = Path.Combine(workFolder, "config");
            // Creating configFolder also creates workFolder. Build creates backendFolder itself.
            Directory.CreateDirectory(configFolder);
            T2Context.Build(args[0], backendFolder);

            // Every key read from flowJson below must be present, because none of them is checked
            // before it is cast or indexed.
            JsonNode flowJson = JsonNode.Parse(File.ReadAllText(Path.Combine(args[0], "flow.json")));
            var json = new JsonContext();
            var t2Context = new T2Context(backendFolder, configFolder);
            var provider = new FlowConfigProvider();
            // GlobalInfo goes back to JSON text so that the host's JsonContext, rather than
            // JsonNode, binds it to FlowGlobalInfo.
            provider.GlobalInfo = json.Deserialize<FlowGlobalInfo>(flowJson["GlobalInfo"].ToJsonString());
            var configInfo = new FlowConfigInfo
            {
                FlowId = (string)flowJson["FlowId"],
                FlowKind = ((string)flowJson["FlowKind"])[0],
                SettNodeGroupId = (int)flowJson["SettNodeGroupId"],
                SettBatchInfo = new SettBatchInfo { BatchNo = (int)flowJson["BatchNo"] },
                FlowConfigProvider = provider,
                CustomData = json.Parse(flowJson["CustomData"].ToJsonString()),
            };
            // InitDate is taken from GlobalInfo and BatchNo from configInfo, so the flow context
            // and the config info agree on both.
            var flow = new FlowContext
            {
                FlowId = configInfo.FlowId,
                InitDate = provider.GlobalInfo.InitDate,
                BatchNo = configInfo.SettBatchInfo.BatchNo,
                SubFlowInsideMaxThreadNum = (int)flowJson["SubFlowInsideMaxThreadNum"],
                ConfigInfo = configInfo,
                T2Context = t2Context,
                JsonContext = json,
            };

            // SysLicense is filled from configInfo alone, with no T2 call, unlike the classes
            // below that are given t2Context.
            var license = new SysLicense();
            license.UpdateData(configInfo);
            foreach (var item in license.LicenseCollction)
            {
                int expiredDays;
                // IsExpired fills expiredDays in both cases. The line reads it as days past expiry
                // when expired and as days left otherwise.
                bool expired = item.IsExpired(DateTime.Now, out expiredDays);
                Console.WriteLine("许可证 " + item.LicenseType + " 业务类型" + item.GetBusinType() + " 到期" + item.GetExpiredTime().ToString("yyyy-MM-dd")
                    + (expired ? " 已过期" + expiredDays + "天，等待" + license.GetWaitTimeFromExpiredDays(expiredDays) : " 剩余" + expiredDays + "天"));
            }

            var sysArg = new SysArg();
            sysArg.UpdateData(flow.FlowId, t2Context);
            Console.WriteLine("系统参数 主营业部" + sysArg.MainBranchNo + " " + sysArg.MainBranchName + " 清算日期" + sysArg.InitDate + " 交易日期" + sysArg.TradeDate
                + " 状态" + sysArg.Status + " 系统" + sysArg.SystemName + " 结算方式" + sysArg.SettSystemMode + " 落地日期" + sysArg.ExecuteDate);

            var sysConfig = new SysConfig();
            sysConfig.UpdateData(configInfo, t2Context, null);
            // The branch numbers are collected once because both the config loop and the branch
            // loop below use them.
            List<int> branchNos = flowJson["BranchNos"].AsArray().Select(n => (int)n).ToList();
            foreach (JsonNode configNo in flowJson["ConfigNos"].AsArray())
            {
                foreach (int branchNo in branchNos)
                {
                    // Every config number is paired with every branch number, so 2 configs and 3
                    // branches print 6 lines. Each line shows the int, char and string readings of
                    // that config.
                    Console.WriteLine("配置" + configNo + " 营业部" + branchNo + ": " + sysConfig.GetIntConfig((int)configNo, branchNo)
                        + " '" + sysConfig.GetCharConfig((int)configNo, branchNo) + "' \"" + sysConfig.GetStrConfig((int)configNo, branchNo) + "\"");
                }
            }

            var sysNode = new SysNode();
            sysNode.UpdateData(configInfo, t2Context, null);
            foreach (var node in sysNode.SysnodeCollection)
            {
                Console.WriteLine("节点" + node.NodeId + " " + node.NodeName + " " + node.NodeType + " 子系统" + string.Join(",", node.DeployCollection));
            }
            // Only subsystems for which IsTradeNode holds are listed, each with the ids of its
            // trade nodes.
            foreach (var subsys in sysNode.SysdeployCollection.Where(s => sysNode.IsTradeNode(s.SubsysId)))
            {
                Console.WriteLine("子系统" + subsys.SubsysId + " " + subsys.SubsysName + " 交易节点" + string.Join(",", sysNode.GetTradeNodeCollection(subsys.SubsysId).Select(n => n.NodeId)));
            }

            var branch = new Branch();
            branch.UpdateData(flow.FlowId, t2Context);
            var company = new Company();
            company.UpdateData(flow.FlowId, t2Context);
            var branchAccount = new BranchAccount();
            branchAccount.UpdateData(flow.FlowId, t2Context);
            foreach (int branchNo in branchNos)
            {
                Branch.BranchItem branchItem = branch.GetBranch(branchNo);
                // The company is found through the branch's CompanyNo, so Branch and Company must
                // both be loaded before this loop.
                Company.CompanyItem companyItem = company.GetCompany(branchItem.CompanyNo);
                Console.WriteLine("营业部" + branchItem.BranchNo + " " + branchItem.BranchName + " 类型" + branchItem.BranchType + " 节点" + branchItem.SysnodeId
                    + " 公司" + companyItem.company_no + " " + companyItem.companyfull_name + " 席位" + companyItem.open_seat
                    + " 手续费账户" + branchAccount.GetAccount(branchNo, Const.CNST_BRANCHACCOUNTTYPE_FARE)
                    + " 利息账户" + branchAccount.GetAccount(branchNo, Const.CNST_BRANCHACCOUNTTYPE_INTEREST));
            }

            var businFlag = new SysBusinFlag();
            businFlag.UpdateData(flow.FlowId, t2Context);
            foreach (JsonNode flag in flowJson["BusinessFlags"].AsArray())
            {
                Console.WriteLine("业务标志" + flag + " " + businFlag.GetBusinFlagName((int)flag));
            }

            var businDeploy = new SettBusinDeploy();
            businDeploy.UpdateData(flow.FlowId, t2Context);
            foreach (var item in businDeploy.BusinInfoCollection)
            {
                Console.WriteLine("业务系统 " + item.Busin + " " + item.Name + " 版本" + item.Version);
            }

            foreach (JsonNode subFlowJson in flowJson["SubFlows"].AsArray())
            {
                var info = new SubFlowInfo
                {
                    SubFlowId = (string)subFlowJson["SubFlowId"],
                    Caption = (string)subFlowJson["Caption"],
                    Param = subFlowJson["Param"].ToJsonString(),
                };
                // The using block disposes each sub-flow after its status, progress and formatted
                // data are printed.
                using (SubFlowBase subFlow = CreateSubFlow(flow, info))
                {
                    subFlow.Start();
                    Console.WriteLine("子流程 " + info.SubFlowId + " " + subFlow.Status + " 进度" + subFlow.Progress + " " + subFlow.CustomFormattedData);
                }
            }

            // The work folder is never deleted. Printing the back-end path lets its SQLite files
            // be inspected after the run.
            Console.WriteLine("后台数据库 " + backendFolder);
            return 0;
        }

        /// <summary>
        /// Maps a sub-flow id to the class that runs it, and only SubFlow_UFTDataToDB is known. Any
        /// other id throws NotSupportedException carrying that id. Main does not catch it, so the
        /// remaining sub-flows are skipped and the run ends with the exception.
        /// </summary>
        private static SubFlowBase CreateSubFlow(IFlowContext flow, ISubFlowInfo info)
        {
            switch (info.SubFlowId)
            {
                case SubFlowIdCollections.SubFlowId_UFTDataToDB:
                    return new SubFlow_UFTDataToDB(flow, info);
                default:
                    throw new NotSupportedException(info.SubFlowId);
            }
        }
    }
}
