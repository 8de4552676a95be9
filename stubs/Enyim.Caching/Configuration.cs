// Stand-in for EnyimMemcachedCore, which the NuGet registry here does not serve.
using System.Collections.Generic;
using Enyim.Caching.Memcached;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Enyim.Caching.Configuration
{
    public class MemcachedClientOptions
    {
        internal List<(string Host, int Port)> Servers { get; } = new();

        public void AddServer(string address, int port) => Servers.Add((address, port));
    }

    /// <summary>
    /// Only the options and the transcoder are used; a null transcoder means DefaultTranscoder.
    /// </summary>
    public class MemcachedClientConfiguration
    {
        public MemcachedClientConfiguration(ILoggerFactory loggerFactory, MemcachedClientOptions options,
            IConfiguration configuration = null, ITranscoder transcoder = null, object keyTransformer = null)
        {
            Options = options;
            Transcoder = transcoder ?? new DefaultTranscoder();
        }

        internal MemcachedClientOptions Options { get; }

        internal ITranscoder Transcoder { get; }
    }
}
