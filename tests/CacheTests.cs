/*
 * Checks the default distributed cache layered over an IDistributedCache registered earlier.
 * Values read back intact, the underlying cache holds a Brotli-compressed copy, a read still
 * succeeds from memory after the underlying entry is gone, and removal clears both layers.
 */
using System.IO.Compression;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Talrenia.EmailNote.SMTP.DependencyInjection;
using Xunit;

namespace Talrenia.EmailNote.SMTP.Tests
{
    public class CacheTests
    {
        [Fact]
        public async Task DefaultDistributedCacheCompressesIntoTheEarlierCacheBehindAMemoryCopy()
        {
            var services = new ServiceCollection();
            var baseCache = new MemoryDistributedCache(Options.Create(new MemoryDistributedCacheOptions()));
            services.AddSingleton<IDistributedCache>(baseCache);
            // Registered after the underlying cache, which it wraps and writes through to.
            services.AddEmailClientDefaultDistributedCache();
            var cache = services.BuildServiceProvider().GetRequiredService<IDistributedCache>();
            // "compress me " repeated 100 times is 1200 characters, which compresses well.
            string value = string.Concat(Enumerable.Repeat("compress me ", 100));

            await cache.SetStringAsync("key", value);

            Assert.Equal(value, await cache.GetStringAsync("key"));
            byte[] stored = await baseCache.GetAsync("key");
            Assert.True(stored.Length < value.Length);
            // Decompressing the stored bytes with Brotli must give back the original text.
            using (var brotli = new BrotliStream(new MemoryStream(stored), CompressionMode.Decompress))
            using (var reader = new StreamReader(brotli))
                Assert.Equal(value, reader.ReadToEnd());
            // Deleting only from the underlying cache shows that the next read is served from the
            // memory copy.
            await baseCache.RemoveAsync("key");
            Assert.Equal(value, await cache.GetStringAsync("key"));

            await cache.SetStringAsync("key", value);
            // Removing through the wrapper must clear the memory copy and the underlying entry
            // alike.
            await cache.RemoveAsync("key");
            Assert.Null(await cache.GetAsync("key"));
            Assert.Null(await baseCache.GetAsync("key"));
        }
    }
}
