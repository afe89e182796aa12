using Talrenia.Common.Email;

namespace Talrenia.EmailNote.Models
{
    /// <summary>
    /// A stored e-mail: the message that is queued and later sent.
    /// </summary>
    public interface IEmailNote<TKey> where TKey : struct, IEquatable<TKey>
    {
        TKey IDEmailNote { get; set; }
        string FromAddress { get; set; }
        string ToAddress { get; set; }
        string CCAddress { get; set; }
        string BCCAddress { get; set; }
        string ReplyTo { get; set; }
        string Subject { get; set; }
        string Body { get; set; }
        bool IsBodyHtml { get; set; }
        string MessageID { get; set; }
        /// <summary>
        /// SENT or FAILURE once the sender is done with the note.
        /// </summary>
        string EmailNoteType { get; set; }
        DateTime? SentDate { get; set; }
    }

    /// <summary>
    /// A queue row: one note waiting to be sent with one settings row.
    /// </summary>
    public interface IEmailQueue<TKey> where TKey : struct, IEquatable<TKey>
    {
        TKey IDEmailQueue { get; set; }
        TKey EmailNoteID { get; set; }
        TKey? EmailNoteUserSettingsID { get; set; }
        /// <summary>
        /// PENDING until sent, FAILURE after the third failed attempt.
        /// </summary>
        string Status { get; set; }
        int Attempts { get; set; }
    }

    /// <summary>
    /// A stored template rendered with Razor into the body and subject of an e-mail.
    /// </summary>
    public interface IEmailTemplate<TKey> where TKey : struct, IEquatable<TKey>
    {
        TKey IDEmailTemplate { get; set; }
        string Title { get; set; }
        string Subject { get; set; }
        string EmailBody { get; set; }
        /// <summary>
        /// Name of a Razor view file rendered instead of EmailBody when set.
        /// </summary>
        string EmailTemplateViewSys { get; set; }
        string ReplyTo { get; set; }
        string RecipientCC { get; set; }
        string RecipientBCC { get; set; }
    }

    /// <summary>
    /// Links a note to a record of another table.
    /// </summary>
    public interface IEmailNoteLink<TKey> where TKey : struct, IEquatable<TKey>
    {
        TKey EmailNoteID { get; set; }
        string TableName { get; set; }
        TKey RecordID { get; set; }
    }

    /// <summary>
    /// Links a stored attachment to a record of a table, such as an EmailNote.
    /// </summary>
    public interface IAttachmentLink<TKey> where TKey : struct, IEquatable<TKey>
    {
        string TableName { get; set; }
        TKey RecordID { get; set; }
        TKey AttachmentID { get; set; }
        /// <summary>
        /// Content ID that lets an HTML body show the attachment inline.
        /// </summary>
        string ContentID { get; set; }
    }

    /// <summary>
    /// A user's mail settings: SMTP and IMAP hosts, login and the state of the Office 365 sign-in.
    /// </summary>
    public interface IEmailNoteUserSettings<TKey> : IConfigurationSettings<TKey> where TKey : struct, IEquatable<TKey>
    {
        string UserName { get; set; }
        /// <summary>
        /// Used for users that have no settings row of their own.
        /// </summary>
        bool DefaultUser { get; set; }
        string DisplayName { get; set; }
        int? EmailSmtpPort { get; set; }
        bool EmailSmtpSsl { get; set; }
        /// <summary>
        /// The password, or the refresh token when AuthenticationProtocol is OAUTH.
        /// </summary>
        string EmailSmtpPassword { get; set; }
        bool SmtpUseBasicAuthentication { get; set; }
        string EmailImapHostname { get; set; }
        int? EmailImapPort { get; set; }
        bool EmailImapSsl { get; set; }
        bool ImapImport { get; set; }
        bool ImapDeleteAfterImport { get; set; }
        string AuthenticationProtocol { get; set; }
        bool AuthenticationError { get; set; }
        string AuthenticationErrorMessage { get; set; }
        /// <summary>
        /// State of the sign-in in progress, matched when the provider redirects back.
        /// </summary>
        string Nonce { get; set; }
        int? TokenExpiration { get; set; }
        DateTime? TokenReceivedDate { get; set; }
        DateTime? ChangeDate { get; set; }
        string ChangeUser { get; set; }
    }
}
