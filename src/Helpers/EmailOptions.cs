/*
 * Carries the inputs for queueing an e-mail from a stored template. Both option classes hold the
 * same recipients, settings, attachments and table links, and differ only in whether the template
 * values are called ViewBag or TemplateData. TemplatedEmailRazorOptions adds nothing to its base.
 */
using Talrenia.Common.Email;
using Talrenia.Common.Models;

namespace Talrenia.EmailNote.Helpers
{
    /// <summary>
    /// A templated e-mail found by the template's title, linked to table records once queued.
    /// </summary>
    public class TemplatedEmailOptions<TKey> where TKey : struct, IEquatable<TKey>
    {
        public string EmailTemplateTitle { get; set; }
        public List<string> EmailAddress { get; set; } = new List<string>();
        public IConfigurationSettings<TKey> ConfigurationSettings { get; set; }
        public IDictionary<string, object> ViewBag { get; set; } = new Dictionary<string, object>();
        /// <summary>
        /// Unlike EmailAddress, ViewBag and TableLinks, which start empty, Attachments, CCAddress
        /// and BCCAddress start as null, so code reading them has to allow for null.
        /// </summary>
        public List<EmailAttachment> Attachments { get; set; }
        public List<string> CCAddress { get; set; }
        public List<string> BCCAddress { get; set; }
        public List<TableLink<TKey>> TableLinks { get; set; } = new List<TableLink<TKey>>();
    }

    public class TemplatedEmailRazorOptions<TKey> : TemplatedEmailOptions<TKey> where TKey : struct, IEquatable<TKey>
    {
    }

    /// <summary>
    /// Like TemplatedEmailOptions, with the template's values given as TemplateData.
    /// </summary>
    public class SendTemplatedEmailOptions<TKey> where TKey : struct, IEquatable<TKey>
    {
        public string EmailTemplateTitle { get; set; }
        public List<string> EmailAddress { get; set; } = new List<string>();
        public IConfigurationSettings<TKey> ConfigurationSettings { get; set; }
        public IDictionary<string, object> TemplateData { get; set; } = new Dictionary<string, object>();
        /// <summary>
        /// Here too, Attachments, CCAddress and BCCAddress start as null, while the other
        /// collections start empty.
        /// </summary>
        public List<EmailAttachment> Attachments { get; set; }
        public List<string> CCAddress { get; set; }
        public List<string> BCCAddress { get; set; }
        public List<TableLink<TKey>> TableLinks { get; set; } = new List<TableLink<TKey>>();
    }
}
