/*
 * Stores outgoing emails in a database queue and later sends them over SMTP. The queueing methods
 * copy a message into an EmailNote row, upload and link its attachments, and add a PENDING
 * EmailQueue row, all in one transaction. The template methods render a stored template, fill in
 * reply-to, CC and BCC, wrap the body in HTML and then queue it. SendEmail works on one queue row
 * at a time. It loads the row with its note and settings, builds a MimeMessage, connects and logs
 * in through a client kept on the instance, adds the linked attachments and sends. It then either
 * removes the queue row or counts a failed attempt. Static dictionaries shared by all instances
 * cache OAuth access tokens per settings ID and stop two calls from sending the same queue ID at
 * once.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using System.Net;
using MimeKit;
using System.Threading;
using MimeKit.Utils;
using MailKit.Net.Smtp;
using MailKit;
using MailKit.Security;
using System.Dynamic;
using System.Data;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System.Net.Http;
using Microsoft.AspNetCore.Http;
using Talrenia.EmailNote.Helpers;
using Talrenia.Common.Models;
using Talrenia.Common.Email;
using Talrenia.EmailNote.Data;
using Talrenia.EmailNote.Models;
using Talrenia.EmailNote.SMTP.OAuth;
using Talrenia.Common;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using System.Linq;
using Talrenia.Attachments.Common.Helpers;
using Talrenia.EmailNote.Helpers.OAuth;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using Talrenia.Common.Helpers;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using Newtonsoft.Json;

namespace Talrenia.EmailNote.SMTP.Helpers
{
    /// <summary>
    /// Class for sending emails on SMTP. It also includes method for QueueEmail, 
    /// which will insert into database. SendEmail is executed separately in Background service, which
    /// will pick emails from the database and send them
    /// </summary>
    public class EmailClient<TKey> : IEmailClient<TKey>, IDisposable where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// Data context used for the queue, notes, templates, attachment links and settings, and
        /// whose open connection also runs the raw template SQL.
        /// </summary>
        private readonly IEmailNoteDbContext<TKey> db;
        /// <summary>
        /// Used only when queueing, to upload attachment data; sending downloads through the
        /// dispatcher instead.
        /// </summary>
        private readonly IAttachments<TKey> attachmentsHelper;
        /// <summary>
        /// Picks the storage handler for each stored attachment when SendEmail downloads file
        /// contents.
        /// </summary>
        private readonly IAttachmentDispatcher<TKey> attachmentDispatcher;
        private readonly EmaiClientOptions options;
        private readonly ILogger Logger;
        /// <summary>
        /// Rendering, address splitting, validation and settings lookup are all delegated to this
        /// object.
        /// </summary>
        private IEmailCommon<TKey> EmailCommon;
        /// <summary>
        /// Refreshes OAuth tokens; when none is injected, the constructor creates a default
        /// OAuthHelper.
        /// </summary>
        private readonly IOAuthHelper OAuthHelper;
        /// <summary>
        /// SMTP reply codes treated as temporary login failures. Each is compared with the first
        /// token of an authentication error message, so "454 4.7.0 ..." counts as retryable. The
        /// list is a public per-instance field and callers can change it.
        /// </summary>
        public List<string> RetryableAuthenticationErrorCodes = new List<string>() { "421", "450", "451", "452", "454" };

        /// <summary>
        /// Access tokens cached per user settings ID and shared by every instance. Lookup and
        /// insertion happen under a lock on this dictionary.
        /// </summary>
        private static Dictionary<TKey, AccessTokenData> AccessTokens = new Dictionary<TKey, AccessTokenData>();
        /// <summary>
        /// One semaphore per queue ID, shared across instances, so each queued email is worked on
        /// by at most one SendEmail call at a time; each entry is removed when that call ends.
        /// </summary>
        private static ConcurrentDictionary<TKey, SemaphoreSlim> SendEmailLocks = new ConcurrentDictionary<TKey, SemaphoreSlim>();

        /// <summary>
        /// Cached token together with the UTC time it was obtained. A new entry keeps AddedUTC at
        /// DateTime.MinValue, so the first use always counts as older than ten minutes and forces a
        /// refresh.
        /// </summary>
        private class AccessTokenData
        {
            public virtual string AccessToken { get; set; }
            public virtual DateTime AddedUTC { get; set; }
        }

        /// <summary>
        /// Resolves every dependency from the container. The OAuth helper is fetched with
        /// GetService, so it may be null and is then replaced by the main constructor.
        /// </summary>
        protected EmailClient(IServiceProvider serviceProvider) : this(
            serviceProvider.GetRequiredService<IEmailNoteDbContext<TKey>>(),
            serviceProvider.GetRequiredService<IAttachments<TKey>>(),
            serviceProvider.GetRequiredService<IAttachmentDispatcher<TKey>>(),
            serviceProvider.GetRequiredService<ILogger>(),
            serviceProvider.GetRequiredService<IOptionsSnapshot<EmaiClientOptions>>(),
            serviceProvider.GetRequiredService<IEmailCommon<TKey>>(),
            serviceProvider.GetService<IOAuthHelper>())
        { }

        public EmailClient(
            IEmailNoteDbContext<TKey> db,
            IAttachments<TKey> attachmentsHelper,
            IAttachmentDispatcher<TKey> attachmentDispatcher,
            ILogger logger,
            IOptionsSnapshot<EmaiClientOptions> options,
            IEmailCommon<TKey> EmailCommon,
            IOAuthHelper OAuthHelper = null)
        {
            this.db = db;
            this.attachmentsHelper = attachmentsHelper;
            this.attachmentDispatcher = attachmentDispatcher;
            // The options value is read once here, so the instance keeps the snapshot taken for
            // its scope.
            this.options = options.Value;
            Logger = logger;
            this.OAuthHelper = OAuthHelper ?? new Talrenia.EmailNote.SMTP.OAuth.OAuthHelper();
            this.EmailCommon = EmailCommon;
        }

        /// <summary>
        /// Adds an already stored email to the queue
        /// </summary>
        /// <param name="IDEmailNote"></param>
        /// <param name="configurationSettings"></param>
        /// <returns>IDEmailNote and the inserted IDEmailQueue</returns>
        public async Task<QueueEmailResult<TKey>> QueueEmail(TKey IDEmailNote, IConfigurationSettings<TKey> configurationSettings)
        {
            QueueEmailResult<TKey> result = new QueueEmailResult<TKey>();

            // Adds a queue row for a note that is already stored. The row is PENDING with zero
            // attempts, which is the state SendEmail expects.
            IEmailQueue<TKey> queue = db.EmailQueue.New();
            queue.EmailNoteID = IDEmailNote;
            queue.Status = "PENDING";
            queue.Attempts = 0;
            queue.EmailNoteUserSettingsID = configurationSettings.IDEmailNoteUserSettings;
            db.EmailQueue.Add(queue);
            // The queue key is read after this save, so the result carries the stored ID.
            await db.SaveChangesAsync();

            result.IDEmailNote = IDEmailNote;
            result.IDEmailQueue = queue.IDEmailQueue;
            return result;
        }

        /// <summary>
        /// Email queue store the emails in database
        /// </summary>
        /// <param name="message"></param>
        /// <param name="configurationSettings"></param>
        /// <param name="attachments"></param>
        /// <returns>Inserted IEmailNote.IDEmailNote</returns>
        public virtual async Task<QueueEmailResult<TKey>> QueueEmail(IEmailNote<TKey> message, IConfigurationSettings<TKey> configurationSettings, List<EmailAttachment> attachments = null)
        {
            QueueEmailResult<TKey> result = new QueueEmailResult<TKey>();

            // The sender is the settings' email address, falling back to the SMTP user name;
            // SendEmail applies the same rule again at send time.
            message.FromAddress = configurationSettings.EmailAddress ?? configurationSettings.EmailSmtpUsername;

            // Builds a Message-ID from a 32-digit hex GUID and the SMTP host name, for example "<"
            // + 32 hex digits + "@" + hostname + ">".
            message.MessageID = "<" + Guid.NewGuid().ToString("N") + "@" + configurationSettings.EmailSmtpHostname + ">";

            // The note, the attachment links and the queue row are committed together. If any step
            // throws, Commit is skipped and disposing the transaction rolls everything back.
            var transaction = db.Database.BeginTransaction();
            try
            {
                //Insert to EmailNote if not exits otherwise will use IDEmailNote
                if (message.IDEmailNote.Equals(default(TKey)))
                {

                    IEmailNote<TKey> mail = db.EmailNote.New();

                    // Copy the properties from message to the new mail
                    Reflection.ReflectionCopy(message, mail);

                    db.EmailNote.Add(mail);
                    result.message = mail;
                    // This save must come before the attachment loop, because the uploads and the
                    // links need the note ID that it assigns.
                    await db.SaveChangesAsync();
                    result.IDEmailNote = mail.IDEmailNote; //important, needed for attachments
                    // Writes the new ID back into the caller's message, so a later call with the
                    // same object reuses the note instead of inserting it again.
                    message.IDEmailNote = mail.IDEmailNote;
                }
                else
                {
                    result.IDEmailNote = message.IDEmailNote;
                    result.message = message;
                }

                //Insert into AttachmentLink
                if (attachments != null)
                {
                    foreach (EmailAttachment attachment in attachments)
                    {
                        // Files are uploaded under a per-note name; for note 42 that is
                        // "EmailNote42".
                        var uploaded = await attachmentsHelper.UploadAsync(attachment.Data, attachment.FileName, $"EmailNote{result.IDEmailNote}");
                        IAttachmentLink<TKey> link = db.AttachmentLink.New();
                        // SendEmail finds a note's attachments by this TableName and RecordID, so
                        // both values must match what it filters on.
                        link.TableName = "EmailNote";
                        link.RecordID = result.IDEmailNote;
                        link.AttachmentID = uploaded.IDAttachment;
                        db.AttachmentLink.Add(link);
                    }
                }

                IEmailQueue<TKey> queue = db.EmailQueue.New();
                queue.EmailNoteID = result.IDEmailNote;
                queue.Status = "PENDING";
                queue.Attempts = 0;
                queue.EmailNoteUserSettingsID = configurationSettings.IDEmailNoteUserSettings;
                db.EmailQueue.Add(queue);
                // One save stores the attachment links and the queue row before the commit.
                await db.SaveChangesAsync();

                transaction.Commit();

                result.IDEmailQueue = queue.IDEmailQueue;
            }
            finally
            {
                // Disposing a transaction that was not committed rolls it back, which undoes the
                // inserts after a failure.
                if (transaction != null)
                    transaction.Dispose();
            }

            return result;
        }

        public virtual void SplitEmailAddresses(string addresses, InternetAddressList collection)
        {
            // Adds each address parsed from the delimited string to the given MimeKit list.
            EmailCommon.SplitEmailAddresses(addresses, collection);
        }

        public virtual List<string> SplitEmailAddresses(string addresses)
        {
            // Returns the parsed addresses as plain strings.
            return EmailCommon.SplitEmailAddresses(addresses);
        }

        /// <summary>
        /// Determines whether the authentication error starts with an SMTP code that is temporary,
        /// so the email can be retried later instead of marking the settings as not authenticated.
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        protected virtual bool IsRetryableAuthenticationError(string errorMessage)
        {
            // An empty message counts as not retryable, so the settings end up flagged as not
            // authenticated.
            if (string.IsNullOrEmpty(errorMessage))
                return false;

            // Splits on spaces and colons so that the reply code is the first token. "451: 4.7.0
            // Try again" gives "451" and returns true; "535 5.7.3 ..." gives "535" and returns
            // false.
            string[] parts = errorMessage.Split(new char[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length > 0)
            {
                string code = parts[0];

                if (RetryableAuthenticationErrorCodes.Contains(code))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// This method is responsible for sending a queued email.
        /// After 3 failed attempts the email is marked as failure.
        /// </summary>
        public virtual async Task SendEmail(TKey IDEmailQueue)
        {
            //prevents the same queued email from being sent concurrently
            SemaphoreSlim myLock = SendEmailLocks.GetOrAdd(IDEmailQueue, new SemaphoreSlim(1));

            // A zero timeout means that when another call already holds this queue ID, this call
            // returns at once and does nothing.
            if (!await myLock.WaitAsync(0))
                return;

            try
            {
                // Loads the queue row with its note and settings. The settings ID is compared as a
                // nullable key, so rows without settings do not match. Settings flagged with
                // AuthenticationError are filtered out, which leaves their emails in the queue
                // unsent.
                var email = await (
                        from q in db.EmailQueue
                        join e in db.EmailNote on q.EmailNoteID equals e.IDEmailNote
                        join c in db.EmailNoteUserSettings on q.EmailNoteUserSettingsID equals (TKey?)c.IDEmailNoteUserSettings
                        where q.IDEmailQueue.Equals(IDEmailQueue)
                        && !c.AuthenticationError // If this is true, user is not authenticated, do not retry
                        select new
                        {
                            queue = q,
                            email = e,
                            config = c
                        }).FirstOrDefaultAsync();

                // Null when the queue row no longer exists, has no matching note or settings, or
                // its settings are flagged; in each case nothing is sent or saved.
                if (email != null)
                {
                    try
                    {
                        // A missing Message-ID is generated and set on the tracked note, so the
                        // final save stores it.
                        if (email.email.MessageID == null)
                            email.email.MessageID = MimeUtils.GenerateMessageId();

                        MimeMessage message = new MimeMessage();
                        message.MessageId = email.email.MessageID;
                        message.Subject = email.email.Subject;

                        // A multipart/mixed body: the text part goes first and each attachment is
                        // added after it.
                        Multipart multipart = new Multipart("mixed");
                        message.Body = multipart;

                        TextPart body;

                        if (email.email.IsBodyHtml)
                            body = new TextPart("html") { Text = email.email.Body };
                        else
                            body = new TextPart("plain") { Text = email.email.Body };

                        multipart.Add(body);

                        //Make sure FROM is equal to Email address or SMTP Username. Not all SMTP servers require this to match.
                        email.email.FromAddress = email.config.EmailAddress ?? email.config.EmailSmtpUsername;

                        // The display name comes from the settings and the address from the rule
                        // applied just above.
                        message.From.Add(new MailboxAddress(email.config.DisplayName, email.email.FromAddress));
                        SplitEmailAddresses(email.email.ReplyTo, message.ReplyTo);
                        SplitEmailAddresses(email.email.ToAddress, message.To);
                        SplitEmailAddresses(email.email.CCAddress, message.Cc);
                        SplitEmailAddresses(email.email.BCCAddress, message.Bcc);

                        // The SMTP client is kept on the instance. Connecting and logging in
                        // happen for the first email this instance sends, using that email's
                        // settings. Later calls reuse the same connection and login only for the
                        // same settings row, and only once that connect and login have succeeded.
                        if (smtpClient == null || !smtpClientSettingsID.Equals(email.config.IDEmailNoteUserSettings))
                        {
                            smtpClient?.Dispose();
                            smtpClient = new SmtpClient();
                            smtpClientSettingsID = null;
                            // Uses port 25 when none is set. SecureSocketOptions.Auto lets MailKit
                            // choose between SSL and STARTTLS based on the port and what the
                            // server offers.
                            await smtpClient.ConnectAsync(email.config.EmailSmtpHostname, email.config.EmailSmtpPort ?? 25, SecureSocketOptions.Auto);

                            // With an empty password no login is attempted, and the email is sent
                            // over the unauthenticated connection.
                            if (!string.IsNullOrWhiteSpace(email.config.EmailSmtpPassword))
                            {
                                // For OAUTH settings the password field holds the refresh token,
                                // which is exchanged for a short-lived access token.
                                if (email.config.AuthenticationProtocol == "OAUTH")
                                {
                                    AccessTokenData tokenData;

                                    // Makes sure each settings ID has a single shared token entry,
                                    // even when several instances send at the same time.
                                    lock (AccessTokens)
                                    {
                                        if (AccessTokens.ContainsKey(email.config.IDEmailNoteUserSettings))
                                            tokenData = AccessTokens[email.config.IDEmailNoteUserSettings];
                                        else
                                        {
                                            tokenData = new AccessTokenData();
                                            AccessTokens[email.config.IDEmailNoteUserSettings] = tokenData;
                                        }
                                    }

                                    //the access token is reused and renewed only when it is older than 10 minutes
                                    if (tokenData.AddedUTC < DateTime.UtcNow.AddMinutes(-10))
                                    {
                                        //docs for oauth authentication protocol: https://learn.microsoft.com/en-us/exchange/client-developer/legacy-protocols/how-to-authenticate-an-imap-pop-smtp-application-by-using-oauth
                                        //Authorization Code Grant Flow documentation: https://learn.microsoft.com/en-us/entra/identity-platform/v2-oauth2-auth-code-flow

                                        IOAuthProvider oauth = OAuthHelper.GetOAuthProviders()[email.config.EmailSmtpHostname];
                                        // Trailing slashes are trimmed from the reply site URL, so
                                        // a base ending in "/" still gives exactly one slash
                                        // before EmailServiceOAuth.
                                        string oauthReplyURL = O365Settings.ConfigSettings.ReplySiteURL.TrimEnd('/') + "/EmailServiceOAuth";
                                        // Exchanges the stored refresh token for a new token set
                                        // through the provider chosen by SMTP host name.
                                        IOAuthResponse creds = await OAuthHelper.GetToken(oauth, email.config.EmailSmtpPassword, true, oauthReplyURL);

                                        // On success the new refresh token replaces the stored one
                                        // and is saved at once, so the next refresh uses it.
                                        // TokenReceivedDate is in local time.
                                        OAuthTokenResponse response = creds as OAuthTokenResponse;
                                        if (response != null)
                                        {
                                            email.config.EmailSmtpPassword = response.refresh_token;
                                            email.config.TokenReceivedDate = DateTime.Now;
                                            await db.SaveChangesAsync();

                                            // The cached access token is reused until it is ten
                                            // minutes old; a token stored at 12:00 UTC is reused
                                            // until 12:10 UTC.
                                            tokenData.AccessToken = response.access_token;
                                            tokenData.AddedUTC = DateTime.UtcNow;
                                        }
                                        else
                                        {
                                            // An OAuth error flags the settings and stores the
                                            // provider's description. From then on the query above
                                            // skips every email for these settings, and the
                                            // attempt counter is not increased.
                                            OAuthErrorResponse errorResponse = creds as OAuthErrorResponse;
                                            if (errorResponse != null)
                                            {
                                                email.config.AuthenticationError = true;
                                                email.config.AuthenticationErrorMessage = errorResponse.error_description;
                                                await db.SaveChangesAsync();
                                                return;
                                            }
                                        }

                                    }

                                    // Logs in with SASL XOAUTH2, using the SMTP user name and the
                                    // cached access token.
                                    SaslMechanismOAuth2 credentials = new SaslMechanismOAuth2(email.config.EmailSmtpUsername, tokenData.AccessToken);

                                    try
                                    {
                                        await smtpClient.AuthenticateAsync(credentials);
                                    }
                                    catch (AuthenticationException exception)
                                    {
                                        Logger.LogError(exception);

                                        // Temporary codes leave the flag false, so the email is
                                        // picked up again on a later run. Any other code flags the
                                        // settings, which stops their emails from being sent.
                                        if (IsRetryableAuthenticationError(exception.Message))
                                            email.config.AuthenticationError = false;
                                        else
                                            email.config.AuthenticationError = true;

                                        // The message is stored in both cases. Returning here
                                        // skips the attempt counter, so login failures never count
                                        // toward the three attempts.
                                        email.config.AuthenticationErrorMessage = exception.Message;
                                        await db.SaveChangesAsync();

                                        return;
                                    }
                                }
                                else
                                {
                                    // Password login. An exception thrown here reaches the outer
                                    // catch and counts as a failed attempt.
                                    await smtpClient.AuthenticateAsync(email.config.EmailSmtpUsername, email.config.EmailSmtpPassword);
                                }
                            }

                            smtpClientSettingsID = email.config.IDEmailNoteUserSettings;
                        }

                        // Collects the attachments linked to this note through the same TableName
                        // and RecordID that QueueEmail writes.
                        var attach = await db.Attachment.Join(
                                                db.AttachmentLink,
                                                a => a.IDAttachment,
                                                l => l.AttachmentID, (a, l) => new { a, l })
                                            .Where(_ => _.l.TableName == "EmailNote" && _.l.RecordID.Equals(email.email.IDEmailNote))
                                            .Select(_ => new { _.a, _.l }).ToListAsync();

                        foreach (var attachment in attach)
                        {
                            byte[] file = null;
                            // A null handler or a null result leaves file empty, and the
                            // attachment is then skipped. A download error reaches the outer catch
                            // and counts as a failed attempt, so the email is not sent without it.
                            IAttachments<TKey> iAttachments = attachmentDispatcher.GetIAttachments(attachment.a);
                            if (iAttachments != null)
                                file = await iAttachments.DownloadAsync(attachment.a.IDAttachment, false);

                            if (file != null)
                            {
                                // The MIME type is guessed from the file name's extension, and the
                                // content is sent base64-encoded as an attachment.
                                var attachmentPart = new MimePart(MimeTypes.GetMimeType(attachment.a.FileName))
                                {
                                    Content = new MimeContent(new MemoryStream(file), ContentEncoding.Default),
                                    ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                                    ContentTransferEncoding = ContentEncoding.Base64,
                                    FileName = attachment.a.FileName
                                };

                                // A content ID lets an HTML body show this attachment inline
                                // through a cid: reference.
                                if (!string.IsNullOrWhiteSpace(attachment.l.ContentID))
                                {
                                    attachmentPart.ContentId = attachment.l.ContentID;
                                }

                                multipart.Add(attachmentPart);
                            }
                        }

                        await smtpClient.SendAsync(message);

                        // Marks the note SENT with a local-time SentDate and removes the queue
                        // row; the save after the catch stores these changes.
                        email.email.EmailNoteType = "SENT";
                        email.email.SentDate = DateTime.Now;

                        db.EmailQueue.Remove(email.queue);
                    }
                    catch (Exception exception)
                    {
                        Logger.LogError(exception);

                        // Counts the failure. Below three attempts the exception is swallowed and
                        // the save below keeps the row for another try. On the third failure, for
                        // example going from 2 to 3 attempts, the note and queue row are marked
                        // FAILURE, saved, and the exception is rethrown. The queue row is kept.
                        email.queue.Attempts = email.queue.Attempts + 1;
                        if (email.queue.Attempts >= 3)
                        {
                            email.email.EmailNoteType = "FAILURE";
                            email.queue.Status = "FAILURE";
                            await db.SaveChangesAsync();
                            throw;
                        }
                    }

                    // Saves either the successful send or a failed attempt that is still below the
                    // limit.
                    await db.SaveChangesAsync();
                }
            }
            finally
            {
                // Removes the semaphore and then releases it, so the shared dictionary does not
                // grow with every queue ID that is processed, and no later call can take this
                // semaphore once a newer one stands for the same ID.
                SendEmailLocks.TryRemove(IDEmailQueue, out _);
                myLock.Release();
            }
        }

        /// <summary>
        /// Generates the email by using provided data
        /// This method does not send email, it calls QueueEmail method
        /// </summary>
        /// <param name="emailAddress"></param>
        /// <param name="template">Body (HTML or regular text basded on isBodyHtml)</param>
        /// <param name="subject"></param>
        /// <param name="attachments">Attachment file (optional)</param>
        /// <returns></returns>
        public virtual async Task<QueueEmailResult<TKey>> ConstructEmail(string emailAddress, IConfigurationSettings<TKey> configurationSettings, string template, string subject, List<EmailAttachment> attachments = null, string CCAddress = null, string BCCAddress = null, string ReplyTo = null)
        {
            // Only a blank recipient is rejected here; address format is not checked.
            if (string.IsNullOrWhiteSpace(emailAddress))
                throw new EmailCreationException("Email address is null or white space") { Data = { { "emailAddress", "IsNullOrWhiteSpace" } } };

            var message = db.EmailNote.New();

            message.ToAddress = emailAddress;
            message.CCAddress = CCAddress;
            message.BCCAddress = BCCAddress;
            message.ReplyTo = ReplyTo;
            message.Subject = subject;
            // The template is always wrapped in a minimal HTML document, and the note is always
            // marked as HTML.
            message.Body = "<html><head></head><body>" + template + "</body></html>";
            message.IsBodyHtml = true;

            return await QueueEmail(message, configurationSettings, attachments);
        }

        /// <summary>
        /// Generates the email by using provided data
        /// This method does not send email, it calls QueueEmail method
        /// </summary>
        /// <param name="emailAddress"></param>
        /// <param name="IDEmailTemplate">Template ID</param>
        /// <param name="ViewBag">List of keys and values that will be used in the email layout to make it dynamic</param> 
        /// <param name="attachments">Attachment file (optional)</param>
        /// <returns></returns>
        public virtual async Task<QueueEmailResult<TKey>> TemplatedEmailRazor(List<string> emailAddress, IConfigurationSettings<TKey> configurationSettings, TKey IDEmailTemplate, Dictionary<string, object> ViewBag = null, List<EmailAttachment> attachments = null, List<string> CCAddress = null, List<string> BCCAddress = null)
        {
            // Joins the non-blank addresses with commas; ["first", " ", "second"] gives
            // "first,second". A null CC or BCC list stays null, while an empty list gives an empty
            // string.
            string email = string.Join(",", emailAddress.Where(a => !string.IsNullOrWhiteSpace(a)));
            string CC = CCAddress != null ? string.Join(",", CCAddress.Where(a => !string.IsNullOrWhiteSpace(a))) : null;
            string BCC = BCCAddress != null ? string.Join(",", BCCAddress.Where(a => !string.IsNullOrWhiteSpace(a))) : null;
            return await TemplatedEmailRazor(email, configurationSettings, IDEmailTemplate, ViewBag, attachments, CC, BCC, null);
        }

        /// <summary>
        /// Generates the email by using provided data
        /// This method does not send email, it calls QueueEmail method
        /// </summary>
        /// <param name="emailAddress">Email address</param>
        /// <param name="IDEmailTemplate">Template ID</param>
        /// <param name="ViewBag">List of keys and values that will be used in the email layout to make it dynamic</param> 
        /// <param name="attachments">Attachment file (optional)</param>
        /// <returns></returns>
        public virtual async Task<QueueEmailResult<TKey>> TemplatedEmailRazor(string emailAddress, IConfigurationSettings<TKey> configurationSettings, TKey IDEmailTemplate, Dictionary<string, object> ViewBag = null, List<EmailAttachment> attachments = null, string CCAddress = null, string BCCAddress = null, string ReplyToAddress = null)
        {
            // Looks the template up by its key; a missing template throws instead of queueing an
            // empty email.
            IEmailTemplate<TKey> emailTemplate = db.EmailTemplate.Find(IDEmailTemplate);

            if (emailTemplate == null)
            {
                EmailCreationException exception = new EmailCreationException("Email template not found");
                exception.Data.Add("emailTemplate", "null");
                throw exception;
            }

            // Template types that expose EmailNoteUserSettingsID with a non-default value send
            // with those stored settings instead of the ones passed in. When that settings row is
            // missing, the caller's settings are used.
            PropertyInfo prop = emailTemplate.GetType().GetProperty("EmailNoteUserSettingsID");

            if (prop != null)
            {
                object value = prop.GetValue(emailTemplate);
                if (value != null && !value.Equals(default(TKey)))
                {
                    IEmailNoteUserSettings<TKey> emailNoteUserSettings = await db.EmailNoteUserSettings.FindAsync(value);
                    if (emailNoteUserSettings != null)
                        configurationSettings = emailNoteUserSettings;
                }
            }

            // Renders the body and subject before the address fields are resolved.
            EmailTemplateRenderResult renderResult = await RenderTemplate(emailTemplate, ViewBag);

            // The template's reply-to, CC and BCC are used only when the caller gave none.
            // Reply-to semicolons are turned into commas, for example "first;second" becomes
            // "first,second". CC and BCC are copied as they are.
            if (string.IsNullOrWhiteSpace(emailTemplate.ReplyTo) == false && string.IsNullOrWhiteSpace(ReplyToAddress))
                ReplyToAddress = emailTemplate.ReplyTo.Replace(';', ',');

            if (string.IsNullOrWhiteSpace(emailTemplate.RecipientCC) == false && string.IsNullOrWhiteSpace(CCAddress))
                CCAddress = emailTemplate.RecipientCC;

            if (string.IsNullOrWhiteSpace(emailTemplate.RecipientBCC) == false && string.IsNullOrWhiteSpace(BCCAddress))
                BCCAddress = emailTemplate.RecipientBCC;

            return await ConstructEmail(emailAddress, configurationSettings, renderResult.RenderedBody, renderResult.RenderedSubject, attachments, CCAddress, BCCAddress, ReplyToAddress);
        }

        /// <summary>
        /// This method is processing the rendered template, loading proper View or regular template, and replacing the fields with real values based on
        /// values or SQL
        /// </summary>
        /// <returns></returns>
        public virtual async Task<EmailTemplateRenderResult> RenderTemplate(IEmailTemplate<TKey> emailTemplate, Dictionary<string, object> ViewBag = null)
        {
            // Passes the template's body, subject, ID and view name to the shared renderer.
            return await EmailCommon.RenderTemplate(
                emailTemplate.EmailBody, 
                emailTemplate.Subject, 
                emailTemplate.IDEmailTemplate, 
                emailTemplate.EmailTemplateViewSys, 
                ViewBag);
        }

        /// <summary>
        /// This method is processing the rendered template, loading proper View or regular template, and replacing the fields with real values based on
        /// values or SQL
        /// </summary>
        /// <returns></returns>
        [Obsolete("Use EmailCommon.RenderTemplate instead")]
        public virtual async Task<EmailTemplateRenderResult> RenderTemplate(string body, string subject, TKey RecordID, string MainTableName, Dictionary<string, object> ViewBag = null)
        {
            // Renders from raw values instead of a template entity.
            return await EmailCommon.RenderTemplate(body, subject, RecordID, MainTableName, ViewBag);
        }

        /// <summary>
        /// Since C# dictionary does not have object accessors, this conversion from dictionary to viewbag was needed
        /// </summary>
        /// <returns></returns>
        [Obsolete("Use EmailCommon.DictionaryToViewBag instead")]
        public virtual ExpandoObject DictionaryToViewBag(Dictionary<string, object> ViewBag)
        {
            // Turns the dictionary into an ExpandoObject whose keys can be read as properties.
            return EmailCommon.DictionaryToViewBag(ViewBag);
        }

        /// <summary>
        /// This method returns email configuration settings for the given user name
        /// </summary>
        /// <returns></returns>
        public virtual async Task<IConfigurationSettings<TKey>> GetConfigurationSettings(string userName)
        {
            // Looks up the stored settings for the user name.
            return await EmailCommon.GetConfigurationSettings(userName);
        }

        /// <summary>
        /// This method will run SQL from email template when ViewBag is set
        /// </summary>
        /// <returns>first row from the database</returns>
        public virtual async Task<Dictionary<string, object>> SQLViewBag(string sql)
        {
            // Returns the first row, or an empty dictionary when the query returns no rows.
            return (await SQLViewBagList(sql)).FirstOrDefault() ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// This method executes query from email template and converts each row to a dictionary.
        /// </summary>
        /// <returns></returns>
        public virtual async Task<List<Dictionary<string, object>>> SQLViewBagList(string sql)
        {

            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();

            // Runs on the context's own connection, whatever its provider. It is opened when
            // needed and not closed here, so it stays open for the context. The SQL text is
            // executed exactly as given.
            System.Data.Common.DbConnection con = db.Database.GetDbConnection();
            using (System.Data.Common.DbCommand command = con.CreateCommand())
            {
                command.CommandText = sql;
                if (con.State != ConnectionState.Open)
                    await con.OpenAsync();

                using (var reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var row = new Dictionary<string, object>();

                        // Each column becomes a key named after it, with DBNull turned into null.
                        // Two columns with the same name make Add throw.
                        for (int col = 0; col < reader.FieldCount; col++)
                        {
                            string key = reader.GetName(col);
                            object value = reader.GetValue(col);
                            value = value == DBNull.Value ? null : value;
                            row.Add(key, value);
                        }
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// This allows assigning a subtable and generating the resultset into the ViewBag so that subtables could be listed when email is generated
        /// </summary>
        /// <param name="SubtableName"></param>
        /// <param name="sql"></param>
        /// <param name="ViewBag"></param>
        /// <returns></returns>
        public virtual async Task SQLViewBagSubtable(string SubtableName, string sql, Dictionary<string, object> ViewBag)
        {
            List<Dictionary<string, object>> rows = await SQLViewBagList(sql);
            // Adds the row list under the given name. Add throws if the ViewBag already has that
            // key.
            ViewBag.Add(SubtableName, rows);
        }

        public virtual bool IsValidEmail(string email)
        {
            // Delegates address checking to the shared helper.
            return EmailCommon.IsValidEmail(email);
        }

        /// <summary>
        /// Generates the templated email from the options object
        /// This method does not send email, it queues it
        /// </summary>
        /// <returns></returns>
        public virtual async Task<QueueEmailResult<TKey>> TemplatedEmailRazor(TemplatedEmailRazorOptions<TKey> options) => await SendTemplatedEmail(options);


        /// <summary>
        /// Send templated email
        /// </summary>
        /// <param name="emailAddress">List of emails</param>
        /// <param name="IDEmailTemplate">Template ID</param>
        /// <param name="templateData">List of values that will be filled in template</param>
        /// <param name="attachments">List of attachments</param>
        /// <returns></returns>
        public virtual async Task<QueueEmailResult<TKey>> SendTemplatedEmail(List<string> emailAddress, IConfigurationSettings<TKey> configurationSettings, TKey IDEmailTemplate, Dictionary<string, object> templateData = null, List<EmailAttachment> attachments = null, List<string> CCAddress = null, List<string> BCCAddress = null)
        {
            // Passes the list form straight to the Razor overload, which joins the addresses.
            return await TemplatedEmailRazor(emailAddress, configurationSettings, IDEmailTemplate, templateData, attachments, CCAddress, BCCAddress);
        }

        /// <summary>
        /// Send templated email
        /// </summary>
        /// <param name="emailAddress">Single email, or list of emails</param>
        /// <param name="IDEmailTemplate">Template ID</param>
        /// <param name="templateData">List of values that will be filled in template</param>
        /// <param name="attachments">List of attachments</param>
        /// <returns></returns>
        public virtual async Task<QueueEmailResult<TKey>> SendTemplatedEmail(string emailAddress, IConfigurationSettings<TKey> configurationSettings, TKey IDEmailTemplate, Dictionary<string, object> templateData = null, List<EmailAttachment> attachments = null, string CCAddress = null, string BCCAddress = null, string ReplyToAddress = null)
        {
            // Passes the string form straight to the Razor overload.
            return await TemplatedEmailRazor(emailAddress, configurationSettings, IDEmailTemplate, templateData, attachments, CCAddress, BCCAddress, ReplyToAddress);
        }

        public virtual async Task<QueueEmailResult<TKey>> SendTemplatedEmail(SendTemplatedEmailOptions<TKey> options)
        {
            // Finds the template by title and takes the first match when several share a title.
            IEmailTemplate<TKey> emailTemplate = await db.EmailTemplate.Where(a => a.Title == options.EmailTemplateTitle).FirstOrDefaultAsync();

            if (emailTemplate == null)
                throw new EmailCreationException("Email template not found");

            // The email is queued and committed before the table links below are added. A failure
            // while saving the links leaves the email queued without them.
            QueueEmailResult<TKey> result = await SendTemplatedEmail(
                options.EmailAddress,
                options.ConfigurationSettings,
                emailTemplate.IDEmailTemplate,
                (Dictionary<string, object>)options.TemplateData,
                options.Attachments,
                options.CCAddress,
                options.BCCAddress);
            
            // Links the queued note to each given table record; all the links are saved together
            // by the next save.
            foreach (var link in options.TableLinks)
            {
                IEmailNoteLink<TKey> emailNoteLink = db.EmailNoteLink.New();
                emailNoteLink.EmailNoteID = result.IDEmailNote;
                emailNoteLink.TableName = link.TableName;
                emailNoteLink.RecordID = link.RecordID;
                db.EmailNoteLink.Add(emailNoteLink);
            }

            await db.SaveChangesAsync();

            return result;
        }

        public virtual async Task<QueueEmailResult<TKey>> SendTemplatedEmail(TemplatedEmailOptions<TKey> options)
        {
            // Same lookup by title as the overload above, but the values come from the options'
            // ViewBag.
            IEmailTemplate<TKey> emailTemplate = await db.EmailTemplate.Where(a => a.Title == options.EmailTemplateTitle).FirstOrDefaultAsync();

            if (emailTemplate == null)
            {
                throw new EmailCreationException("Email template not found");
            }

            QueueEmailResult<TKey> result = await TemplatedEmailRazor(
                options.EmailAddress,
                options.ConfigurationSettings,
                emailTemplate.IDEmailTemplate,
                (Dictionary<string, object>)options.ViewBag,
                options.Attachments,
                options.CCAddress,
                options.BCCAddress);

            // Each table link points at the note created by the queueing call above.
            foreach (var link in options.TableLinks)
            {
                IEmailNoteLink<TKey> emailNoteLink = db.EmailNoteLink.New();
                emailNoteLink.EmailNoteID = result.IDEmailNote;
                emailNoteLink.TableName = link.TableName;
                emailNoteLink.RecordID = link.RecordID;
                db.EmailNoteLink.Add(emailNoteLink);
            }

            await db.SaveChangesAsync();
            return result;
        }

        /// <summary>
        /// Created lazily by SendEmail, kept for the life of the instance and disposed in Dispose.
        /// SendEmail replaces it when an email names other settings, or when the last connect or
        /// login failed.
        /// </summary>
        protected SmtpClient smtpClient;
        /// <summary>
        /// The settings row that smtpClient is connected and logged in for; null until both have
        /// succeeded.
        /// </summary>
        private TKey? smtpClientSettingsID;
        public void Dispose()
        {
            // Does nothing when SendEmail never opened a connection.
            smtpClient?.Dispose();
        }
    }
}
