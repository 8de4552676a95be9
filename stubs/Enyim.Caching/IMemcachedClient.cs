// Stand-in for EnyimMemcachedCore, which the NuGet registry here does not serve.
using System;
using Enyim.Caching.Memcached;

namespace Enyim.Caching
{
    public interface IMemcachedClient : IDisposable
    {
        bool TryGet<T>(string key, out T value);

        T Get<T>(string key);

        bool Store(StoreMode mode, string key, object value);

        bool Remove(string key);
    }
}
