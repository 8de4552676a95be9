/*
 * Creates a Memcached client from default client options, passing null for every other constructor
 * argument.
 */
using Enyim.Caching;
using Enyim.Caching.Configuration;
using Microsoft.Extensions.Configuration;

namespace Sellerix.Cache.Base
{
    public class InitCache
    {
        public static MemcachedClient Init()
        {
            var memConfig = new MemcachedClientConfiguration(null, new MemcachedClientOptions(), null, null, null);
            // Each call builds and returns a new client instance.
            return new MemcachedClient(null, memConfig);
        }
    }
}
