// Stand-in for the host's collections (JalviRel.Collections): a dictionary behind a reader-writer
// lock.
using System.Collections.Generic;
using System.Threading;

namespace JalviRel.Collections
{
    public abstract class RWLockDictionary<TKey, TValue>
    {
        protected Dictionary<TKey, TValue> baseCollection;
        protected ReaderWriterLockSlim collectionLock = new ReaderWriterLockSlim();

        public RWLockDictionary(int capacity)
        {
            baseCollection = new Dictionary<TKey, TValue>(capacity);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            try
            {
                collectionLock.EnterReadLock();
                return baseCollection.TryGetValue(key, out value);
            }
            finally
            {
                collectionLock.ExitReadLock();
            }
        }

        public abstract void AddOrIgnoreBatch(TKey[] keyList, TValue[] valueList, int count);

        public abstract void AddOrUpdateBatch(TKey[] keyList, TValue[] valueList, int count);
    }
}
