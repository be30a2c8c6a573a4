/*
 * Decides which batch number a data-sync flow should run under by looking at the flows of its
 * related deal group. A matching batch number wins first. Failing that, a single flow in the same
 * settlement node group decides. Flows outside the listed ids keep their own number.
 */
using System;
using System.Collections.Generic;
using JalviRel.Flow;

namespace JalviRel.Module.Pub.Sys
{
	public static class ModuleEntryHelper
	{
		/// <summary>
		/// 计算流程的批次编号
		/// </summary>
		/// <param name="currFlowInfo"></param>
		/// <returns></returns>
		public static int GetRealFlowBatchNo(IFlowConfigInfo currFlowInfo)
		{
			int newBatchNo = currFlowInfo.SettBatchInfo.BatchNo;
			bool needDealGroup = false;
			string relDealGroupName = null;
			// Only these seven flow ids have a related deal group. Any other id falls through and
			// keeps its own batch number.
			switch (currFlowInfo.FlowId)
			{
				case "SecuDataSync":
					needDealGroup = true;
					relDealGroupName = "DataDeal";
					break;
				case "BankDataSync":
					needDealGroup = true;
					relDealGroupName = "BankDataDeal";
					break;
				case "AcctDataSync":
					needDealGroup = true;
					relDealGroupName = "AcctDataDeal";
					break;
				case "OptDataSync":
					needDealGroup = true;
					relDealGroupName = "OptDataDeal";
					break;
				case "ProdDataSync":
					needDealGroup = true;
					relDealGroupName = "ProdDataDeal";
					break;
				case "OFundDataSync":
					needDealGroup = true;
					relDealGroupName = "OFundDataDeal";
					break;
				case "RefDataSync":
					needDealGroup = true;
					relDealGroupName = "RefDataDeal";
					break;
			}
			if (needDealGroup)
			{
				///下面是匹配它对应的批量处理组的流程
				IFlowConfigProvider flowConfigProvider = currFlowInfo.FlowConfigProvider;
				IReadOnlyList<IFlowConfigInfo> configList = flowConfigProvider.GetFlowConfigInfoList(relDealGroupName);
				///首先，批次号相同的，肯定是关联的流程
				foreach (var flowConfigInfo in configList)
				{
					// Some flow in the deal group already uses this batch number, so the flow's
					// own number is kept.
					if (flowConfigInfo.SettBatchInfo.BatchNo == newBatchNo)
					{
						return newBatchNo;
					}
				}
				///其次，节点组相同的，肯定是关联流程
				List<IFlowConfigInfo> processInfoList = new List<IFlowConfigInfo>();
				int settNodeGroupId = currFlowInfo.SettNodeGroupId;
				foreach (var flowConfigInfo in configList)
				{
					if (flowConfigInfo.SettNodeGroupId == settNodeGroupId)
					{
						processInfoList.Add(flowConfigInfo);
					}
				}
				// Exactly one flow in the same node group: its batch number is adopted. For
				// example, own batch 3, group flows with batches 1 and 2, and only the batch-2
				// flow sharing the node group, so 2 is returned.
				if (processInfoList.Count == 1)
				{
					return processInfoList[0].SettBatchInfo.BatchNo;
				}
				else if (processInfoList.Count == 0)
				{
					// Neither the batch number nor the node group matches, so the flow keeps its
					// own number.
					return newBatchNo;
				}
				else
				{
					// Two or more flows share the node group, so the choice is ambiguous and the
					// method throws.
					throw new InvalidOperationException("流程" + currFlowInfo.FlowId + "找到多个相同批次或分组的关联流程" + relDealGroupName);
				}
			}
			else
			{
				return newBatchNo;
			}
		}
	}
}
