/*
 * Maps the e-mail tables onto EF Core with int keys. EmailNoteDbContext implements
 * IEmailNoteDbContext<int> by wrapping each DbSet of a concrete class in an EntitySet typed as
 * that class's interface. Callers therefore query and add through interfaces, while EF Core tracks
 * the concrete classes. OnModelCreating names each table and its key, and the classes below it are
 * plain property holders that the mapping and interfaces depend on.
 */
using Microsoft.EntityFrameworkCore;
using Talrenia.Attachments.Common.Helpers;
using Talrenia.EmailNote.Models;

namespace Talrenia.EmailNote.Data
{
    /// <summary>
    /// The program's e-mail tables on PostgreSQL.
    /// </summary>
    public class EmailNoteDbContext : DbContext, IEmailNoteDbContext<int>
    {
        /// <summary>
        /// A static constructor runs before the first instance is created, so the switch is set
        /// before this context opens a connection; AppContext switches are process-wide, so it also
        /// holds for every other Npgsql use in the process.
        /// </summary>
        static EmailNoteDbContext()
        {
            // The code stores both local and UTC times in timestamp columns.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        }

        /// <summary>
        /// The options are typed to this class, so they come from a registration made for
        /// EmailNoteDbContext itself.
        /// </summary>
        public EmailNoteDbContext(DbContextOptions<EmailNoteDbContext> options) : base(options)
        {
        }

        /// <summary>
        /// EF Core does not map properties of the context, so this is a plain value that lasts only
        /// as long as the context instance.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Each access builds a new wrapper over Set&lt;T&gt;(), which EF Core caches per context,
        /// so repeated accesses share one change tracker; the wrapper holds no state of its own.
        /// </summary>
        public IEntitySet<IEmailNote<int>> EmailNote => new EntitySet<IEmailNote<int>, EmailNote>(Set<EmailNote>());
        public IEntitySet<IEmailQueue<int>> EmailQueue => new EntitySet<IEmailQueue<int>, EmailQueue>(Set<EmailQueue>());
        public IEntitySet<IEmailTemplate<int>> EmailTemplate => new EntitySet<IEmailTemplate<int>, EmailTemplate>(Set<EmailTemplate>());
        public IEntitySet<IEmailNoteLink<int>> EmailNoteLink => new EntitySet<IEmailNoteLink<int>, EmailNoteLink>(Set<EmailNoteLink>());
        public IEntitySet<IAttachment<int>> Attachment => new EntitySet<IAttachment<int>, Attachment>(Set<Attachment>());
        public IEntitySet<IAttachmentLink<int>> AttachmentLink => new EntitySet<IAttachmentLink<int>, AttachmentLink>(Set<AttachmentLink>());
        public IEntitySet<IEmailNoteUserSettings<int>> EmailNoteUserSettings => new EntitySet<IEmailNoteUserSettings<int>, EmailNoteUserSettings>(Set<EmailNoteUserSettings>());

        /// <summary>
        /// Table names equal the class names. Each key is named explicitly because properties such
        /// as IDEmailNote match neither Id nor EmailNoteId, the two names EF Core's convention
        /// looks for. The model declares no relationships, so columns such as EmailNoteID are plain
        /// values to EF Core.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<EmailNote>().ToTable("EmailNote").HasKey(a => a.IDEmailNote);
            modelBuilder.Entity<EmailQueue>().ToTable("EmailQueue").HasKey(a => a.IDEmailQueue);
            modelBuilder.Entity<EmailTemplate>().ToTable("EmailTemplate").HasKey(a => a.IDEmailTemplate);
            modelBuilder.Entity<EmailNoteLink>().ToTable("EmailNoteLink").HasKey(a => a.IDEmailNoteLink);
            modelBuilder.Entity<Attachment>().ToTable("Attachment").HasKey(a => a.IDAttachment);
            // The only property made required explicitly: the column becomes NOT NULL in the
            // model, so an Attachment saved without data fails at the database.
            modelBuilder.Entity<Attachment>().Property(a => a.FileData).IsRequired();
            modelBuilder.Entity<AttachmentLink>().ToTable("AttachmentLink").HasKey(a => a.IDAttachmentLink);
            modelBuilder.Entity<EmailNoteUserSettings>().ToTable("EmailNoteUserSettings").HasKey(a => a.IDEmailNoteUserSettings);
        }
    }

