/*
 * Chooses how many threads read a file from its row count. The constructor builds ordered,
 * half-open ranges once, either from the "file_read_thread_rule" setting written as "min=threads"
 * entries separated by semicolons or, when nothing valid is parsed, from a built-in table.
 * GetReadThreadNum returns the thread count of the first range that contains the row count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalviRel.Configuration;
using JalviRel.Flow;

namespace JalviRel.Module.Pub.Sys
{
	/// <summary>
	/// 文件操作线程数计算器
	/// </summary>
	public class FileThreadNumCalculator
	{
		private class ReadRule
		{
			/// <summary>
			/// 最小数量
			/// </summary>
			public long StartCount { get; private set; }
			/// <summary>
			/// 最大数量
			/// </summary>
			public long EndCount { get; private set; }
			/// <summary>
			/// 线程数量
			/// </summary>
			public Int32 ThreadNum { get; private set; }

			public ReadRule(long startCount, long endCount, Int32 threadNum)
			{
				this.StartCount = startCount;
				this.EndCount = endCount;
				this.ThreadNum = threadNum;
			}

			public bool Match(long rowcount)
			{
				// The start is inclusive and the end exclusive, so adjacent rules share a boundary
				// without overlap.
				return rowcount >= StartCount && rowcount < EndCount;
			}
		}

		private List<ReadRule> readRuleList;

		public FileThreadNumCalculator(IFlowContext flow)
		{
			readRuleList = new List<ReadRule>();
			if (flow.ConfigReader != null && flow.ConfigReader.HasValue("file_read_thread_rule"))
			{
				string configStr = flow.ConfigReader["file_read_thread_rule"];
				string[] ruleArray = configStr.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
				// The sorted keys put the thresholds in ascending order whatever their order in
				// the setting.
				SortedDictionary<int, int> valueDict = new SortedDictionary<int, int>();
				foreach (string ruleStr in ruleArray)
				{
					int pos = ruleStr.IndexOf('=');
					int minSize = 0;
					int threadSize = 0;
					// Entries with no '=' or with nothing before it are skipped.
					if (pos > 0)
					{
						try
						{
							// If either number fails to parse, the exception is swallowed, and a
							// zero left behind drops the entry at the next check. For example,
							// "500=x" gives threadSize 0.
							minSize = int.Parse(ruleStr.Substring(0, pos));
							threadSize = int.Parse(ruleStr.Substring(pos + 1));
						}
						catch (Exception)
						{
						}
						// Zero or negative thresholds and thread counts are discarded.
						if (minSize > 0 && threadSize > 0)
						{
							// Thread counts are capped at 16, so "100=40" becomes 16.
							if (threadSize > 16)
							{
								threadSize = 16;
							}
							// For a repeated threshold, the first entry in the setting wins.
							if (!valueDict.ContainsKey(minSize))
							{
								valueDict.Add(minSize, threadSize);
							}
						}
					}
				}
				if (valueDict.Count > 0)
				{
					List<KeyValuePair<int, int>> sortedValueList= valueDict.ToList();
					var firstRule = sortedValueList[0];
					var lastRule = sortedValueList[sortedValueList.Count - 1];
					// Below the smallest threshold, one thread is used. With "100000=2;1000000=4"
					// the ranges become [0,100000)→1, [100000,1000000)→2 and [1000000,long.MaxValue)→4.
					readRuleList.Add(new ReadRule(0, firstRule.Key, 1));
					for (int i = 0; i < sortedValueList.Count - 1; i++)
					{
						readRuleList.Add(new ReadRule(sortedValueList[i].Key, sortedValueList[i + 1].Key, sortedValueList[i].Value));
					}
					// The upper bound is the long's range, so every larger row count gets the top
					// rule.
					readRuleList.Add(new ReadRule(lastRule.Key, long.MaxValue, lastRule.Value));
				}
			}
			if (readRuleList.Count == 0)
			{
				// Default table: fewer than 50000 rows use 1 thread, fewer than 2000000 use 2, and
				// anything larger uses 4.
				readRuleList.Add(new ReadRule(0, 50000, 1));
				readRuleList.Add(new ReadRule(50000, 2000000, 2));
				readRuleList.Add(new ReadRule(2000000, long.MaxValue, 4));
			}
		}

		/// <summary>
		/// 根据接收到的记录数量信息，对应读取的线程数量
		/// </summary>
		public Int32 GetReadThreadNum(long rowcount)
		{
			foreach (var rule in readRuleList)
			{
				if (rule.Match(rowcount))
				{
					return rule.ThreadNum;
				}
			}
			// A negative row count, or long.MaxValue itself, gets a single thread.
			return 1;
		}
	}
}
