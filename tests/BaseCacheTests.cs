/*
 * xUnit tests that run BaseCache against a live memcached server reached through
 * Initializer.InitClient. Each test seeds its own ItemCache, calls one group of operations
 * (versions, single and batch updates, reads, removals) and asserts both the return values and the
 * server state read back afterwards. Because keys are sorted before comparison, these tests never
 * rely on the index's order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Enyim.Caching;
using Xunit;

namespace Sellerix.Cache.Base.Tests
{
    public class Item
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Each test names its own Key byte, so tests share no entries and can run again on the same
    /// server.
    /// </summary>
    public class ItemCache(byte key) : BaseCache<int, Item>
    {
        protected override byte Key => key;
    }

    public class BaseCacheTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test opens its own client, and
        /// Dispose closes it.
        /// </summary>
        private readonly IMemcachedClient client = Initializer.InitClient();

        public void Dispose() => client.Dispose();

        /// <summary>
        /// Items(2, 3) gives {2: "2", 3: "3"}, so a value read back can be matched to its key by
        /// Name.
        /// </summary>
        private static Dictionary<int, Item> Items(params int[] keys) =>
            keys.ToDictionary(k => k, k => new Item { Name = k.ToString() });

        private static int[] Sorted(IEnumerable<int> keys) => keys.OrderBy(k => k).ToArray();

        [Fact]
        public void InitClient_ArgumentsOverrideSettings_EmptyAddressFallsBack()
        {
            var cache = new ItemCache(1);
            // The empty address still reaches the server, while nothing listens on port 1, so that
            // connection fails and the store returns false instead of throwing.
            using var emptyAddress = Initializer.InitClient("", 11211);
            using var deadPort = Initializer.InitClient("127.0.0.1", 1);

            Assert.True(cache.TryUpdate(1, new Item(), emptyAddress));
            Assert.False(cache.TryUpdate(1, new Item(), deadPort));
        }

        [Fact]
        public void InitCache_Init_ReportsFailureWithoutServer()
        {
            // The test expects both a store and a read through this client to fail.
            using var noServer = InitCache.Init();

            Assert.False(new ItemCache(2).TryUpdate(1, new Item(), noServer));
            Assert.False(new ItemCache(2).TryGet(1, out _, noServer));
        }

        [Fact]
        public void Version_MissingReadsZero_SetVersionIsValid()
        {
            var cache = new ItemCache(4);

            // Cache 3 never has its version set, so the missing entry reads as 0.
            Assert.Equal(0, new ItemCache(3).Version(client));
            Assert.True(cache.SetVersion(client, 7));
            Assert.Equal(7, cache.Version(client));
            Assert.True(cache.IsValidVersion(7, client));
            // Only the stored version, 7, is valid; 6 is not.
            Assert.False(cache.IsValidVersion(6, client));
        }

        [Fact]
        public void TryUpdate_StoresValueSeenByOtherClientsUnderOwnKeyOnly()
        {
            // A second connection reads the value back, so the value is held on the server and not
            // in the client; cache 6 misses key 1 because its Key byte differs.
            using var other = Initializer.InitClient();

            Assert.True(new ItemCache(5).TryUpdate(1, new Item { Name = "one" }, client));
            Assert.Equal("one", new ItemCache(5).Get(1, other).Name);
            Assert.False(new ItemCache(6).TryGet(1, out _, other));
        }

        [Fact]
        public void TryUpdateBatch_ReplacesIndexDeletesObsoleteAndSetsVersion()
        {
            var cache = new ItemCache(7);
            cache.TryUpdate(Items(1, 2), client, 1, out _);

            // The first batch held 1 and 2. The second stores 2 and 3, so count is 2, the index
            // becomes {2, 3}, 1 is deleted and the version becomes 2.
            Assert.True(cache.TryUpdate(Items(2, 3), client, 2, out var count));
            Assert.Equal(2, count);
            Assert.Equal(new[] { 2, 3 }, Sorted(cache.GetInnerKeys(client)));
            Assert.False(cache.TryGet(1, out _, client));
            Assert.Equal(2, cache.Version(client));
        }

        [Fact]
        public void TryUpdateBatch_StopsAtFailedStoreLeavingIndexAndVersion()
        {
            var cache = new ItemCache(8);
            cache.TryUpdate(Items(1), client, 1, out _);
            var batch = Items(2, 3, 4);
            // Larger than the server's largest item, so this store fails.
            batch[3].Name = new string('x', 2_000_000);

            Assert.False(cache.TryUpdate(batch, client, 2, out var count));
            Assert.Equal(1, count);
            Assert.False(cache.TryGet(4, out _, client));
            Assert.Equal(new[] { 1 }, Sorted(cache.GetInnerKeys(client)));
            Assert.Equal(1, cache.Version(client));
        }

        [Fact]
        public void Get_ReadsAllSubsetsExclusionsAndDefaultOnMiss()
        {
            var cache = new ItemCache(9);
            cache.TryUpdate(Items(1, 2, 3), client, 1, out _);

            Assert.Equal(new[] { "1", "2", "3" }, cache.Get(client).Select(i => i.Name).Order());
            // Reading by a key list keeps the requested order, while full and excluding reads are
            // compared only after sorting.
            Assert.Equal(new[] { "1", "3" }, cache.Get(new[] { 1, 3 }, client).Select(i => i.Name));
            Assert.Equal(new[] { "1", "2" }, cache.GetExclude(new[] { 3 }, client).Select(i => i.Name).Order());
            Assert.True(cache.ContainsKey(2, client));
            Assert.False(cache.ContainsKey(4, client));
            // A miss gives an object whose Name is null; the test reads Name, so it expects no
            // null result.
            Assert.Null(cache.Get(4, client).Name);
        }

        [Fact]
        public void Remove_TrimsIndexOnlyWhenValueExisted()
        {
            var cache = new ItemCache(10);
            cache.TryUpdate(Items(1, 2, 3), client, 1, out _);
            // Passing false removes the value but keeps 3 in the index, so the later Remove
            // returns false and the index still lists 1, 2 and 3.
            cache.Remove(3, client, false);

            Assert.False(cache.Remove(3, client));
            Assert.Equal(new[] { 1, 2, 3 }, Sorted(cache.GetInnerKeys(client)));
            Assert.True(cache.Remove(1, client));
            Assert.Equal(new[] { 2, 3 }, Sorted(cache.GetInnerKeys(client)));
            Assert.False(cache.TryGet(1, out _, client));
        }

        [Fact]
        public void RemoveMany_DropsValuesAndTrimsIndex()
        {
            var cache = new ItemCache(11);
            cache.TryUpdate(Items(1, 2), client, 1, out _);

            cache.Remove(new[] { 1 }, client);
            Assert.False(cache.TryGet(1, out _, client));
            Assert.True(cache.TryGet(2, out _, client));
            Assert.Equal(new[] { 2 }, cache.GetInnerKeys(client));
            // RemoveKeys clears the index, after which no inner keys remain.
            Assert.True(cache.RemoveKeys(client));
            Assert.Empty(cache.GetInnerKeys(client));
        }
    }
}
