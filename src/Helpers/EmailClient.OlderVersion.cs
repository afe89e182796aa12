/*
 * Queues outgoing emails in a database and later sends them over SMTP using MimeKit and MailKit.
 * Callers build a message themselves, use ConstructEmail, or use a stored template through the
 * TemplatedEmailRazor overloads; those overloads render through EmailCommon and end in QueueEmail.
 * QueueEmail writes the EmailNote row, its attachment links and a PENDING EmailQueue row inside
 * one transaction. SendEmail takes an EmailQueue ID and rebuilds a MIME message from those rows
 * and the downloaded attachments. It logs in with a username and password, or, for Gmail,
 * Microsoft or Yahoo hosts that have no stored password, with OAuth tokens kept in the distributed
 * cache, the settings row or a static in-memory dictionary. Other helpers choose sender settings
 * by user name and turn raw SQL results into ViewBag dictionaries for templates.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Talrenia.EmailNote.Helpers;
using Talrenia.EmailNote.Models;
using Microsoft.AspNetCore.Http;
using MimeKit;
using MimeKit.Text;
using Newtonsoft.Json;
using MailKit.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Caching.Distributed;
using RazorLight.Caching;
using Talrenia.Attachments.Common;
using Talrenia.Attachments.Common.Helpers;
using Talrenia.Common;
using Talrenia.Common.EFCore;
using Talrenia.Common.Email;
using Talrenia.Common.Helpers;
using Talrenia.EmailNote.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Talrenia.EmailNote.SMTP.OAuth;
using MailKit.Net.Smtp;
using System.Text.Json;

namespace Talrenia.EmailNote.SMTP.Helpers
{
    /// <summary>
    /// Client stores all the stuff related to sending emails, like template rendering, access token reset
    /// </summary>
    public class EmailClient<TKey> : IEmailClient<TKey> where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// Persist OAuth Access Tokens, because they are valid for 1 hour, and getting them is slow.
        /// </summary>
        private static Dictionary<TKey, AccessTokenData> AccessTokens = new Dictionary<TKey, AccessTokenData>();

        /// <summary>
        /// Entry in the static AccessTokens dictionary, used only by the Yahoo branch of SendEmail.
        /// It holds the access token text and the moment it was stored, and SendEmail subtracts
        /// that moment from the current UTC time to get the token's age.
        /// </summary>
        class AccessTokenData
        {
            public virtual string AccessToken { get; set; }
            /// <summary>
            /// Must hold a UTC value, because SendEmail subtracts it from DateTime.UtcNow; a local
            /// time would skew the computed age by the UTC offset.
            /// </summary>
            public virtual DateTime AddedUTC { get; set; }
        }

        /// <summary>
        /// Can replace using this via dependency injection
        /// </summary>
        private readonly IEmailNoteDbContext<TKey> db;
        /// <summary>
        /// QueueEmail uploads each attachment with a third argument of "EmailNote" followed by the
        /// new note ID. SendEmail downloads attachments by attachment ID.
        /// </summary>
        private readonly IAttachments<TKey> attachmentsHelper;
        private readonly IAttachmentDispatcher<TKey> attachmentDispatcher;
        /// <summary>
        /// Holds OAuth data between sends. The Gmail refresh token uses a key per settings row,
        /// while the Yahoo access token, its age and its refresh token use fixed keys. The cache is
        /// also wrapped by cachingProvider, which is handed to EmailCommon.
        /// </summary>
        private readonly IDistributedCache distributedCache;
        private readonly ICachingProvider cachingProvider;
        /// <summary>
        /// Read once from the options snapshot when the client is built. The OAuth branches of
        /// SendEmail read provider settings from this object, and they also assign RedirectURL and
        /// Scope on it before building providers.
        /// </summary>
        private readonly EmaiClientOptions options;
        /// <summary>
        /// Written to only in the OAuth failure paths of SendEmail, each time just before the
        /// exception is rethrown.
        /// </summary>
        private readonly ILogger Logger;

        /// <summary>
        /// Default constructor for a client. Generally should use this *FYI, constructor takes serviceProvider*
        /// </summary>
        /// <param name="serviceProvider"></param>
        public EmailClient(IServiceProvider serviceProvider) : this(
            serviceProvider.GetRequiredService<IEmailNoteDbContext<TKey>>(),
            serviceProvider.GetRequiredService<IAttachments<TKey>>(),
            serviceProvider.GetRequiredService<IAttachmentDispatcher<TKey>>(),
            serviceProvider.GetRequiredService<IDistributedCache>(),
            serviceProvider.GetRequiredService<ILogger>(),
            serviceProvider.GetRequiredService<IOptionsSnapshot<EmaiClientOptions>>())
        {
            // GetService returns null when no EmailCommon is registered. In that case the instance
            // the chained constructor built from the same db, options and caching provider is
            // kept.
            EmailCommon<TKey>? common = serviceProvider.GetService<EmailCommon<TKey>>();

            if (common != null)
            {
                EmailCommon = common;
            }
        }


        /// <summary>
        /// Assigned by the constructors before any method can run. The rendering, ViewBag
        /// conversion and email validation methods of this class all delegate to it.
        /// </summary>
        private EmailCommon<TKey> EmailCommon = default!;

        /// <summary>
        /// Old constructor for code, instead use overload with IServiceProvider.
        /// </summary>
        /// <param name="db"></param>
        /// <param name="attachmentsHelper"></param>
        /// <param name="attachmentDispatcher"></param>
        public EmailClient(IEmailNoteDbContext<TKey> db
                            , IAttachments<TKey> attachmentsHelper
                            , IAttachmentDispatcher<TKey> attachmentDispatcher
                            , IDistributedCache distributedCache
                            , ILogger logger
                            , IOptionsSnapshot<EmaiClientOptions> options)
        {
            this.db = db;
            this.attachmentsHelper = attachmentsHelper;
            this.attachmentDispatcher = attachmentDispatcher;
            this.distributedCache = distributedCache;
            // Adapts the distributed cache to ICachingProvider so it can be passed to EmailCommon
            // below.
            this.cachingProvider = new DistributedCachingProvider(this.distributedCache);

            this.options = options.Value;
            this.Logger = logger;
            // Built from this client's db context and options. The IServiceProvider constructor
            // may replace it afterwards with a registered instance.
            EmailCommon = new EmailCommon<TKey>(db, options, cachingProvider);
        }


        /// <summary>
        /// This static region is used for Concurrency limits, which makes it not usable for multiple servers.
        /// </summary>
        private static ConcurrentDictionary<TKey, SemaphoreSlim> SendEmailLocks = new();

        /// <summary>
        /// Adds an email to the database queue
        /// </summary>
        /// <param name="message">Email to send</param>
        /// <param name="configurationSettings">Configuration settings to use</param>
        /// <returns></returns>
        public virtual async Task<QueueEmailResult<TKey>> QueueEmail(IEmailNote<TKey> message, ConfigurationSettings<TKey> configurationSettings
                                                                    , List<EmailAttachment>? attachments = null)
        {
            QueueEmailResult<TKey> result = new QueueEmailResult<TKey>();

            //Save email to database. I'm using a temporary Guid, because postgres requires .MessageID is not null
            message.FromAddress = configurationSettings.EmailSmtpUsername;
            // The SMTP hostname becomes the domain part of the Message-ID. For example, a host
            // named H yields "<" + 32 hex digits + "@H>", because the "N" Guid format has no
            // hyphens or braces.
            string domain = configurationSettings.EmailSmtpHostname;
            string messageID = "<" + Guid.NewGuid().ToString("N") + "@" + domain + ">";
            // FromAddress and MessageID are set on the caller's message before the reflection copy
            // below, so the new row carries both values.
            message.MessageID = messageID;

            // Both SaveChanges calls run inside this transaction. If anything throws before
            // Commit, disposing the uncommitted transaction rolls back the note, the links and the
            // queue row together.
            using (IDbContextTransaction dbTransaction = db.Database.BeginTransaction())
            {
                IEmailNote<TKey> email = db.EmailNote.New();
                Talrenia.Common.Helpers.Reflection.ReflectionCopy(message, email); //FYI, this doesn't copy things like IDs
                db.EmailNote.Add(email);
                result.message = email;
                // This first save makes the database assign IDEmailNote. The attachment upload
                // name, the attachment links and the queue entry all need that key, so without
                // this save they would carry the default key value.
                await db.SaveChangesAsync();
                // Copies the new key back so the caller's original message object also knows which
                // row it became.
                message.IDEmailNote = email.IDEmailNote;

                //Handle files
                if (attachments != null)
                {
                    // Each file is uploaded and then linked with TableName "EmailNote" and the new
                    // note ID. SendEmail later finds attachments by exactly this pair of values.
                    foreach (EmailAttachment attachment in attachments)
                    {
                        //Upload
                        var attachmentUploadResult = await attachmentsHelper.UploadAsync(attachment.Data, attachment.FileName, "EmailNote" + result.message.IDEmailNote.ToString());

                        //Save link to email
                        var attachmentLink = this.db.AttachmentLink.New();
                        attachmentLink.TableName = "EmailNote";
                        attachmentLink.RecordID = result.message.IDEmailNote;
                        attachmentLink.AttachmentID = attachmentUploadResult.IDAttachment;
                        // Links are only added to the context here; the second SaveChanges below
                        // writes them together with the queue entry.
                        this.db.AttachmentLink.Add(attachmentLink);
                    }
                }

                //Add to queue
                IEmailQueue<TKey> queueEntry = this.db.EmailQueue.New();
                queueEntry.EmailNoteID = result.message.IDEmailNote;
                // A new entry starts as PENDING with zero attempts. SendEmail itself neither reads
                // nor changes these two fields.
                queueEntry.Status = "PENDING";
                queueEntry.Attempts = 0;
                // SendEmail loads this settings row to get the hostname, port, credentials and the
                // choice of authentication branch.
                queueEntry.EmailNoteUserSettingsID = configurationSettings.IDEmailNoteUserSettings;
                db.EmailQueue.Add(queueEntry);
                await db.SaveChangesAsync();

                // Commits only after the second save, so the queue row and the note it points to
                // become visible together.
                dbTransaction.Commit();
                // The IDs are read after commit. IDEmailQueue was filled in by the second
                // SaveChanges.
                result.IDEmailNote = result.message.IDEmailNote;
                result.IDEmailQueue = queueEntry.IDEmailQueue;
            }

            return result;
        }


        /// <summary>
        /// Splits big concatenated list of emails into recepients list
        /// </summary>
        /// <param name="addresses">comma delimited email addresses</param>
        /// <param name="collection">recepient list</param>
        public virtual void SplitEmailAddresses(string addresses, InternetAddressList collection)
        {
            // Null, empty or whitespace-only input adds nothing to the collection.
            if (string.IsNullOrWhiteSpace(addresses) == false)
            {
                // split email addresses by common delimiters "," ";" and newlines
                var list = addresses.Split(',', ';', '\r', '\n').Select(a => a.Trim()).Where(a=>!string.IsNullOrWhiteSpace(a)).ToList();
                // Example: "a; b,\r\n c" splits into "a", " b", "", "" and " c". Trimming and
                // dropping the blanks leaves "a", "b" and "c". Each one becomes a mailbox whose
                // display name equals the address text, and no syntax check is made here.
                foreach (string address in list)
                {
                    // wrap each email into an object
                    collection.Add(new MailboxAddress(address, address));
                }
            }
        }

        /// <summary>
        /// Send email from EmailQueue (which is already created by QueueEmail)
        /// </summary>
        /// <param name="IDEmailQueue"></param>
        /// <returns></returns>
        public virtual async Task SendEmail(TKey IDEmailQueue)
        {
            // One query loads the queue row together with its EmailNote and EmailNoteUserSettings
            // navigation rows. The null-forgiving operators assume both related rows exist.
            var email = await db.EmailQueue
                                               .Where(a => a.IDEmailQueue.Equals(IDEmailQueue))
                                               .Select(a => new { emailNote = a.EmailNote!, emailQueue = a, emailNoteUserSettings = a.EmailNoteUserSettings! })
                                               .FirstOrDefaultAsync();

            // An unknown queue ID fails with InvalidOperationException before any message is built
            // or any connection is opened.
            if (email == null)
            {
                throw new InvalidOperationException("Could not find email queue with id " + IDEmailQueue.ToString());
            }
            #region Meat for InternalSendMail

            var mimeMessage = new MimeMessage();

            mimeMessage.Date = DateTime.UtcNow;
            mimeMessage.MessageId = email.emailNote.MessageID;
            // The display name comes from the note's settings navigation, while the address is the
            // SMTP username from the queue's settings. As a result, the login account is the
            // visible sender.
            mimeMessage.From.Add(new MailboxAddress(email.emailNote.EmailNoteUserSettings!.DisplayName, email.emailNoteUserSettings.EmailSmtpUsername));
            mimeMessage.Subject = email.emailNote.Subject;
            // Priority is marked in three header forms (X-Priority, Importance and Priority), so a
            // mail client that reads any one of them sees the message as high priority.
            mimeMessage.XPriority = XMessagePriority.Highest;
            mimeMessage.Headers.Add(HeaderId.Importance, "High");
            mimeMessage.Priority = MessagePriority.Urgent;

            if (!string.IsNullOrWhiteSpace(email.emailNote.ReplyTo))
            {
                // The reply-to text is parsed as a single mailbox rather than as a list.
                mimeMessage.ReplyTo.Add(MailboxAddress.Parse(email.emailNote.ReplyTo)); 
            }
            

            if (!(string.IsNullOrWhiteSpace(email.emailNote.ToAddress)))
            {
                // InternetAddressList.Parse accepts the comma-delimited strings built by
                // TemplatedEmailRazor. A blank field leaves the matching header empty.
                mimeMessage.To.AddRange(InternetAddressList.Parse(email.emailNote.ToAddress));
            }

            if (!(string.IsNullOrWhiteSpace(email.emailNote.CCAddress)))
            {
                mimeMessage.Cc.AddRange(InternetAddressList.Parse(email.emailNote.CCAddress));
            }

            if (!(string.IsNullOrWhiteSpace(email.emailNote.BCCAddress)))
            {
                mimeMessage.Bcc.AddRange(InternetAddressList.Parse(email.emailNote.BCCAddress));
            }

            // create email message
            var multipart = new Multipart("mixed");

            // add email body as plain text or html
            var html = email.emailNote.IsBodyHtml ? TextFormat.Html : TextFormat.Plain;
            // The body is added before any attachment, so it is the first part of the
            // multipart/mixed container. IsBodyHtml chooses between text/html and text/plain.
            multipart.Add(new TextPart(html) { Text = email.emailNote.Body });

            //Get attachments
            if (email.emailNote.IDEmailNote != null)
            {
                // Attachments are matched on the same TableName "EmailNote" and record ID pair
                // that QueueEmail wrote.
                var links = await db.AttachmentLink.Where(a => a.TableName == "EmailNote" && a.RecordID.Equals(email.emailNote.IDEmailNote.Value))
                                                   .Select(a => new { Attachment = a.Attachment!, AttachmentLink = a })
                                                   .ToListAsync();

                foreach(var attachmentLink in links)
                {
                    //Download attachment
                    byte[]? data = await attachmentsHelper.DownloadAsync(attachmentLink.AttachmentLink.AttachmentID);

                    // An attachment whose download returns null is skipped, and the email is still
                    // sent without it.
                    if (data == null)
                    {
                        continue;
                    }

                    // The content type comes from the stored DetectedMimeType. The body of the
                    // part is Base64-encoded from an in-memory stream over the downloaded bytes.
                    MimePart attachment = new MimePart(attachmentLink.Attachment.DetectedMimeType)
                    {
                        FileName = attachmentLink.Attachment.FileName,
                        ContentTransferEncoding = ContentEncoding.Base64,
                        Content = new MimeContent(new MemoryStream(data)),
                    };

                    //Set the filename with proper charset
                    attachment.ContentType.Parameters["filename"] = attachment.FileName;
                    // The same filename is written as a parameter on both the Content-Type and the
                    // Content-Disposition headers.
                    attachment.ContentDisposition.Parameters["filename"] = attachment.FileName;
                    multipart.Add(attachment);

                }

            }

            // now add the multipart/mixed as the message body
            mimeMessage.Body = multipart;
            #endregion
            // The lowercased hostname is used only for the substring checks that choose the
            // authentication branch. A null hostname becomes empty text, which matches no OAuth
            // provider and falls through to username and password.
            string provider = email.emailNoteUserSettings.EmailSmtpHostname?.ToLowerInvariant() ?? "";

            using (var smtpClient = new SmtpClient())
            {
                // EmailSmtpPort.Value throws InvalidOperationException when the port is null,
                // before any connection is attempted. EmailSmtpSsl is passed straight to MailKit's
                // ConnectAsync.
                await smtpClient.ConnectAsync(
                                    email.emailNoteUserSettings.EmailSmtpHostname,
                                    email.emailNoteUserSettings.EmailSmtpPort.Value,
                                    email.emailNoteUserSettings.EmailSmtpSsl);

                /* FYI, the function QueueEmail doesn't let you set EmailSmtpPassword for OAuth providers (like Google),
                 * but users may set it manually in the database. If EmailSmtpPassword is null, use OAuth.
                 */

                //Special handling for Google
                if (options.GmailOAuth != null
                    && provider.Contains("gmail")
                    && !string.IsNullOrWhiteSpace(email.emailNoteUserSettings.EmailSmtpUsername)
                    && string.IsNullOrEmpty(email.emailNoteUserSettings.EmailSmtpPassword))
                {
                    // The Gmail refresh token is cached under the settings row ID, so each sender
                    // account keeps its own token.
                    string cacheKey_OAuth2RefreshToken = "OAuth2RefreshToken_" + email.emailQueue.EmailNoteUserSettingsID;
                    OAuthProvider oauth2;
                    // Any exception while reading the cache or building the provider falls back to
                    // a provider built with no refresh token, and the checks below then run
                    // against that provider.
                    try
                    {
                        string? refreshToken = await distributedCache.GetStringAsync(cacheKey_OAuth2RefreshToken);
                        oauth2 = new OAuthProvider(OAuthProvider.Gmail(options.GmailOAuth!), refreshToken);

                    }
                    catch (Exception)
                    {
                        oauth2 = new OAuthProvider(OAuthProvider.Gmail(options.GmailOAuth!), null);
                    }

                    //Check for refresh token issue or code missing            
                    if (oauth2.AccessTokens == null
                        /* [{"error":"invalid_grant","error_description":"Token has been expired or revoked."}] */
                        && (oauth2.Error == "invalid_grant" || oauth2.TokenResponse == null))
                    {
                        // Records an ERROR notification and then throws
                        // UnauthorizedAccessException carrying an approval URL. The general catch
                        // below logs that exception and rethrows it, so the caller receives the
                        // URL in the exception message.
                        try
                        {
                            // The notification is written only when the note's settings row and
                            // its display name are both present. Otherwise the method goes
                            // straight to building the approval request.
                            if (email.emailNote?.EmailNoteUserSettings?.IDEmailNoteUserSettings != null
                                && email.emailNote?.EmailNoteUserSettings?.DisplayName != null)
                            {
                                var notification = this.db.EmailNotification.New(new EmailNoteSettingsSnapshot<TKey>()
                                {
                                    IDEmailNoteUserSettings = email.emailNote.EmailNoteUserSettings.IDEmailNoteUserSettings,
                                    DisplayName = email.emailNote.EmailNoteUserSettings.DisplayName!
                                }, "ERROR", $"Invalid Refresh Token: {oauth2.Error}");
                                notification.IDEmailNote = email.emailNote?.IDEmailNote;
                                notification.IDEmailQueue = email.emailQueue?.IDEmailQueue;
                                await this.db.EmailNotification.AddAsync(notification);
                                await this.db.SaveChangesAsync();
                            }

                            options.GmailOAuth!.RedirectURL = "https://" + email.emailNoteUserSettings.EmailSmtpHostname;
                            var unauthOAuth2 = new OAuthProvider(OAuthProvider.Gmail(options.GmailOAuth!), null);
                            var authRequest = unauthOAuth2.RequestAuthorizationWithCode();
                            throw new UnauthorizedAccessException("3rd-party system access:  Approve Google to use this API \n\n " + authRequest.Url);
                        }
                        catch (HttpException httpEx)
                        {
                            //Log HTTP codes (ex: 500+ for server errors)
                            Logger.ErrorPrint(httpEx.ToString()
                                             + "\nGoogle Code: " + httpEx.StatusCode);
                            throw;
                        }
                        catch (Exception ex)
                        {
                            Logger.ErrorPrint(ex.ToString());
                            throw;
                        }
                    }
                    else if (oauth2.AccessTokens?.AccessToken == null && oauth2.Code != null)
                    {
                        // Reached when no access token exists yet but the provider holds an
                        // authorization code. It logs an INFO notification, exchanges the code for
                        // tokens and caches the returned refresh token under the per-settings key
                        // for later sends.
                        var notification = this.db.EmailNotification.New(new EmailNoteSettingsSnapshot<TKey>()
                        {
                            IDEmailNoteUserSettings = email.emailNote.EmailNoteUserSettings!.IDEmailNoteUserSettings,
                            DisplayName = email.emailNote.EmailNoteUserSettings.DisplayName!
                        }, "INFO", $"Got first refresh + access token for Google API");
                        notification.IDEmailNote = email.emailNote?.IDEmailNote;
                        notification.IDEmailQueue = email.emailQueue?.IDEmailQueue;
                        await this.db.EmailNotification.AddAsync(notification);
                        await this.db.SaveChangesAsync();

                        //First time, CACHE first refresh token
                        oauth2.GetAccessTokenFromCode();
                        await distributedCache.SetStringAsync(cacheKey_OAuth2RefreshToken, oauth2.TokenResponse!.RefreshToken);
                    }

                    //Now that we have a refresh token, authenticate with Google
                    OAuth2.AuthenticateWithAccessToken(oauth2, smtpClient, email.emailNoteUserSettings.EmailSmtpUsername!);
                }
                else if (options.OutlookOAuth != null
                         && options.OutlookOAuth.ClientID != null
                         && options.OutlookOAuth.ClientSecret != null
                         && options.OutlookOAuth.TenantID != null
                         && (provider.Contains("microsoft") || provider.Contains("outlook") || provider.Contains("office365") || provider.Contains("office"))
                         && !string.IsNullOrWhiteSpace(email.emailNoteUserSettings.EmailSmtpUsername)
                         && string.IsNullOrEmpty(email.emailNoteUserSettings.EmailSmtpPassword))
                {
                    // Starts with no refresh token. The provider is rebuilt with the stored token
                    // only when the settings row allows retaining it.
                    var outlook = new OAuthProvider(OAuthProvider.MicrosoftO365(options.OutlookOAuth!), null);

                    //Check the database for the refresh token
                    db.EmailNoteUserSettings.Attach(email.emailNoteUserSettings);
                    var user = email.emailNoteUserSettings;
                    // A null RetainOAuthRefreshToken counts as false through GetValueOrDefault, so
                    // in that case the database token is ignored.
                    if (user.RetainOAuthRefreshToken.GetValueOrDefault())
                    {
                        outlook = new OAuthProvider(OAuthProvider.MicrosoftO365(options.OutlookOAuth!), user.OAuthRefreshToken);
                    }
                    OAuth2OutlookO365AuthRequest? authRequest = null;

                    if (outlook.AccessTokens == null
                                    /* [{"error":"invalid_grant","error_description":"Token has been expired or revoked."}] */
                                    && (outlook.Error == "invalid_grant" || outlook.TokenResponse == null))
                    {
                        try
                        {
                            // The approval URL is wrapped in an ApiResponse with
                            // StatusCode.INVALID_REFRESH_TOKEN and serialized to JSON as the
                            // exception message, so a caller can parse both the status and the
                            // URL. As in the Gmail path, the general catch logs the exception and
                            // rethrows it.
                            authRequest = outlook.RequestAuthorizationWithCode();
                            string authMessage = "3rd-party system access:  Approve Microsoft to use this API \n\n " + authRequest.Url;
                            var apiResponse = new ApiResponse<object>(new object(), StatusCode.INVALID_REFRESH_TOKEN, authMessage);
                            throw new UnauthorizedAccessException(JsonConvert.SerializeObject(apiResponse));
                        }
                        catch (HttpException httpEx)
                        {
                            //Log HTTP codes (ex: 500+ for server errors)
                            Logger.ErrorPrint(httpEx.ToString()
                                             + "\nMicrosoft Code: " + httpEx.StatusCode);
                            throw;
                        }
                        catch (Exception ex)
                        {
                            Logger.ErrorPrint(ex.ToString());
                            throw;
                        }
                    }

                    // Reached only when the provider has access tokens, or when it has a token
                    // response without an invalid_grant error.
                    OAuth2OutlookO365TokenResponse? tokenResponse = outlook.GetAccessTokenFromCode();

                    // A returned refresh token replaces the one stored on the settings row. When
                    // LogAllTokens is set, the whole token response is also stored as JSON in
                    // OAuthAccessToken.
                    if (tokenResponse.RefreshToken != null)
                    {
                        // The row is attached again before the assignments, so the changes to it
                        // are tracked and written by the SaveChangesAsync below.
                        db.EmailNoteUserSettings.Attach(email.emailNoteUserSettings);
                        email.emailNoteUserSettings.OAuthRefreshToken = tokenResponse.RefreshToken;

                        if (outlook.LogAllTokens)
                        {
                            email.emailNoteUserSettings.OAuthAccessToken = JsonConvert.SerializeObject(tokenResponse);
                        }

                        await db.SaveChangesAsync();
                    }

                    OAuth2.AuthenticateWithAccessToken(outlook, smtpClient, tokenResponse);
                }
                else if (options.YahooOAuth != null
                         && provider.Contains("yahoo")
                         && !string.IsNullOrWhiteSpace(email.emailNoteUserSettings.EmailSmtpUsername)
                         && string.IsNullOrEmpty(email.emailNoteUserSettings.EmailSmtpPassword))
                {
                    //https://senders.yahooinc.com/developer/documentation

                    TimeSpan? accessTokenAge = null;
                    string? oauth2AccessToken = null;
                    string? oauth2RefreshToken = null;

                    // A token remembered in this process for the settings ID is tried first.
                    // Otherwise the distributed cache is read, using fixed keys that are not tied
                    // to any settings ID.
                    if (AccessTokens.ContainsKey(email.emailNoteUserSettings.IDEmailNoteUserSettings))
                    {
                        //Calculate age
                        accessTokenAge = DateTime.UtcNow - AccessTokens[email.emailNoteUserSettings.IDEmailNoteUserSettings].AddedUTC;

                        //Retrieve from memory cache
                        oauth2AccessToken = AccessTokens[email.emailNoteUserSettings.IDEmailNoteUserSettings].AccessToken;
                    }
                    else
                    {
                        //Try loading from cache
                        oauth2AccessToken = await this.distributedCache.GetStringAsync("OAuth2AccessToken");

                        // An absent cached age reads as zero seconds.
                        _ = int.TryParse(
                                await this.distributedCache
                                                .GetStringAsync("OAuth2AccessTokenAge") ?? string.Empty
                                , out int secondsAge
                            );

                        accessTokenAge = TimeSpan.FromSeconds(secondsAge);
                    }

                    // A token aged 55 minutes or more is refreshed. For example, an age of 3000
                    // seconds (50 minutes) reuses the token, while 3400 seconds (about 56.7
                    // minutes) fetches a new one and resets the age to zero.
                    if (accessTokenAge == null || (accessTokenAge.Value.TotalMinutes >= 55))
                    {
                        oauth2RefreshToken = await this.distributedCache.GetStringAsync("OAuth2RefreshToken");
                        try
                        {
                            // Scope is set to "mail-w" on the shared options object before the
                            // refresh-token exchange.
                            options.YahooOAuth.Scope = "mail-w";
                            var unauthOAuth2 = new OAuthProvider(OAuthProvider.Yahoo(options.YahooOAuth!), oauth2RefreshToken);
                            OAuth2YahooAccessTokenResponse response = unauthOAuth2.GetAccessTokenFromRefreshToken();

                            oauth2AccessToken = response.AccessToken;

                            //ADD TO CACHE
                            await this.distributedCache.SetStringAsync("OAuth2AccessToken", response.AccessToken.ToString() ?? "");
                            await this.distributedCache.SetStringAsync("OAuth2AccessTokenAge", response.ExpiresIn.ToString() ?? "");

                            // Set last update to now
                            accessTokenAge = TimeSpan.FromSeconds(0);
                        }
                        catch (Exception ex)
                        {
                            Logger.ErrorPrint(ex.ToString());
                            throw;
                        }
                    }

                    // Authenticates with the Yahoo settings, the SMTP username and the access
                    // token, whether it was reused or just refreshed.
                    OAuth2.AuthenticateWithAccessToken(OAuthProvider.Yahoo(options.YahooOAuth!), smtpClient, email.emailNoteUserSettings.EmailSmtpUsername!, oauth2AccessToken!.ToString());

                    //REMEMBER ACCESS TOKEN
                    AccessTokens[email.emailNoteUserSettings.IDEmailNoteUserSettings] = new AccessTokenData() { AccessToken = oauth2AccessToken.ToString() ?? "", AddedUTC = DateTime.UtcNow };

                    //REMEMBER ACCESS TOKEN
                    await this.distributedCache.SetStringAsync("OAuth2AccessToken", oauth2AccessToken.ToString() ?? "");
                    // Stores the elapsed seconds plus one as text. For example, a token refreshed
                    // on this send has an age of 0 and is stored as "1".
                    await this.distributedCache.SetStringAsync("OAuth2AccessTokenAge", (accessTokenAge.Value.TotalSeconds + 1).ToString() ?? "");
                }
                else //Username/Password
                {
                    // Used whenever no OAuth branch matched. This includes OAuth hosts whose
                    // settings row has a password, and hosts whose provider options are missing.
                    smtpClient.Authenticate(email.emailNoteUserSettings.EmailSmtpUsername, email.emailNoteUserSettings.EmailSmtpPassword);
                }

                // DisconnectAsync(true) sends QUIT before closing. The using block disposes the
                // client even if connecting, authenticating or sending throws.
                await smtpClient.SendAsync(mimeMessage);

                await smtpClient.DisconnectAsync(true);
            }
        }

        /// <summary>
        /// Creates the email message in EmailNote table (to be sent later)
        /// </summary>
        /// <param name="emailAddress">To: email address</param>
        /// <param name="configurationSettings"></param>
        /// <param name="template"></param>
        /// <param name="subject"></param>
        /// <param name="attachments"></param>
        /// <param name="CCAddress"></param>
        /// <param name="BCCAddress"></param>
        /// <param name="ReplyTo">Get/try replies to this email address, instead of the FROM address.</param>
        /// <returns></returns>
        public virtual async Task<QueueEmailResult<TKey>> ConstructEmail(string emailAddress, ConfigurationSettings<TKey> configurationSettings
                                                                        , string template, string subject
                                                                        , List<EmailAttachment>? attachments = null
                                                                        , string? CCAddress = null, string? BCCAddress = null, string? ReplyTo = null)
        {
            // Blank recipients are rejected before anything touches the database. The exception's
            // Data entry names the argument that was blank.
            if (string.IsNullOrWhiteSpace(emailAddress))
            {
                var exEmail = new EmailCreationException("Email address is null or white space");
                exEmail.Data.Add("emailAddress", "IsNullOrWhiteSpace");
                throw exEmail;
            }

            // This new entity only carries the values. QueueEmail copies them into another new row
            // and fills in FromAddress and MessageID.
            IEmailNote<TKey> emailMessage = this.db.EmailNote.New();

            emailMessage.ToAddress = emailAddress;
            emailMessage.CCAddress = CCAddress;
            emailMessage.BCCAddress = BCCAddress;
            emailMessage.ReplyTo = ReplyTo;
            emailMessage.Subject = subject;

            // wrap the template in html,head,body
            emailMessage.Body = @"<html><head></head><body>" + template + "</body></html>";

            // Always HTML, because the template was just wrapped in html, head and body tags.
            emailMessage.IsBodyHtml = true;

            // add email to EmailQueue
            return await QueueEmail(emailMessage, configurationSettings, attachments);
        }


        /// <summary>
        /// Replaces the placeholders in the email body with the values in ViewBag before sending the body in an email.
        /// Htmlizes any plan text, just as .Net MVC would.
        /// 
        /// When the body is HTML text, each instance of the string "@ViewBag.{Key}" will be replaced by the value in ViewBag.Key.
        /// </summary>
        /// <param name="emailAddress"></param>
        /// <param name="configurationSettings"></param>
        /// <param name="IDEmailTemplate"></param>
        /// <param name="ViewBag"></param>
        /// <param name="attachments"></param>
        /// <param name="CCAddress"></param>
        /// <param name="BCCAddress"></param>
        /// <returns></returns>
        public virtual async Task<QueueEmailResult<TKey>> TemplatedEmailRazor(List<string> emailAddress, ConfigurationSettings<TKey> configurationSettings, TKey IDEmailTemplate
            , Dictionary<string, dynamic?>? ViewBag = null, List<EmailAttachment>? attachments = null, List<string>? CCAddress = null, List<string>? BCCAddress = null)
        {
            // Blank entries are dropped before joining, so ["first", "", "second"] becomes
            // "first,second". A null CC or BCC list stays null and an empty list becomes empty
            // text; both count as blank later, so the template's defaults apply.
            string email = string.Join(",", emailAddress.Where(a => !string.IsNullOrWhiteSpace(a)));
            string? ccString = CCAddress != null ? string.Join(",", CCAddress.Where(a => !string.IsNullOrWhiteSpace(a))) : null;
            string? bccString = BCCAddress != null ? string.Join(",", BCCAddress.Where(a => !string.IsNullOrWhiteSpace(a))) : null;

            // No reply-to is passed, so the template's ReplyTo is used when it has one.
            return await TemplatedEmailRazor(email, configurationSettings, IDEmailTemplate, ViewBag, attachments, ccString, bccString);
        }

        public virtual async Task<QueueEmailResult<TKey>> TemplatedEmailRazor(TemplatedEmailRazorOptions<TKey> options)
        {
            // The template is looked up by Title rather than by ID, and the first match is taken.
            var emailTemplate = await db.EmailTemplate.Where(a=>a.Title == options.EmailTemplateTitle)
                                                      .FirstOrDefaultAsync();

            if (emailTemplate == null)
            {
                throw new EmailCreationException("Email template not found");
            }

            // The email is queued and committed first, using the ID of the template found by
            // title.
            var res = await TemplatedEmailRazor(options.EmailAddress, options.ConfigurationSettings, emailTemplate.IDEmailTemplate
                                                , (Dictionary<string, dynamic?>?)options.ViewBag, options.Attachments, options.CCAddress
                                                , options.BCCAddress);

            // Each table link ties the queued note to another record by table name and record ID.
            // The links are saved by a separate SaveChanges after QueueEmail has committed,
            // outside its transaction.
            foreach(TableLink<TKey> link in options.TableLinks)
            {
                var emailNoteLink = this.db.EmailNoteLink.New();
                emailNoteLink.EmailNoteID = res.IDEmailNote;
                emailNoteLink.TableName = link.TableName;
                emailNoteLink.RecordID = link.RecordID;
                this.db.EmailNoteLink.Add(emailNoteLink);
            }
            await this.db.SaveChangesAsync();


            return res;
        }

        /// <summary>
        /// Replaces the placeholders in the email body with the values in ViewBag before sending the body in an email.
        /// Htmlizes any plan text, just as .Net MVC would.
        /// 
        /// When the body is HTML text, each instance of the string "@ViewBag.{Key}" will be replaced by the value in ViewBag.Key.
        /// </summary>
        /// <param name="emailAddress"></param>
        /// <param name="configurationSettings"></param>
        /// <param name="IDEmailTemplate"></param>
        /// <param name="ViewBag"></param>
        /// <param name="attachments"></param>
        /// <param name="CCAddress"></param>
        /// <param name="BCCAddress"></param>
        /// <param name="ReplyToAddress">Get/try replies to this email address, instead of the FROM address.</param>
        /// <returns></returns>
        public virtual async Task<QueueEmailResult<TKey>> TemplatedEmailRazor(string emailAddress, ConfigurationSettings<TKey> configurationSettings, TKey IDEmailTemplate
            , Dictionary<string, dynamic?>? ViewBag = null, List<EmailAttachment>? attachments = null, string? CCAddress = null, string? BCCAddress = null, string? ReplyToAddress = null)
        {
            // Find looks the template up by primary key and returns an already-tracked entity
            // without querying when there is one.
            var emailTemplate = db.EmailTemplate.Find(IDEmailTemplate);

            if (emailTemplate == null)
            {
                EmailCreationException ex = new EmailCreationException("Email template not found");
                ex.Data.Add("emailTemplate", "null");
                throw ex;
            }

            // Produces both the body and the subject from the template's EmailBody and Subject,
            // filled from the ViewBag.
            var result = await RenderTemplate(emailTemplate, ViewBag);

            // Template defaults fill only the values the caller left blank, so caller-supplied
            // reply-to, CC and BCC always win. Semicolons in the template's reply-to become
            // commas, so "a;b" becomes "a,b".
            if (string.IsNullOrWhiteSpace(emailTemplate.ReplyTo) == false && string.IsNullOrWhiteSpace(ReplyToAddress))
            {
                ReplyToAddress = emailTemplate.ReplyTo.Replace(';', ','); //Use comma as the delimiter
            }

            if (string.IsNullOrWhiteSpace(emailTemplate.RecipientCC) == false && string.IsNullOrWhiteSpace(CCAddress))
            {
                CCAddress = emailTemplate.RecipientCC;
            }

            if (string.IsNullOrWhiteSpace(emailTemplate.RecipientBCC) == false && string.IsNullOrWhiteSpace(BCCAddress))
            {
                BCCAddress = emailTemplate.RecipientBCC;
            }

            // create the email
            return await ConstructEmail(emailAddress, configurationSettings, result.Body, result.Subject, attachments, CCAddress, BCCAddress, ReplyToAddress);
        }
      

        /// <summary>
        /// Render a template into HTML filling in variables from ViewBag.
        /// </summary>
        /// <param name="emailTemplate"></param>
        /// <param name="ViewBag"></param>
        /// <returns></returns>
        public virtual async Task<EmailTemplateRenderResult> RenderTemplate(IEmailTemplate<TKey> emailTemplate, Dictionary<string, dynamic?>? ViewBag = null)
        {
            // Passes the template's own ID and its EmailTemplateViewSys in the positions where the
            // obsolete overload below passes RecordID and MainTableName.
            var result = await EmailCommon.RenderTemplate(emailTemplate.EmailBody, emailTemplate.Subject, emailTemplate.IDEmailTemplate
                                             , emailTemplate.EmailTemplateViewSys, ViewBag); 

            return result;
        }
    

        /// <summary>
        /// Try to get the configuration settings by user login name
        /// </summary>
        /// <param name="userName"></param>
        /// <returns></returns>
        public virtual async Task<ConfigurationSettings<TKey>> GetConfigurationSettings(string userName)
        {
            // Returned even when no settings row is found. In that case its fields keep whatever
            // the ConfigurationSettings constructor gives them.
            ConfigurationSettings<TKey> config = new ConfigurationSettings<TKey>();

            var db = this.db;

            // The extra UserName != null test stops a null userName from matching rows whose
            // UserName is null.
            IEmailNoteUserSettings<TKey>? settings = await db.EmailNoteUserSettings
                                                             .Where(a => a.UserName == userName && a.UserName != null)
                                                             .FirstOrDefaultAsync();

            //If specific user does not exist, use Default Account
            if (settings == null)
            {
                // Falls back to the first row flagged as DefaultUser.
                settings = await db.EmailNoteUserSettings
                               .Where(a => (a.DefaultUser))
                               .FirstOrDefaultAsync();
            }


            if (settings != null)
            {
                config.IDEmailNoteUserSettings = settings.IDEmailNoteUserSettings;
                config.DisplayName = settings.DisplayName;
                config.EmailSmtpHostname = settings.EmailSmtpHostname;
                config.EmailSmtpPassword = settings.EmailSmtpPassword;
                // A null port becomes 0 here.
                config.EmailSmtpPort = settings.EmailSmtpPort.GetValueOrDefault();
                config.EmailSmtpSsl = settings.EmailSmtpSsl;
                config.EmailSmtpUsername = settings.EmailSmtpUsername;
                config.EmailAddress = settings.EmailAddress;
            }

            return config;
        }

        /// <summary>
        /// Will add all records in ViewBag to the email body (for Razor templates)
        /// </summary>
        /// <param name="ViewBag"></param>
        /// <returns></returns>
        [Obsolete("Use EmailCommon.RenderTemplate instead")]
        public virtual async Task<EmailTemplateRenderResult> RenderTemplate(string body, string subject, TKey RecordID, string MainTableName, Dictionary<string, dynamic?>? ViewBag = null)
        {
            // Passes all arguments through to EmailCommon unchanged.
            return await EmailCommon.RenderTemplate(body, subject, RecordID, MainTableName, ViewBag);
        }

        [Obsolete("Use EmailCommon.DictionaryToViewBag instead")]
        public virtual ExpandoObject? DictionaryToViewBag(Dictionary<string, object?>? ViewBag)
        {
            return EmailCommon.DictionaryToViewBag(ViewBag);
        }

        public virtual async Task<Dictionary<string, object?>?> SQLViewBag(string sql)
        {
            // Returns the first row of the result, or an empty dictionary when the query returns
            // no rows. SQLViewBagList always returns a list, so the null-forgiving operator holds.
            return (await SQLViewBagList(sql))!.FirstOrDefault() ?? new Dictionary<string, object?>();
        }
        /// <summary>
        /// Will run the specified SQL and convert a single select into a ViewBag that will work with RenderTemplate
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public virtual async Task<List<Dictionary<string, object?>>?> SQLViewBagList(string sql)
        {
            var list = new List<Dictionary<string, object?>>();

            // The EF Core connection is cast to SqlConnection, so this works only with the SQL
            // Server provider; any other provider throws InvalidCastException here.
            var connection = ((SqlConnection)db.Database.GetDbConnection());
            using (var command = new SqlCommand(sql, connection))
            {
                // The connection is opened only if EF has not already opened it, and this method
                // does not close it afterwards.
                if (connection.State != System.Data.ConnectionState.Open)
                {
                    await connection.OpenAsync();
                }
                
                using(var reader = await command.ExecuteReaderAsync())
                {
                    while(await reader.ReadAsync())
                    {
                        Dictionary<string, object?> row = new Dictionary<string, object?>();
                        
                        // Each row becomes a dictionary keyed by column name. Two columns with the
                        // same name make Add throw ArgumentException, so the SQL must alias
                        // duplicate names.
                        for (int iField = 0; iField < reader.FieldCount; iField++)
                        {
                            string? fieldName = reader.GetName(iField);
                            object? fieldValue = reader.GetValue(iField);

                            // DBNull is turned into null, so templates can test these values with
                            // ordinary null checks.
                            if (fieldValue is System.DBNull)
                            {
                                fieldValue = null;
                            }

                            row.Add(fieldName, fieldValue);
                        }
                        list.Add(row);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Will run sql and add as subtable under specified ViewBag(ex: ViewBag.SubtableName)
        /// </summary>
        /// <param name="SubtableName"></param>
        /// <param name="sql"></param>
        /// <param name="ViewBag"></param>
        /// <returns></returns>
        public virtual async Task SQLViewBagSubtable(string SubtableName, string sql, Dictionary<string, dynamic?> ViewBag)
        {
            var subtable = await SQLViewBagList(sql);
            // Dictionary.Add throws ArgumentException if SubtableName is already a key in ViewBag,
            // so each subtable name can be added only once.
            ViewBag.Add(SubtableName, subtable);
        }


        public virtual bool IsValidEmail(string email)
        {
            // Delegates to EmailCommon, which was set up by the constructors.
            return EmailCommon.IsValidEmail(email);
        }
    }
}
