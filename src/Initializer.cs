/*
 * Builds a memcached client for a single server with logging discarded, taking the address and
 * port from app settings when the caller does not supply them.
 */
using System.Configuration;
using Enyim.Caching;
using Enyim.Caching.Configuration;
using Enyim.Caching.Memcached;
using Microsoft.Extensions.Logging.Abstractions;

namespace Sellerix.Cache.Base
{
    public static class Initializer
    {
        public static IMemcachedClient InitClient(string address = null, int? port = null)
        {
            // An empty string also falls back to the setting.
            if (string.IsNullOrEmpty(address))
                address = ConfigurationManager.AppSettings.Get("enyimMemcached.Server");
            if (!port.HasValue)
                port = int.Parse(ConfigurationManager.AppSettings.Get("enyimMemcached.Port"));
            var options = new MemcachedClientOptions();
            options.AddServer(address, port.Value);
            var loggerFactory = new NullLoggerFactory();
            var configuration =
                new MemcachedClientConfiguration(loggerFactory, options, transcoder: new DefaultTranscoder());
            return new MemcachedClient(loggerFactory, configuration);
        }
    }
}
