/*
 * Registers an email client keyed by a struct type, along with an OAuth helper, and sets up a
 * default distributed cache. Both AddEmailClient overloads end in AddEmailClientBase; the shorter
 * one fills in OAuthHelper as the helper. The cache setup adds a Brotli-compressing hook and a
 * memory wrapper as decorators over the registered IDistributedCache.
 */
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System;
using System.IO.Compression;
using System.Linq;
using Talrenia.AspNetCore.Mvc;
using Talrenia.EmailNote.Helpers;
using Talrenia.EmailNote.Helpers.OAuth;
using Talrenia.EmailNote.Models;
using Talrenia.EmailNote.Mvc.DependencyInjection;
using Talrenia.EmailNote.SMTP.OAuth;

namespace Talrenia.EmailNote.SMTP.DependencyInjection
{
    public static class EmailNoteExtensions
    {
        /// <summary>
        /// Callers that need a custom helper use the three-type-argument overload instead.
        /// </summary>
        public static void AddEmailClient<TKey, TEmailClient>(
            this IServiceCollection services)
            where TKey: struct, IEquatable<TKey> 
            where TEmailClient : class, IEmailClient<TKey>         
            => services.AddEmailClient<TKey, TEmailClient, OAuthHelper>();

        public static void AddEmailClient<TKey, TEmailClient, TOAuthHelper>(
            this IServiceCollection services)
            where TKey : struct, IEquatable<TKey>
            where TEmailClient : class, IEmailClient<TKey>
            where TOAuthHelper : class, IOAuthHelper
        {
            services.AddEmailClientBase<TKey, TEmailClient, TOAuthHelper>();
        }

        public static void AddEmailClientDefaultDistributedCache(
            this IServiceCollection services)
        {
            services.Configure<CompressionInterceptorOptions>(o =>
            {
                o.CompressionLevel = CompressionLevel.Optimal;
            });

            // The in-memory cache is added only when no IDistributedCache registration exists, so
            // a cache the app registered earlier is kept and decorated instead.
            if (services.All(x => x.ServiceType != typeof(IDistributedCache)))
            {
                services.AddDistributedMemoryCache();
            }
            // The two decorators are added in this order, and both wrap whatever IDistributedCache
            // is registered at this point.
            services.AddDecorator<IDistributedCache, HookedDistributedCache<BrotliCompressionInterceptor> >();
            services.AddDecorator<IDistributedCache, MemoryWrappedDistributedCache>();
        }
    }
}
