// Stand-in for EnyimMemcachedCore, which the NuGet registry here does not serve.
using System;
using System.Text;
using System.Text.Json;

namespace Enyim.Caching.Memcached
{
    public enum StoreMode
    {
        Set
    }

    public interface ITranscoder
    {
        byte[] Serialize(object value);

        object Deserialize(byte[] data);
    }

    /// <summary>
    /// Stores a value as its type's name and its JSON text on the next line, so it reads back as
    /// the type it was stored as.
    /// </summary>
    public class DefaultTranscoder : ITranscoder
    {
        public byte[] Serialize(object value) => Encoding.UTF8.GetBytes(
            $"{value.GetType().AssemblyQualifiedName}\n{JsonSerializer.Serialize(value, value.GetType())}");

        public object Deserialize(byte[] data)
        {
            var text = Encoding.UTF8.GetString(data);
            var split = text.IndexOf('\n');
            return JsonSerializer.Deserialize(text[(split + 1)..], Type.GetType(text[..split]));
        }
    }
}
