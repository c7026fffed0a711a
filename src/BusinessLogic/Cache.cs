using Microsoft.Extensions.Caching.Memory;

namespace Orquesta.BusinessLogic
{
    /// <summary>
    /// ICache over ASP.NET's IMemoryCache; Program.cs registers it as a singleton.
    /// </summary>
    public class Cache : ICache
    {
        private readonly IMemoryCache _memoryCache;

        public Cache(IMemoryCache memoryCache)
        {
            _memoryCache = memoryCache;
        }

        public object? Get(string key) => _memoryCache.Get(key);

        public void Set(string key, object? value) => _memoryCache.Set(key, value);

        public void Set(string key, object? value, TimeSpan expiracion) => _memoryCache.Set(key, value, expiracion);

        public void Remove(string key) => _memoryCache.Remove(key);
    }
}
