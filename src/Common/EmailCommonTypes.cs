namespace Talrenia.Common
{
    /// <summary>
    /// Thrown when an e-mail can't be built, such as for a blank address or a missing template.
    /// </summary>
    public class EmailCreationException : Exception
    {
        public EmailCreationException(string message) : base(message)
        {
        }
    }
}

namespace Talrenia.Common.Email
{
    /// <summary>
    /// The settings an e-mail is queued and sent with.
    /// </summary>
    public interface IConfigurationSettings<TKey> where TKey : struct, IEquatable<TKey>
    {
        TKey IDEmailNoteUserSettings { get; set; }
        string EmailAddress { get; set; }
        string EmailSmtpUsername { get; set; }
        string EmailSmtpHostname { get; set; }
    }

    /// <summary>
    /// A file handed in to be attached to a queued e-mail.
    /// </summary>
    public class EmailAttachment
    {
        public string FileName { get; set; }
        public byte[] Data { get; set; }
    }
}

namespace Talrenia.Common.Models
{
    /// <summary>
    /// A record of a table that a note is linked to.
    /// </summary>
    public class TableLink<TKey> where TKey : struct, IEquatable<TKey>
    {
        public string TableName { get; set; }
        public TKey RecordID { get; set; }
    }
}