    public class EmailNote : IEmailNote<int>
    {
        public int IDEmailNote { get; set; }
        public string FromAddress { get; set; }
        public string ToAddress { get; set; }
        public string CCAddress { get; set; }
        public string BCCAddress { get; set; }
        public string ReplyTo { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public bool IsBodyHtml { get; set; }
        public string MessageID { get; set; }
        public string EmailNoteType { get; set; }
        public DateTime? SentDate { get; set; }
    }

    public class EmailQueue : IEmailQueue<int>
    {
        public int IDEmailQueue { get; set; }
        public int EmailNoteID { get; set; }
        public int? EmailNoteUserSettingsID { get; set; }
        /// <summary>
        /// Compared as text; EmailQueueSender picks only rows whose Status is exactly PENDING.
        /// </summary>
        public string Status { get; set; }
        public int Attempts { get; set; }
    }

    public class EmailTemplate : IEmailTemplate<int>
    {
        public int IDEmailTemplate { get; set; }
        public string Title { get; set; }
        public string Subject { get; set; }
        public string EmailBody { get; set; }
        public string EmailTemplateViewSys { get; set; }
        public string ReplyTo { get; set; }
        public string RecipientCC { get; set; }
        public string RecipientBCC { get; set; }
        /// <summary>
        /// Settings the template's e-mails are sent with instead of the caller's, when set.
        /// </summary>
        public int? EmailNoteUserSettingsID { get; set; }
    }

    public class EmailNoteLink : IEmailNoteLink<int>
    {
        public int IDEmailNoteLink { get; set; }
        public int EmailNoteID { get; set; }
        public string TableName { get; set; }
        /// <summary>
        /// TableName and RecordID together point at a record of any table, as in TableLink, so
        /// RecordID cannot carry a foreign key to one table.
        /// </summary>
        public int RecordID { get; set; }
    }

    public class Attachment : IAttachment<int>
    {
        public int IDAttachment { get; set; }
        public string FileName { get; set; }
        public string Folder { get; set; }
        public byte[] FileData { get; set; }
    }

    public class AttachmentLink : IAttachmentLink<int>
    {
        public int IDAttachmentLink { get; set; }
        public string TableName { get; set; }
        public int RecordID { get; set; }
        public int AttachmentID { get; set; }
        public string ContentID { get; set; }
    }

    public class EmailNoteUserSettings : IEmailNoteUserSettings<int>
    {
        public int IDEmailNoteUserSettings { get; set; }
        /// <summary>
        /// GetConfigurationSettings matches this exactly and skips null, so a row with a null
        /// UserName can only be reached as a default.
        /// </summary>
        public string UserName { get; set; }
        /// <summary>
        /// Used when a user has no row of their own; the first such row found is taken, and nothing
        /// here limits it to one row.
        /// </summary>
        public bool DefaultUser { get; set; }
        public string DisplayName { get; set; }
        public string EmailAddress { get; set; }
        public string EmailSmtpHostname { get; set; }
        public int? EmailSmtpPort { get; set; }
        public bool EmailSmtpSsl { get; set; }
        public string EmailSmtpUsername { get; set; }
        public string EmailSmtpPassword { get; set; }
        public bool SmtpUseBasicAuthentication { get; set; }
        public string EmailImapHostname { get; set; }
        public int? EmailImapPort { get; set; }
        public bool EmailImapSsl { get; set; }
        public bool ImapImport { get; set; }
        public bool ImapDeleteAfterImport { get; set; }
        public string AuthenticationProtocol { get; set; }
        public bool AuthenticationError { get; set; }
        public string AuthenticationErrorMessage { get; set; }
        public string Nonce { get; set; }
        public int? TokenExpiration { get; set; }
        public DateTime? TokenReceivedDate { get; set; }
        public DateTime? ChangeDate { get; set; }
        public string ChangeUser { get; set; }
    }
}
