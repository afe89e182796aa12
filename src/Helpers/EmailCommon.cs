using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Dynamic;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using MimeKit;
using RazorLight;
using Talrenia.Common.Email;
using Talrenia.EmailNote.Data;
using Talrenia.EmailNote.Models;

namespace Talrenia.EmailNote.Helpers
{
    /// <summary>
    /// Renders templates with RazorLight, splits and checks addresses and finds a user's settings.
    /// </summary>
    public class EmailCommon<TKey> : IEmailCommon<TKey> where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// One engine per views folder; each keeps its compiled templates in memory.
        /// </summary>
        private static readonly ConcurrentDictionary<string, RazorLightEngine> Engines = new ConcurrentDictionary<string, RazorLightEngine>();

        private readonly IEmailNoteDbContext<TKey> db;
        private readonly string viewsFolder;

        public EmailCommon(IEmailNoteDbContext<TKey> db, IOptions<EmaiClientOptions> options, IHostEnvironment environment)
        {
            this.db = db;
            viewsFolder = Path.Combine(environment.ContentRootPath, options.Value.ViewsFolder);
        }

        /// <summary>
        /// Renders body and subject with the ViewBag; with a view name set, the view file of that
        /// name is rendered instead of the body.
        /// </summary>
        public virtual async Task<EmailTemplateRenderResult> RenderTemplate(string body, string subject, TKey RecordID, string viewName, Dictionary<string, object> ViewBag = null)
        {
            RazorLightEngine engine = Engines.GetOrAdd(viewsFolder, root => new RazorLightEngineBuilder()
                .UseFileSystemProject(root)
                .UseMemoryCachingProvider()
                .Build());

            ExpandoObject viewBag = DictionaryToViewBag(ViewBag);
            EmailTemplateRenderResult result = new EmailTemplateRenderResult();

            // Templates are cached under a key that changes with their text.
            if (!string.IsNullOrWhiteSpace(viewName))
                result.RenderedBody = await engine.CompileRenderAsync<object>(viewName, null, viewBag);
            else
                result.RenderedBody = await engine.CompileRenderStringAsync<object>($"{RecordID}-body-{body?.GetHashCode()}", body ?? "", null, viewBag);

            result.RenderedSubject = await engine.CompileRenderStringAsync<object>($"{RecordID}-subject-{subject?.GetHashCode()}", subject ?? "", null, viewBag);
            return result;
        }

        public virtual ExpandoObject DictionaryToViewBag(Dictionary<string, object> ViewBag)
        {
            ExpandoObject expando = new ExpandoObject();
            IDictionary<string, object> values = expando;

            if (ViewBag != null)
            {
                foreach (var item in ViewBag)
                    values[item.Key] = item.Value;
            }

            return expando;
        }

        /// <summary>
        /// Adds each address of a list delimited by commas, semicolons or line breaks.
        /// </summary>
        public virtual void SplitEmailAddresses(string addresses, InternetAddressList collection)
        {
            foreach (string address in SplitEmailAddresses(addresses))
                collection.Add(new MailboxAddress(address, address));
        }

        public virtual List<string> SplitEmailAddresses(string addresses)
        {
            if (string.IsNullOrWhiteSpace(addresses))
                return new List<string>();

            return addresses.Split(',', ';', '\r', '\n').Select(a => a.Trim()).Where(a => !string.IsNullOrWhiteSpace(a)).ToList();
        }

        /// <summary>
        /// The user's settings, else the first default user's; with neither, empty settings.
        /// </summary>
        public virtual async Task<IConfigurationSettings<TKey>> GetConfigurationSettings(string userName)
        {
            IEmailNoteUserSettings<TKey> settings = await db.EmailNoteUserSettings
                .Where(a => a.UserName == userName && a.UserName != null)
                .FirstOrDefaultAsync();

            if (settings == null)
                settings = await db.EmailNoteUserSettings.Where(a => a.DefaultUser).FirstOrDefaultAsync();

            return settings ?? db.EmailNoteUserSettings.New();
        }

        public virtual bool IsValidEmail(string email)
        {
            return !string.IsNullOrWhiteSpace(email) && new EmailAddressAttribute().IsValid(email);
        }
    }
}
