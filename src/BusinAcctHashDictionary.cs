/*
 * Stores long keys with short values behind the base class's reader/writer lock, and adds batch
 * inserts that take the write lock once per batch. The batch inserts read the key and value arrays
 * through pinned pointers. The ignore variant keeps values already present, and the update variant
 * overwrites them.
 */
using System;
using JalviRel.Collections;

namespace JalviRel.Module.Pub.Sys
{
	/// <summary>
	/// 业务帐号分布存储哈希表
	/// </summary>
	public class BusinAcctHashDictionary : RWLockDictionary<long, short> 
	{
		public BusinAcctHashDictionary(int capacity) :
			base (capacity)
		{
		}

		/// <summary>
		/// [内部接口] 忽略批量增加的方法之一内核实现
		/// </summary>
		private unsafe void AddOrIgnoreBatchInternal(Int64 *pKeyBase, Int16 *pValueBase, Int32 index, Int32 count)
		{
			Int32 i = index;
			Int64 *pKey = pKeyBase + index;
			Int16 *pValue = pValueBase + index;
			// The loop runs from index up to count - 1, so count acts as an end position. With the
			// callers' index of 0 it is also the number of pairs. Pointer reads are not
			// bounds-checked, so count must stay within both arrays' lengths.
			while (i < count)
			{
				// Within one batch, the first occurrence of a repeated key is the one kept.
				if (!baseCollection.ContainsKey(*pKey))
				{
					baseCollection.Add(*pKey, *pValue);
				}
				i += 1;
				pKey += 1;
				pValue += 1;
			}
		}

		/// <summary>
		/// [线程安全] 忽略批量增加：优化性能。具备锁系列
		/// </summary>
		public unsafe override void AddOrIgnoreBatch(Int64[] keyList, Int16[] valueList, Int32 count)
		{
			try
			{
				// A single write lock covers the whole batch, so readers never see half of it
				// applied.
				collectionLock.EnterWriteLock();
				// Pinning stops the garbage collector from moving the arrays while raw pointers
				// into them are in use.
				fixed (Int64 *pKeyListBase = keyList)
				{
					fixed (Int16 *pValueListBase = valueList)
					{
						AddOrIgnoreBatchInternal(pKeyListBase, pValueListBase, 0, count);
					}
				}
			}
			finally
			{
				collectionLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// [内部接口] 重复存在替换的方法之一内核实现
		/// </summary>
		private unsafe void AddOrUpdateBatchInternal(Int64 *pKeyBase, Int16 *pValueBase, Int32 index, Int32 count)
		{
			Int32 i = index;
			Int64 *pKey = pKeyBase + index;
			Int16 *pValue = pValueBase + index;
			while (i < count)
			{
				// The indexer overwrites, so for a repeated key the last pair in the batch wins.
				baseCollection[*pKey] = *pValue;
				i += 1;
				pKey += 1;
				pValue += 1;
			}
		}

		/// <summary>
		/// [线程安全] 重复存在替换的方法之一：性能优化性能。具备锁系列
		/// </summary>
		public unsafe override void AddOrUpdateBatch(Int64[] keyList, Int16[] valueList, Int32 count)
		{
			try
			{
				collectionLock.EnterWriteLock();
				fixed (Int64 *pKeyListBase = keyList)
				{
					fixed (Int16 *pValueListBase = valueList)
					{
						AddOrUpdateBatchInternal(pKeyListBase, pValueListBase, 0, count);
					}
				}
			}
			finally
			{
				collectionLock.ExitWriteLock();
			}
		}
	}
}
