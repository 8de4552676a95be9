/*
 * Keeps values of one cached kind in memcached, each stored under a key built from the configured
 * prefix, the subclass's byte Key and its inner key. Alongside the values it keeps an index entry
 * listing the present inner keys, and a version entry. A batch TryUpdate writes every value, then
 * rewrites the index (dropping values whose keys fell out of it), then sets the version. Bulk
 * reads walk the index and fetch each value in turn. The client is passed into each call, so the
 * class holds no connection of its own.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Enyim.Caching;
using Enyim.Caching.Memcached;

namespace Sellerix.Cache.Base
{
    public abstract class BaseCache<T, TR> where T : struct where TR : class, new()
    {
        /// <summary>
        /// Separates one subclass's entries from another's; two subclasses returning the same byte
        /// share values, index and version.
        /// </summary>
        protected abstract byte Key { get; }

        /// <summary>
        /// Read from app settings on every access, so each key built uses the current setting.
        /// </summary>
        private static string KeyPrefix =>
            ConfigurationManager.AppSettings["MemCacheKeyPrefix"];

        /// <summary>
        /// A missing version entry reads as 0, so a caller remembering 0 passes IsValidVersion
        /// before any batch has run.
        /// </summary>
        public int Version(IMemcachedClient cacheClient)
        {
            if (!cacheClient.TryGet(GetVersionKey(), out object version))
                return 0;
            return (int)version;
        }

        public bool SetVersion(IMemcachedClient cacheClient, int newVersion) =>
            cacheClient.Store(StoreMode.Set, GetVersionKey(), newVersion);

        public bool IsValidVersion(int lastVersion, IMemcachedClient cacheClient) =>
            lastVersion == Version(cacheClient);


        protected virtual TR GetDefaultValue() => new TR();

        #region Write

        /// <summary>
        /// Writes only the value; the index and version stay untouched, so a new key is not listed
        /// by the enumerating reads until a batch includes it.
        /// </summary>
        public virtual bool TryUpdate(T innerKey, TR value, IMemcachedClient cacheClient) =>
            cacheClient.Store(StoreMode.Set, GetKey(innerKey), value);

        /// <summary>
        /// Stops at the first failed store, and count holds the values already written. For
        /// example, with three entries where the second fails, count is 1, the result is false, and
        /// the index and version are unchanged.
        /// </summary>
        public virtual bool TryUpdate(IDictionary<T, TR> dictionary, IMemcachedClient cacheClient, int newVersion,
            out int count)
        {
            count = 0;
            foreach (var keyValuePair in dictionary)
            {
                if (TryUpdate(keyValuePair.Key, keyValuePair.Value, cacheClient) == false)
                    return false;
                count++;
            }

            // The index is rewritten only after all values are stored, and the version is bumped
            // only once the index is stored, so a matching version implies the batch finished.
            if (UpdateInnerKeys(dictionary.Keys, cacheClient) == false)
                return false;
            SetVersion(cacheClient, newVersion);
            return true;
        }

        public bool ContainsKey(T innerKey, IMemcachedClient cacheClient) =>
            GetInnerKeys(cacheClient).Contains(innerKey);

        /// <summary>
        /// Example: with an old index of {1,2,3} and new keys {2,3,4}, the value for 1 is removed
        /// and the index becomes {2,3,4}. A failure while removing stale keys is swallowed, so the
        /// index is still written.
        /// </summary>
        private bool UpdateInnerKeys(ICollection<T> keys, IMemcachedClient cacheClient)
        {
            try
            {
                var oldInnerKeys = GetInnerKeys(cacheClient);
                if (oldInnerKeys != null)
                {
                    //Если старый список не пустой
                    var obsoleteKeys = oldInnerKeys.Except(keys);
                    // This also trims them from the index entry, which the store below then
                    // replaces.
                    Remove(obsoleteKeys, cacheClient);
                }
            }
            catch (Exception)
            {
            }

            return cacheClient.Store(StoreMode.Set, GetInnerKeysKey(), new HashSet<T>(keys));
        }

        #endregion

        #region Read

        /// <summary>
        /// Возвращает все имеющиесь ключи в кеше для заданного типа кеширования
        /// </summary>
        public IEnumerable<T> GetInnerKeys(IMemcachedClient cacheClient)
        {
            var innerKeys = cacheClient.Get<IEnumerable<T>>(GetInnerKeysKey());
            return innerKeys ?? new List<T>();
        }

        /// <summary>
        /// Возвращает все имеющиесь значения в кеше для заданного типа кеширования
        /// </summary>
        public IEnumerable<TR> Get(IMemcachedClient cacheClient) => GetInnerKeys(cacheClient)
            .Select(innerKey => Get(innerKey, cacheClient));

        /// <summary>
        /// Возвращает выборку значений с исключениями
        /// </summary>
        public IEnumerable<TR> GetExclude(IEnumerable<T> excludeInnerKeys,
            IMemcachedClient cacheClient) => GetInnerKeys(cacheClient)
            .Except(excludeInnerKeys)
            .Select(innerKey => Get(innerKey, cacheClient));

        /// <summary>
        /// Возвращает выборку значений
        /// </summary>
        public IEnumerable<TR> Get(IEnumerable<T> innerKeys, IMemcachedClient cacheClient) =>
            innerKeys.Select(innerKey => Get(innerKey, cacheClient));

        /// <summary>
        /// A miss returns a fresh default (new TR() unless overridden), so use TryGet to tell a
        /// missing entry from a stored default.
        /// </summary>
        public TR Get(T innerKey, IMemcachedClient cacheClient)
        {
            if (TryGet(innerKey, out var value, cacheClient))
                return value;
            return GetDefaultValue();
        }

        public bool TryGet(T innerKey, out TR value, IMemcachedClient cacheClient)
        {
            if (cacheClient.TryGet(GetKey(innerKey), out value))
                return true;
            value = null;
            return false;
        }

        #endregion

        public void Remove(IEnumerable<T> innerKeys, IMemcachedClient cacheClient)
        {
            // Index updates are skipped per key; the index is trimmed of them once afterwards.
            foreach (var k in innerKeys) Remove(k, cacheClient, false);

            // Drops the keys from the index even when removing their values failed.
            cacheClient.Store(StoreMode.Set, GetInnerKeysKey(), new HashSet<T>(GetInnerKeys(cacheClient).Except(innerKeys)));
        }

        /// <summary>
        /// The index is rewritten only when the value was actually removed. Example: with index
        /// {1,2}, removing 1 calls UpdateInnerKeys with [2], which finds 1 obsolete and removes it
        /// again (a no-op), leaving the index as {2}.
        /// </summary>
        public bool Remove(T innerKey, IMemcachedClient cacheClient, bool withInnerKey = true)
        {
            if (cacheClient.Remove(GetKey(innerKey)))
            {
                if (withInnerKey)
                    UpdateInnerKeys(GetInnerKeys(cacheClient).Where(x => !x.Equals(innerKey)).ToList(), cacheClient);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Deletes only the index. The values and the version remain, so the enumerating reads
        /// return nothing while TryGet still finds the values.
        /// </summary>
        public bool RemoveKeys(IMemcachedClient cacheClient) =>
            cacheClient.Remove(GetInnerKeysKey());


        /// <summary>
        /// Example: with prefix "shop", Key 5 and inner key 42, the value key is "shop.5:42", the
        /// index key "shop.5:Keys" and the version key "shop.v:5".
        /// </summary>
        private static string GetKey(byte key) => $"{KeyPrefix}.{key}";

        private string GetVersionKey() => $"{KeyPrefix}.v:{Key}";

        private string GetInnerKeysKey() => $"{GetKey(Key)}:Keys";

        private string GetKey(T innerKey) => $"{GetKey(Key)}:{innerKey}";
    }
}
