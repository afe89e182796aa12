/*
 * Declares the e-mail client contract over a struct key type: queueing stored notes, building
 * notes from raw bodies or Razor templates, rendering, address splitting and checking, settings
 * lookup and view bags filled by SQL. The queueing and templated calls return a QueueEmailResult
 * holding the note key, the queue-row key and the stored note. SendEmail takes such a queue key.
 * Rendering returns an EmailTemplateRenderResult, and EmaiClientOptions names the folder that
 * view-based templates are read from.
 */
using System.Dynamic;
using MimeKit;
using Talrenia.Common.Email;
using Talrenia.EmailNote.Models;

namespace Talrenia.EmailNote.Helpers
{
    /// <summary>
    /// Queues e-mails in the database, renders templates and sends queued e-mails.
    /// </summary>
    public interface IEmailClient<TKey> where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// Queues an already stored note again; each call adds a new PENDING queue row, so two
        /// calls leave two rows for one note.
        /// </summary>
        Task<QueueEmailResult<TKey>> QueueEmail(TKey IDEmailNote, IConfigurationSettings<TKey> configurationSettings);
        /// <summary>
        /// Stores the note with FromAddress taken from the settings, each attachment linked under
        /// table name EmailNote, and a PENDING row with zero attempts; if one attachment fails, the
        /// note and earlier files are undone and a DbUpdateException surfaces.
        /// </summary>
        Task<QueueEmailResult<TKey>> QueueEmail(IEmailNote<TKey> message, IConfigurationSettings<TKey> configurationSettings, List<EmailAttachment> attachments = null);
        void SplitEmailAddresses(string addresses, InternetAddressList collection);
        List<string> SplitEmailAddresses(string addresses);
        Task SendEmail(TKey IDEmailQueue);
        /// <summary>
        /// Wraps the body as
        /// &lt;html&gt;&lt;head&gt;&lt;/head&gt;&lt;body&gt;…&lt;/body&gt;&lt;/html&gt;, marks it
        /// HTML and queues it; a blank address such as " " throws EmailCreationException.
        /// </summary>
        Task<QueueEmailResult<TKey>> ConstructEmail(string emailAddress, IConfigurationSettings<TKey> configurationSettings, string template, string subject, List<EmailAttachment> attachments = null, string CCAddress = null, string BCCAddress = null, string ReplyTo = null);
        /// <summary>
        /// Blank entries in the address list are dropped and the rest joined with commas; a null CC
        /// falls back to the template's, while a given BCC replaces the template's.
        /// </summary>
        Task<QueueEmailResult<TKey>> TemplatedEmailRazor(List<string> emailAddress, IConfigurationSettings<TKey> configurationSettings, TKey IDEmailTemplate, Dictionary<string, object> ViewBag = null, List<EmailAttachment> attachments = null, List<string> CCAddress = null, List<string> BCCAddress = null);
        Task<QueueEmailResult<TKey>> TemplatedEmailRazor(string emailAddress, IConfigurationSettings<TKey> configurationSettings, TKey IDEmailTemplate, Dictionary<string, object> ViewBag = null, List<EmailAttachment> attachments = null, string CCAddress = null, string BCCAddress = null, string ReplyToAddress = null);
        Task<QueueEmailResult<TKey>> TemplatedEmailRazor(TemplatedEmailRazorOptions<TKey> options);
        /// <summary>
        /// When EmailTemplateViewSys is set, that view from the views folder is rendered instead of
        /// EmailBody; the subject is rendered either way.
        /// </summary>
        Task<EmailTemplateRenderResult> RenderTemplate(IEmailTemplate<TKey> emailTemplate, Dictionary<string, object> ViewBag = null);
        Task<EmailTemplateRenderResult> RenderTemplate(string body, string subject, TKey RecordID, string MainTableName, Dictionary<string, object> ViewBag = null);
        ExpandoObject DictionaryToViewBag(Dictionary<string, object> ViewBag);
        /// <summary>
        /// A user with no settings row gets the row marked DefaultUser.
        /// </summary>
        Task<IConfigurationSettings<TKey>> GetConfigurationSettings(string userName);
        /// <summary>
        /// Returns one row as column name to value, with SQL NULL as null, and an empty dictionary
        /// when no row matches.
        /// </summary>
        Task<Dictionary<string, object>> SQLViewBag(string sql);
        Task<List<Dictionary<string, object>>> SQLViewBagList(string sql);
        /// <summary>
        /// Stores the query's rows as a list of dictionaries in the view bag under SubtableName.
        /// </summary>
        Task SQLViewBagSubtable(string SubtableName, string sql, Dictionary<string, object> ViewBag);
        /// <summary>
        /// False for null and for text that is not an address.
        /// </summary>
        bool IsValidEmail(string email);
        Task<QueueEmailResult<TKey>> SendTemplatedEmail(List<string> emailAddress, IConfigurationSettings<TKey> configurationSettings, TKey IDEmailTemplate, Dictionary<string, object> templateData = null, List<EmailAttachment> attachments = null, List<string> CCAddress = null, List<string> BCCAddress = null);
        Task<QueueEmailResult<TKey>> SendTemplatedEmail(string emailAddress, IConfigurationSettings<TKey> configurationSettings, TKey IDEmailTemplate, Dictionary<string, object> templateData = null, List<EmailAttachment> attachments = null, string CCAddress = null, string BCCAddress = null, string ReplyToAddress = null);
        Task<QueueEmailResult<TKey>> SendTemplatedEmail(SendTemplatedEmailOptions<TKey> options);
        Task<QueueEmailResult<TKey>> SendTemplatedEmail(TemplatedEmailOptions<TKey> options);
    }

    /// <summary>
    /// Rendering, address splitting, validation and the settings lookup shared by e-mail clients.
    /// </summary>
    public interface IEmailCommon<TKey> where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// Here the fourth text parameter is named viewName, where the IEmailClient overload names
        /// it MainTableName.
        /// </summary>
        Task<EmailTemplateRenderResult> RenderTemplate(string body, string subject, TKey RecordID, string viewName, Dictionary<string, object> ViewBag = null);
        ExpandoObject DictionaryToViewBag(Dictionary<string, object> ViewBag);
        void SplitEmailAddresses(string addresses, InternetAddressList collection);
        List<string> SplitEmailAddresses(string addresses);
        Task<IConfigurationSettings<TKey>> GetConfigurationSettings(string userName);
        bool IsValidEmail(string email);
    }

    /// <summary>
    /// The stored note and queue row of a queued e-mail.
    /// </summary>
    public class QueueEmailResult<TKey> where TKey : struct, IEquatable<TKey>
    {
        public TKey IDEmailNote { get; set; }
        public TKey IDEmailQueue { get; set; }
        /// <summary>
        /// The stored note as queued, with its rendered body and resolved addresses.
        /// </summary>
        public IEmailNote<TKey> message { get; set; }
    }

    public class EmailTemplateRenderResult
    {
        public string RenderedBody { get; set; }
        public string RenderedSubject { get; set; }
    }

    /// <summary>
    /// The tests set ViewsFolder to an absolute temporary folder through the
    /// EmailClient__ViewsFolder variable.
    /// </summary>
    public class EmaiClientOptions
    {
        /// <summary>
        /// Folder of the Razor views that templates name, relative to the content root.
        /// </summary>
        public string ViewsFolder { get; set; } = "EmailViews";
    }
}
