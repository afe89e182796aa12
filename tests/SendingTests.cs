/*
 * Queues emails through IEmailClient<int>, sends them against the stub SMTP and OAuth servers of
 * the shared ProgramFixture, then reads the note, queue and settings rows back to check the
 * outcome. Every queue, send and read runs in a scope of its own, so each check sees the database
 * as written rather than entities tracked by the sending scope. The tests cover password and OAuth
 * logins, attempt counting, one client serving several settings rows, how login errors are
 * recorded, OAuthHelper.TryAuthentication and the background EmailQueueSender. Most subjects carry
 * a fresh Guid so fixture.ReceivedMail picks out this test's message among others on the same
 * stub.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using Talrenia.Common.Email;
using Talrenia.EmailNote.Data;
using Talrenia.EmailNote.Helpers;
using Talrenia.EmailNote.Mvc.DependencyInjection;
using Talrenia.EmailNote.SMTP.OAuth;
using Xunit;
using static Talrenia.EmailNote.SMTP.OAuth.OAuthHelper.TryAuthenticationResult;
using Note = Talrenia.EmailNote.Data.EmailNote;

namespace Talrenia.EmailNote.SMTP.Tests
{
    /// <summary>
    /// xUnit gives every class in the "Program" collection the same ProgramFixture instance and
    /// does not run those classes in parallel with each other.
    /// </summary>
    [Collection("Program")]
    public class SendingTests
    {
        private readonly ProgramFixture fixture;

        public SendingTests(ProgramFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Queues a message to bob@localhost with the body "Body of " plus the subject, and returns
        /// the ids of the note and queue rows it created.
        /// </summary>
        private async Task<QueueEmailResult<int>> Queue(EmailNoteUserSettings settings, string subject, List<EmailAttachment> attachments = null)
        {
            await using var scope = fixture.Scope();
            return await scope.ServiceProvider.GetRequiredService<IEmailClient<int>>().ConstructEmail("bob@localhost", settings, "Body of " + subject, subject, attachments);
        }

        /// <summary>
        /// Sends the row from a scope of its own, as the background sender does.
        /// </summary>
        private async Task Send(int IDEmailQueue)
        {
            await using var scope = fixture.Scope();
            await scope.ServiceProvider.GetRequiredService<IEmailClient<int>>().SendEmail(IDEmailQueue);
        }

        /// <summary>
        /// FindAsync yields null for a row that no longer exists, which lets tests show that a sent
        /// email's queue row was removed.
        /// </summary>
        private async Task<(Note note, EmailQueue queue, EmailNoteUserSettings settings)> Stored(QueueEmailResult<int> queued, int IDEmailNoteUserSettings)
        {
            await using var scope = fixture.Scope();
            var db = scope.ServiceProvider.GetRequiredService<EmailNoteDbContext>();
            return (await db.Set<Note>().FindAsync(queued.IDEmailNote), await db.Set<EmailQueue>().FindAsync(queued.IDEmailQueue), await db.Set<EmailNoteUserSettings>().FindAsync(IDEmailNoteUserSettings));
        }

        [Fact]
        public async Task PasswordLoginSendsTheQueuedEmailWithItsAddressesAndAttachment()
        {
            var settings = await fixture.AddSettings(s => { });
            string subject = "Password send " + Guid.NewGuid();
            QueueEmailResult<int> queued;
            await using (var scope = fixture.Scope())
            {
                // The recipient string holds two addresses split by a semicolon; the three
                // trailing arguments are the cc, bcc and reply-to addresses that the assertions
                // below look for.
                queued = await scope.ServiceProvider.GetRequiredService<IEmailClient<int>>().ConstructEmail("to1@localhost;to2@localhost", settings, "Hi", subject,
                    new List<EmailAttachment> { new EmailAttachment { FileName = "notes.txt", Data = "attached text"u8.ToArray() } }, "cc@localhost", "bcc@localhost", "reply@localhost");
            }

            await Send(queued.IDEmailQueue);

            string mail = await fixture.ReceivedMail(subject);
            Assert.NotNull(mail);
            // Each address is written with itself as its display name, and both To recipients end
            // up in one header separated by a comma.
            Assert.Contains("To: \"to1@localhost\" <to1@localhost>, \"to2@localhost\" <to2@localhost>", mail);
            Assert.Contains("Cc: \"cc@localhost\" <cc@localhost>", mail);
            Assert.Contains("Reply-To: \"reply@localhost\" <reply@localhost>", mail);
            // The display name Alice comes from the fixture's default settings, while the address
            // comes from the row's EmailAddress.
            Assert.Contains("From: Alice <alice@localhost>", mail);
            // There is no Bcc header to match, so the bcc address is looked for on the second
            // CRLF-separated line of what the stub recorded.
            Assert.Contains("bcc@localhost", mail.Split("\r\n")[1]);
            Assert.Contains("filename=notes.txt", mail);
            Assert.Contains(Convert.ToBase64String("attached text"u8.ToArray()), mail);
            var (note, queue, _) = await Stored(queued, settings.IDEmailNoteUserSettings);
            Assert.Equal("SENT", note.EmailNoteType);
            Assert.NotNull(note.SentDate);
            // A successful send marks the note SENT with a SentDate and deletes the queue row.
            Assert.Null(queue);
        }

        [Fact]
        public async Task OAuthLoginRefreshesTheTokenStoresTheNewOneAndSends()
        {
            // Under the OAUTH protocol the SMTP password field holds a refresh token, here one the
            // stub issued for this account.
            string refreshToken = await fixture.RefreshTokenFor("olga@localhost");
            var settings = await fixture.AddSettings(s =>
            {
                s.EmailSmtpHostname = "localhost";
                s.EmailSmtpUsername = s.EmailAddress = "olga@localhost";
                s.EmailSmtpPassword = refreshToken;
                s.AuthenticationProtocol = "OAUTH";
            });
            string subject = "OAuth send " + Guid.NewGuid();
            var queued = await Queue(settings, subject);

            await Send(queued.IDEmailQueue);

            Assert.Contains("From: Alice <olga@localhost>", await fixture.ReceivedMail(subject));
            var (note, _, stored) = await Stored(queued, settings.IDEmailNoteUserSettings);
            Assert.Equal("SENT", note.EmailNoteType);
            // The refreshed token is written back over the password, so it no longer equals the
            // token set above, and TokenReceivedDate is filled in.
            Assert.NotEqual(refreshToken, stored.EmailSmtpPassword);
            Assert.NotNull(stored.TokenReceivedDate);
            Assert.False(stored.AuthenticationError);
        }

        [Fact]
        public async Task FailedAttemptsCountUntilTheThirdMarksFailure()
        {
            var settings = await fixture.AddSettings(s => s.EmailSmtpPassword = "wrong");
            var queued = await Queue(settings, "Wrong password");

            // Each failed password login adds one to Attempts; the first two return without
            // throwing and leave the row PENDING with no note type.
            await Send(queued.IDEmailQueue);
            await Send(queued.IDEmailQueue);
            var (note, queue, _) = await Stored(queued, settings.IDEmailNoteUserSettings);
            Assert.Equal(("PENDING", 2), (queue.Status, queue.Attempts));
            Assert.Null(note.EmailNoteType);

            // The third failure throws and sets FAILURE on both the queue row and the note, so the
            // counts go 1, 2, then 3 with FAILURE.
            await Assert.ThrowsAnyAsync<Exception>(() => Send(queued.IDEmailQueue));
            (note, queue, _) = await Stored(queued, settings.IDEmailNoteUserSettings);
            Assert.Equal(("FAILURE", 3, "FAILURE"), (queue.Status, queue.Attempts, note.EmailNoteType));
        }

        [Fact]
        public async Task OneClientLogsInAgainAfterAFailedLoginAndForOtherSettings()
        {
            var wrong = await fixture.AddSettings(s => s.EmailSmtpPassword = "wrong");
            var good = await fixture.AddSettings(s => { });
            string subject = "Same client " + Guid.NewGuid();
            // The good row sits between two wrong ones, so the one client must drop its failed
            // login for the good row and then log in again for the last row.
            var queued = new[] { await Queue(wrong, "Wrong first"), await Queue(good, subject), await Queue(wrong, "Wrong again") };

            await using (var scope = fixture.Scope())
            {
                var client = scope.ServiceProvider.GetRequiredService<IEmailClient<int>>();
                foreach (var row in queued)
                    await client.SendEmail(row.IDEmailQueue);
            }

            Assert.NotNull(await fixture.ReceivedMail(subject));
            var (_, third, _) = await Stored(queued[2], wrong.IDEmailNoteUserSettings);
            // One recorded attempt on the last row shows it was tried with its own wrong password
            // and not sent over the login made for the good row.
            Assert.Equal(("PENDING", 1), (third.Status, third.Attempts));
        }

        /// <summary>
        /// An SMTP server that offers XOAUTH2 and answers every login with a temporary 454 error.
        /// </summary>
        private static async Task BusyServer(TcpListener listener)
        {
            // Accepts a single connection; the using declarations close the stream and client once
            // the method returns.
            using var client = await listener.AcceptTcpClientAsync();
            using var stream = client.GetStream();
            using var reader = new StreamReader(stream);
            using var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
            await writer.WriteLineAsync("220 busy ESMTP");
            string line;
            // ReadLineAsync returns null when the peer closes the connection, which also ends the
            // loop.
            while ((line = await reader.ReadLineAsync()) != null)
            {
                // The EHLO reply is multi-line: "250-" continues it and "250 " ends it, and the
                // only AUTH mechanism it offers is XOAUTH2.
                if (line.StartsWith("EHLO"))
                    await writer.WriteLineAsync("250-busy\r\n250 AUTH XOAUTH2");
                else if (line.StartsWith("AUTH"))
                    await writer.WriteLineAsync("454 4.7.0 Temporary authentication failure");
                else
                {
                    // Any command other than EHLO or AUTH, such as QUIT, gets 221 and ends the
                    // session.
                    await writer.WriteLineAsync("221 bye");
                    return;
                }
            }
        }

        [Fact]
        public async Task XOAuth2LoginErrorsFlagTheSettingsUnlessRetryable()
        {
            string olgaToken = await fixture.RefreshTokenFor("olga@localhost"), aliceToken = await fixture.RefreshTokenFor("alice@localhost");
            var refused = await fixture.AddSettings(s =>
            {
                s.EmailSmtpHostname = "localhost";
                // The login names someone-else@localhost while the token was issued for
                // olga@localhost; the assertions below expect this login to be refused.
                s.EmailSmtpUsername = "someone-else@localhost";
                s.EmailSmtpPassword = olgaToken;
                s.AuthenticationProtocol = "OAUTH";
            });
            // Port 0 lets the operating system choose a free port, read back from LocalEndpoint
            // once the listener has started.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var busy = await fixture.AddSettings(s =>
            {
                s.EmailSmtpHostname = "localhost";
                s.EmailSmtpPort = ((IPEndPoint)listener.LocalEndpoint).Port;
                s.EmailSmtpPassword = aliceToken;
                s.AuthenticationProtocol = "OAUTH";
            });
            var refusedEmail = await Queue(refused, "Refused");
            var busyEmail = await Queue(busy, "Busy");

            await Send(refusedEmail.IDEmailQueue);
            // The server task must be running before the send so the connection is accepted; it is
            // awaited afterwards so its session has finished before the listener stops.
            var server = BusyServer(listener);
            await Send(busyEmail.IDEmailQueue);
            await server;
            listener.Stop();

            // A refused XOAUTH2 login flags the settings row, while the temporary 454 reply below
            // keeps its message but leaves the flag false; in both cases the queue row stays
            // PENDING with zero attempts.
            var (_, queue, settings) = await Stored(refusedEmail, refused.IDEmailNoteUserSettings);
            Assert.True(settings.AuthenticationError);
            Assert.Contains("Authentication unsuccessful", settings.AuthenticationErrorMessage);
            Assert.Equal(("PENDING", 0), (queue.Status, queue.Attempts));
            (_, queue, settings) = await Stored(busyEmail, busy.IDEmailNoteUserSettings);
            Assert.False(settings.AuthenticationError);
            Assert.StartsWith("454", settings.AuthenticationErrorMessage);
            Assert.Equal(("PENDING", 0), (queue.Status, queue.Attempts));
        }

        [Fact]
        public async Task OAuthErrorResponseFlagsTheSettingsAndLeavesTheEmailQueued()
        {
            // The stub token endpoint does not recognise "not-issued", so refreshing it fails
            // before any message is sent.
            var settings = await fixture.AddSettings(s =>
            {
                s.EmailSmtpHostname = "localhost";
                s.EmailSmtpPassword = "not-issued";
                s.AuthenticationProtocol = "OAUTH";
            });
            var queued = await Queue(settings, "Bad refresh token");

            await Send(queued.IDEmailQueue);

            var (_, queue, stored) = await Stored(queued, settings.IDEmailNoteUserSettings);
            Assert.True(stored.AuthenticationError);
            Assert.Contains("not issued here", stored.AuthenticationErrorMessage);
            // The failed refresh is stored on the settings row and counts no attempt against the
            // queued email.
            Assert.Equal(("PENDING", 0), (queue.Status, queue.Attempts));
        }

        [Fact]
        public async Task TryAuthenticationChecksThePasswordOrAsksForOAuth()
        {
            var helper = new OAuthHelper();
            var good = new EmailNoteUserSettings { EmailSmtpHostname = "127.0.0.1", EmailSmtpPort = fixture.StubSmtpPort, EmailSmtpUsername = "alice@localhost", EmailSmtpPassword = ProgramFixture.Password, Nonce = "old" };
            var bad = new EmailNoteUserSettings { EmailSmtpHostname = "127.0.0.1", EmailSmtpPort = fixture.StubSmtpPort, EmailSmtpUsername = "alice@localhost", EmailSmtpPassword = "wrong" };
            var office = new EmailNoteUserSettings { EmailSmtpHostname = "smtp.office365.com" };

            Assert.Equal(AuthenticationResult.Success, (await helper.TryAuthentication(good)).Result);
            // On success the protocol is set to "Password" and the earlier Nonce "old" is cleared
            // on the object passed in.
            Assert.Equal(("Password", null), (good.AuthenticationProtocol, good.Nonce));
            var error = await helper.TryAuthentication(bad);
            Assert.Equal(AuthenticationResult.Error, error.Result);
            // A failed login sets AuthenticationError on the settings object itself and returns
            // the server's message.
            Assert.True(bad.AuthenticationError);
            Assert.Contains("Authentication unsuccessful", error.ErrorMessage);
            // A row whose host is smtp.office365.com is answered with RequiresOAuth.
            Assert.Equal(AuthenticationResult.RequiresOAuth, (await helper.TryAuthentication(office)).Result);
        }

        [Fact]
        public async Task BackgroundSenderSendsPendingEmails()
        {
            // A row whose login fails, queued first, must not stop the next row of the same pass.
            await Queue(await fixture.AddSettings(s => s.EmailSmtpPassword = "wrong"), "Wrong password " + Guid.NewGuid());
            var settings = await fixture.AddSettings(s => { });
            string subject = "Background " + Guid.NewGuid();
            var queued = await Queue(settings, subject);
            // ActivatorUtilities builds the sender from the application's root services, so the
            // test controls when it starts and stops.
            var sender = ActivatorUtilities.CreateInstance<EmailQueueSender<int>>(fixture.Factory.Services);

            await sender.StartAsync(default);
            // The mail is read while the sender is still running, so it has to come from the
            // sender's own pass over the queue.
            string mail = await fixture.ReceivedMail(subject);
            await sender.StopAsync(default);

            Assert.NotNull(mail);
            // Removal of the queue row shows the background sender completed the send.
            Assert.Null((await Stored(queued, settings.IDEmailNoteUserSettings)).queue);
        }
    }
}
