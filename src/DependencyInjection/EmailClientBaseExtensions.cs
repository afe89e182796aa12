/*
 * Registers e-mail sending and runs it in the background. AddEmailClientBase registers the client,
 * its helpers, database attachment storage and EmailQueueSender, a hosted service that loops until
 * the host stops. Each pass reads the PENDING queue ids in one short-lived scope, then sends each
 * row through IEmailClient in a fresh scope, logging and skipping any row that fails. The host
 * must register the database context, because the scoped services here resolve it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Talrenia.Attachments.Common.Helpers;
using Talrenia.Common.Helpers;
using Talrenia.EmailNote.Data;
using Talrenia.EmailNote.Helpers;
using Talrenia.EmailNote.Helpers.OAuth;

namespace Talrenia.EmailNote.Mvc.DependencyInjection
{
    public static class EmailClientBaseExtensions
    {
        /// <summary>
        /// Registers the e-mail client with what it needs, and the background sender. The host
        /// registers IEmailNoteDbContext&lt;TKey&gt;.
        /// </summary>
        public static void AddEmailClientBase<TKey, TEmailClient, TOAuthHelper>(this IServiceCollection services)
            where TKey : struct, IEquatable<TKey>
            where TEmailClient : class, IEmailClient<TKey>
            where TOAuthHelper : class, IOAuthHelper
        {
            services.AddHttpContextAccessor();
            // Binds the EmailClient section of configuration; EmailCommon reads ViewsFolder from
            // it.
            services.AddOptions<EmaiClientOptions>().BindConfiguration("EmailClient");
            // TryAdd keeps a non-generic ILogger that the host has already registered; otherwise
            // one with this category is created per scope.
            services.TryAddScoped<ILogger>(sp => sp.GetRequiredService<ILoggerFactory>().CreateLogger("Talrenia.EmailNote"));
            services.AddScoped<IOAuthHelper, TOAuthHelper>();
            services.AddScoped<IEmailCommon<TKey>, EmailCommon<TKey>>();
            services.AddScoped<IAttachments<TKey>, DatabaseAttachments<TKey>>();
            services.AddScoped<IAttachmentDispatcher<TKey>, DatabaseAttachmentDispatcher<TKey>>();
            services.AddScoped<IEmailClient<TKey>, TEmailClient>();
            // Hosted services are singletons, which is why the sender creates scopes instead of
            // taking the scoped client in its constructor.
            services.AddHostedService<EmailQueueSender<TKey>>();
        }
    }

    /// <summary>
    /// Sends the queued e-mails: each pass sends every PENDING queue row, each through a scope of its
    /// own, then waits a while.
    /// </summary>
    public class EmailQueueSender<TKey> : BackgroundService where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// The wait starts when a pass ends, so a long pass pushes back the next one.
        /// </summary>
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

        private readonly IServiceScopeFactory scopeFactory;
        private readonly ILogger<EmailQueueSender<TKey>> logger;

        public EmailQueueSender(IServiceScopeFactory scopeFactory, ILogger<EmailQueueSender<TKey>> logger)
        {
            this.scopeFactory = scopeFactory;
            this.logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Cancellation during the id query fails the outer filter and ends ExecuteAsync;
                // any other failure is logged and the loop continues.
                try
                {
                    List<TKey> pending;
                    using (IServiceScope scope = scopeFactory.CreateScope())
                    {
                        var db = scope.ServiceProvider.GetRequiredService<IEmailNoteDbContext<TKey>>();
                        // Only ids are read, and this scope ends before sending starts; a row that
                        // is still PENDING when the next pass begins is read again.
                        pending = await db.EmailQueue.Where(a => a.Status == "PENDING").Select(a => a.IDEmailQueue).ToListAsync(stoppingToken);
                    }

                    // Each row gets its own scope, so its own EmailClient, which logs in with that
                    // row's settings.
                    foreach (TKey id in pending)
                    {
                        // This handler has no filter, so a cancellation raised inside SendEmail is
                        // logged like any other error and the next id is tried.
                        try
                        {
                            using (IServiceScope scope = scopeFactory.CreateScope())
                                await scope.ServiceProvider.GetRequiredService<IEmailClient<TKey>>().SendEmail(id);
                        }
                        catch (Exception exception)
                        {
                            logger.LogError(exception);
                        }
                    }
                }
                catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
                {
                    logger.LogError(exception);
                }

                try
                {
                    // A cancelled delay is swallowed, so the while condition, now false, ends the
                    // loop without an exception.
                    await Task.Delay(Interval, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }
    }
}
