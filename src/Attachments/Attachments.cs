using Talrenia.EmailNote.Data;

namespace Talrenia.Attachments.Common.Helpers
{
    /// <summary>
    /// A stored file.
    /// </summary>
    public interface IAttachment<TKey> where TKey : struct, IEquatable<TKey>
    {
        TKey IDAttachment { get; set; }
        string FileName { get; set; }
        string Folder { get; set; }
        byte[] FileData { get; set; }
    }

    /// <summary>
    /// Stores and reads attachment files.
    /// </summary>
    public interface IAttachments<TKey> where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// Stores the file and returns the stored attachment.
        /// </summary>
        Task<IAttachment<TKey>> UploadAsync(byte[] data, string fileName, string folder);

        /// <summary>
        /// Returns the file's bytes; for a missing attachment, null unless throwIfMissing is set.
        /// </summary>
        Task<byte[]> DownloadAsync(TKey IDAttachment, bool throwIfMissing = true);
    }

    /// <summary>
    /// Picks the storage that holds a stored attachment.
    /// </summary>
    public interface IAttachmentDispatcher<TKey> where TKey : struct, IEquatable<TKey>
    {
        IAttachments<TKey> GetIAttachments(IAttachment<TKey> attachment);
    }

    /// <summary>
    /// Keeps attachment files in the Attachment table of the e-mail context.
    /// </summary>
    public class DatabaseAttachments<TKey> : IAttachments<TKey> where TKey : struct, IEquatable<TKey>
    {
        private readonly IEmailNoteDbContext<TKey> db;

        public DatabaseAttachments(IEmailNoteDbContext<TKey> db)
        {
            this.db = db;
        }

        public async Task<IAttachment<TKey>> UploadAsync(byte[] data, string fileName, string folder)
        {
            IAttachment<TKey> attachment = db.Attachment.New();
            attachment.FileName = fileName;
            attachment.Folder = folder;
            attachment.FileData = data;
            db.Attachment.Add(attachment);
            await db.SaveChangesAsync();
            return attachment;
        }

        public async Task<byte[]> DownloadAsync(TKey IDAttachment, bool throwIfMissing = true)
        {
            IAttachment<TKey> attachment = await db.Attachment.FindAsync(IDAttachment);
            if (attachment == null && throwIfMissing)
                throw new FileNotFoundException("Attachment not found", IDAttachment.ToString());
            return attachment?.FileData;
        }
    }

    /// <summary>
    /// Every attachment is stored in the database, so the database storage is handed back for each.
    /// </summary>
    public class DatabaseAttachmentDispatcher<TKey> : IAttachmentDispatcher<TKey> where TKey : struct, IEquatable<TKey>
    {
        private readonly IAttachments<TKey> attachments;

        public DatabaseAttachmentDispatcher(IAttachments<TKey> attachments)
        {
            this.attachments = attachments;
        }

        public IAttachments<TKey> GetIAttachments(IAttachment<TKey> attachment) => attachments;
    }
}
