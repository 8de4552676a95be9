// Stand-in for EnyimMemcachedCore, which the NuGet registry here does not serve.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Enyim.Caching.Configuration;
using Enyim.Caching.Memcached;
using Microsoft.Extensions.Logging;

namespace Enyim.Caching
{
    /// <summary>
    /// Speaks memcached's text protocol to the first server of the options over one connection.
    /// No server, a failed connection or an unexpected reply gives false or a miss, never a throw;
    /// a broken connection is dropped so the next call connects again.
    /// </summary>
    public class MemcachedClient : IMemcachedClient
    {
        private readonly MemcachedClientConfiguration configuration;
        private readonly object gate = new();
        private TcpClient tcp;
        private Stream stream;

        public MemcachedClient(ILoggerFactory loggerFactory, MemcachedClientConfiguration configuration) =>
            this.configuration = configuration;

        public bool TryGet<T>(string key, out T value)
        {
            Call($"get {key}", null, out var data);
            if (data != null && configuration.Transcoder.Deserialize(data) is T item)
            {
                value = item;
                return true;
            }

            value = default;
            return false;
        }

        public T Get<T>(string key) => TryGet(key, out T value) ? value : default;

        public bool Store(StoreMode mode, string key, object value)
        {
            var data = configuration.Transcoder.Serialize(value);
            return Call($"{mode.ToString().ToLowerInvariant()} {key} 0 0 {data.Length}", data, out _) == "STORED";
        }

        public bool Remove(string key) => Call($"delete {key}", null, out _) == "DELETED";

        public void Dispose() => Drop();

        /// <summary>
        /// Sends one command and returns the first line of its reply, or null when the server
        /// can't be reached; a VALUE reply's data comes back in value.
        /// </summary>
        private string Call(string command, byte[] data, out byte[] value)
        {
            value = null;
            lock (gate)
            {
                try
                {
                    if (stream == null)
                    {
                        var (host, port) = configuration.Options.Servers[0];
                        tcp = new TcpClient(host, port);
                        stream = new BufferedStream(tcp.GetStream());
                    }

                    stream.Write(Encoding.UTF8.GetBytes(command + "\r\n"));
                    if (data != null)
                    {
                        stream.Write(data);
                        stream.Write("\r\n"u8);
                    }
                    stream.Flush();

                    var reply = ReadLine();
                    if (reply.StartsWith("VALUE "))
                    {
                        value = new byte[int.Parse(reply.Split(' ')[3])];
                        stream.ReadExactly(value);
                        ReadLine();
                        ReadLine();
                    }
                    return reply;
                }
                catch (Exception)
                {
                    Drop();
                    value = null;
                    return null;
                }
            }
        }

        private string ReadLine()
        {
            var line = new StringBuilder();
            for (int b; (b = stream.ReadByte()) != '\n';)
            {
                if (b < 0)
                    throw new IOException("Connection closed");
                if (b != '\r')
                    line.Append((char)b);
            }

            return line.ToString();
        }

        private void Drop()
        {
            tcp?.Dispose();
            tcp = null;
            stream = null;
        }
    }
}
