/*
 * Wraps an IDistributedCache in decorators. HookedDistributedCache runs each value through an
 * interceptor: OnSet runs before the value reaches the inner cache, and OnGet runs after it comes
 * back. BrotliCompressionInterceptor is one such interceptor, compressing on write and
 * decompressing on read. MemoryWrappedDistributedCache keeps a process-local copy of every value
 * set through it, answers reads from that copy first, and writes every set and remove through to
 * the inner cache. AddDecorator builds on an existing registration, so TService must be registered
 * before it is called.
 */
using System.IO.Compression;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace Talrenia.AspNetCore.Mvc
{
    public static class DecoratorExtensions
    {
        /// <summary>
        /// Wraps the registered TService in TDecorator, which receives the earlier one in its
        /// constructor.
        /// </summary>
        public static IServiceCollection AddDecorator<TService, TDecorator>(this IServiceCollection services) where TDecorator : TService
        {
            return services.Decorate<TService, TDecorator>();
        }
    }

    /// <summary>
    /// Changes cached values on their way into and out of a distributed cache.
    /// </summary>
    public interface IDistributedCacheInterceptor
    {
        /// <summary>
        /// Receives the value as the caller handed it and returns the bytes that the inner cache
        /// actually stores.
        /// </summary>
        byte[] OnSet(byte[] value);
        /// <summary>
        /// Receives whatever the inner cache returned, which is null for a missing key, so an
        /// implementation has to let null through.
        /// </summary>
        byte[] OnGet(byte[] value);
    }

    public class CompressionInterceptorOptions
    {
        /// <summary>
        /// Optimal applies unless configuration sets another level; the level only matters when
        /// writing, since decompression takes none.
        /// </summary>
        public CompressionLevel CompressionLevel { get; set; } = CompressionLevel.Optimal;
    }

    /// <summary>
    /// Stores values Brotli-compressed and hands them back decompressed.
    /// </summary>
    public class BrotliCompressionInterceptor : IDistributedCacheInterceptor
    {
        private readonly CompressionLevel level;

        public BrotliCompressionInterceptor(IOptions<CompressionInterceptorOptions> options)
        {
            // Read once at construction, so a later change to the options does not reach an
            // existing instance.
            level = options.Value.CompressionLevel;
        }

        public byte[] OnSet(byte[] value)
        {
            using (var output = new MemoryStream())
            {
                // The Brotli stream must be disposed before ToArray, because disposing writes its
                // final block into output; ToArray still works on the MemoryStream after the
                // Brotli stream has closed it.
                using (var brotli = new BrotliStream(output, level))
                    brotli.Write(value, 0, value.Length);
                return output.ToArray();
            }
        }

        public byte[] OnGet(byte[] value)
        {
            // A cache miss stays null, so the caller still sees the miss instead of a
            // decompression error.
            if (value == null)
                return null;

            // Every stored value is read as Brotli data; bytes that were not compressed by OnSet
            // make this read throw.
            using (var brotli = new BrotliStream(new MemoryStream(value), CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                brotli.CopyTo(output);
                return output.ToArray();
            }
        }
    }

    /// <summary>
    /// Passes every value through TInterceptor on its way into and out of the inner cache.
    /// </summary>
    public class HookedDistributedCache<TInterceptor> : IDistributedCache where TInterceptor : IDistributedCacheInterceptor
    {
        private readonly IDistributedCache inner;
        private readonly TInterceptor interceptor;

        public HookedDistributedCache(IDistributedCache inner, IServiceProvider services)
        {
            this.inner = inner;
            // Takes the interceptor from the container if it is registered there; otherwise it
            // builds one and resolves its constructor arguments from services, which for
            // BrotliCompressionInterceptor means IOptions<CompressionInterceptorOptions>.
            interceptor = ActivatorUtilities.GetServiceOrCreateInstance<TInterceptor>(services);
        }

        public byte[] Get(string key) => interceptor.OnGet(inner.Get(key));
        public async Task<byte[]> GetAsync(string key, CancellationToken token = default) => interceptor.OnGet(await inner.GetAsync(key, token));
        public void Set(string key, byte[] value, DistributedCacheEntryOptions options) => inner.Set(key, interceptor.OnSet(value), options);
        public Task SetAsync(string key, byte[] value, DistributedCacheEntryOptions options, CancellationToken token = default) => inner.SetAsync(key, interceptor.OnSet(value), options, token);
        /// <summary>
        /// Refresh and Remove carry no value, so they skip the interceptor and go straight to the
        /// inner cache.
        /// </summary>
        public void Refresh(string key) => inner.Refresh(key);
        public Task RefreshAsync(string key, CancellationToken token = default) => inner.RefreshAsync(key, token);
        public void Remove(string key) => inner.Remove(key);
        public Task RemoveAsync(string key, CancellationToken token = default) => inner.RemoveAsync(key, token);
    }

    /// <summary>
    /// Keeps an in-memory copy of the values set through it in front of the inner cache, and
    /// writes through to the inner cache.
    /// </summary>
    public class MemoryWrappedDistributedCache : IDistributedCache
    {
        private readonly IDistributedCache inner;
        /// <summary>
        /// Owned by this instance and held only in this process, so a write made elsewhere to the
        /// same key is not seen here until the local copy expires.
        /// </summary>
        private readonly MemoryCache memory = new MemoryCache(new MemoryCacheOptions());

        public MemoryWrappedDistributedCache(IDistributedCache inner)
        {
            this.inner = inner;
        }

        /// <summary>
        /// A local hit returns without touching the inner cache, and a value read from the inner
        /// cache is not copied into memory; only Set and SetAsync fill the local copy.
        /// </summary>
        public byte[] Get(string key) => memory.TryGetValue(key, out byte[] value) ? value : inner.Get(key);

        public async Task<byte[]> GetAsync(string key, CancellationToken token = default) => memory.TryGetValue(key, out byte[] value) ? value : await inner.GetAsync(key, token);

        public void Set(string key, byte[] value, DistributedCacheEntryOptions options)
        {
            // The inner cache is written first, so if it throws, no local copy is made that the
            // inner cache lacks.
            inner.Set(key, value, options);
            SetMemory(key, value, options);
        }

        public async Task SetAsync(string key, byte[] value, DistributedCacheEntryOptions options, CancellationToken token = default)
        {
            await inner.SetAsync(key, value, options, token);
            SetMemory(key, value, options);
        }

        public void Refresh(string key)
        {
            // Reading a MemoryCache entry resets its sliding expiration, so this refreshes the
            // local copy; the value itself is discarded.
            memory.TryGetValue(key, out _);
            inner.Refresh(key);
        }

        public Task RefreshAsync(string key, CancellationToken token = default)
        {
            memory.TryGetValue(key, out _);
            return inner.RefreshAsync(key, token);
        }

        public void Remove(string key)
        {
            memory.Remove(key);
            inner.Remove(key);
        }

        public Task RemoveAsync(string key, CancellationToken token = default)
        {
            memory.Remove(key);
            return inner.RemoveAsync(key, token);
        }

        private void SetMemory(string key, byte[] value, DistributedCacheEntryOptions options)
        {
            // The expirations are copied so that the local copy expires along with the inner
            // entry; when options set none, the local entry does not expire. For example, a
            // SlidingExpiration of 10 minutes keeps the copy for 10 minutes after its last read or
            // refresh.
            memory.Set(key, value, new MemoryCacheEntryOptions
            {
                AbsoluteExpiration = options.AbsoluteExpiration,
                AbsoluteExpirationRelativeToNow = options.AbsoluteExpirationRelativeToNow,
                SlidingExpiration = options.SlidingExpiration
            });
        }
    }
}
