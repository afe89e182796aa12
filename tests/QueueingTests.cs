/*
 * Integration tests against the running program and its PostgreSQL database through the shared
 * fixture. They cover service registration, queueing with attachments and rollback, re-queueing,
 * body wrapping, templated e-mails by id and by title, view-based templates, SQL view bags,
 * settings lookup and address rules. The database is dropped once when the fixture starts and is
 * shared by every test, so each test adds its own settings rows and templates. Assertions search
 * for those rows by key or unique title.
 */
using Microsoft.EntityFrameworkCore;
using Talrenia.Attachments.Common.Helpers;
using Talrenia.Common;
using Talrenia.Common.Email;
using Talrenia.Common.Models;
using Talrenia.EmailNote.Data;
using Talrenia.EmailNote.Helpers;
using Talrenia.EmailNote.SMTP.Helpers;
using Xunit;
using Note = Talrenia.EmailNote.Data.EmailNote;

namespace Talrenia.EmailNote.SMTP.Tests
{
    [Collection("Program")]
    public class QueueingTests
    {
        /// <summary>
        /// Injected by xUnit from the Program collection, so every test in this class sees the same
        /// running program.
        /// </summary>
        private readonly ProgramFixture fixture;

        public QueueingTests(ProgramFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public async Task ProgramStartsWithItsSchemaAndRegistrations()
        {
            await using var scope = fixture.Scope();
            // The DI registration must resolve to the concrete EmailClient<int>.
            Assert.IsType<EmailClient<int>>(scope.ServiceProvider.GetRequiredService<IEmailClient<int>>());
            // No queue row has status "none"; the query mainly shows that the table exists and can
            // be read.
            Assert.Equal(0, await scope.ServiceProvider.GetRequiredService<EmailNoteDbContext>().Set<EmailQueue>().CountAsync(a => a.Status == "none"));
            // The sign-in header names "newcomer", and the endpoint is expected to answer with
            // status NOTFOUND for that user.
            Assert.Equal("{\"status\":\"NOTFOUND\"}", await (await fixture.Get("/EmailServiceOAuth/NeedsAuthentication", "newcomer")).Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task QueueEmailStoresNoteAttachmentsAndPendingRowOrNothing()
        {
            // An empty callback keeps the fixture defaults, including alice@localhost as the
            // sender address.
            var settings = await fixture.AddSettings(s => { });
            await using var scope = fixture.Scope();
            var client = scope.ServiceProvider.GetRequiredService<IEmailClient<int>>();
            var db = scope.ServiceProvider.GetRequiredService<EmailNoteDbContext>();
            // No FromAddress is set here; it is expected to come from the settings row.
            var message = new Note { ToAddress = "bob@localhost", Subject = "With files", Body = "Hi" };

            var result = await client.QueueEmail(message, settings, new List<EmailAttachment>
            {
                new EmailAttachment { FileName = "a.txt", Data = new byte[] { 1, 2 } },
                new EmailAttachment { FileName = "b.txt", Data = new byte[] { 3 } },
            });

            var note = await db.Set<Note>().SingleAsync(a => a.IDEmailNote == result.IDEmailNote);
            Assert.Equal("alice@localhost", note.FromAddress);
            // The message id is already set when the note is queued, before any sending.
            Assert.EndsWith("@127.0.0.1>", note.MessageID);
            var queue = await db.Set<EmailQueue>().SingleAsync(a => a.IDEmailQueue == result.IDEmailQueue);
            // Comparing the tuple checks status, attempt count and the linked settings row in one
            // assertion.
            Assert.Equal(("PENDING", 0, settings.IDEmailNoteUserSettings), (queue.Status, queue.Attempts, queue.EmailNoteUserSettingsID.Value));
            // Ordering by AttachmentID assumes generated ids rise in the order the files were
            // stored, so index 0 is a.txt.
            var links = await db.Set<AttachmentLink>().Where(a => a.TableName == "EmailNote" && a.RecordID == result.IDEmailNote).OrderBy(a => a.AttachmentID).ToListAsync();
            var attachments = scope.ServiceProvider.GetRequiredService<IAttachments<int>>();
            Assert.Equal(new byte[] { 1, 2 }, await attachments.DownloadAsync(links[0].AttachmentID));
            Assert.Equal(new byte[] { 3 }, await attachments.DownloadAsync(links[1].AttachmentID));
            // An id that cannot exist gives null rather than data.
            Assert.Null(await attachments.DownloadAsync(-1, false));

            // An attachment without data fails to store, which undoes the note and its first file.
            var broken = new Note { ToAddress = "bob@localhost", Subject = "Rolled back", Body = "Hi" };
            // ThrowsAnyAsync also accepts exceptions derived from DbUpdateException.
            await Assert.ThrowsAnyAsync<DbUpdateException>(() => client.QueueEmail(broken, settings, new List<EmailAttachment>
            {
                new EmailAttachment { FileName = "ok.txt", Data = new byte[] { 1 } },
                new EmailAttachment { FileName = "none.txt" },
            }));
            // A fresh scope reads the database directly instead of the first context, whose
            // tracker may still hold the failed entities.
            await using var check = fixture.Scope();
            var checkDb = check.ServiceProvider.GetRequiredService<EmailNoteDbContext>();
            Assert.False(await checkDb.Set<Note>().AnyAsync(a => a.Subject == "Rolled back"));
            // The first file was stored without error, yet its Attachment row is also gone, so the
            // undo covers attachment storage too.
            Assert.False(await checkDb.Set<Attachment>().AnyAsync(a => a.FileName == "ok.txt"));
        }

        [Fact]
        public async Task QueueEmailByIdQueuesTheStoredNoteAgain()
        {
            var settings = await fixture.AddSettings(s => { });
            await using var scope = fixture.Scope();
            var client = scope.ServiceProvider.GetRequiredService<IEmailClient<int>>();
            // ConstructEmail stores and queues the note, giving the first PENDING row.
            var first = await client.ConstructEmail("bob@localhost", settings, "Body", "Twice");

            var second = await client.QueueEmail(first.IDEmailNote, settings);

            var db = scope.ServiceProvider.GetRequiredService<EmailNoteDbContext>();
            // The second queueing adds its own row instead of reusing the first, so there are
            // exactly two.
            Assert.Equal(2, await db.Set<EmailQueue>().CountAsync(a => a.EmailNoteID == first.IDEmailNote && a.Status == "PENDING"));
            Assert.NotEqual(first.IDEmailQueue, second.IDEmailQueue);
        }

        [Fact]
        public async Task ConstructEmailWrapsTheBodyAndRefusesABlankAddress()
        {
            var settings = await fixture.AddSettings(s => { });
            await using var scope = fixture.Scope();
            var client = scope.ServiceProvider.GetRequiredService<IEmailClient<int>>();

            // Positional arguments: no attachments, CC cc@localhost, no BCC, reply-to
            // reply@localhost.
            var result = await client.ConstructEmail("bob@localhost", settings, "<p>Hi</p>", "Wrapped", null, "cc@localhost", null, "reply@localhost");

            Assert.Equal("<html><head></head><body><p>Hi</p></body></html>", result.message.Body);
            Assert.True(result.message.IsBodyHtml);
            Assert.Equal(("cc@localhost", "reply@localhost"), (result.message.CCAddress, result.message.ReplyTo));
            // An address of a single space counts as blank.
            await Assert.ThrowsAsync<EmailCreationException>(() => client.ConstructEmail(" ", settings, "x", "y"));
        }

        private static async Task<EmailTemplate> AddTemplate(IServiceProvider services, Action<EmailTemplate> set)
        {
            var db = services.GetRequiredService<EmailNoteDbContext>();
            // A Guid title keeps titles unique in the shared database, so lookups by title find
            // exactly one template; the default subject and body read Name and Amount from the
            // view bag.
            var template = new EmailTemplate { Title = Guid.NewGuid().ToString(), Subject = "Hello @ViewBag.Name", EmailBody = "<b>@ViewBag.Name</b> owes @ViewBag.Amount" };
            set(template);
            db.Add(template);
            await db.SaveChangesAsync();
            return template;
        }

        [Fact]
        public async Task TemplatedEmailByIdRendersTheViewBagAndAppliesTheTemplate()
        {
            var caller = await fixture.AddSettings(s => { });
            var own = await fixture.AddSettings(s => s.EmailAddress = "templates@localhost");
            await using var scope = fixture.Scope();
            var client = scope.ServiceProvider.GetRequiredService<IEmailClient<int>>();
            var template = await AddTemplate(scope.ServiceProvider, t =>
            {
                // Given as a semicolon list and expected back comma-joined.
                t.ReplyTo = "r1@localhost;r2@localhost";
                t.RecipientCC = "tcc@localhost";
                t.RecipientBCC = "tbcc@localhost";
                // Ties the template to its own settings row, which should supply the sender
                // address instead of the caller's.
                t.EmailNoteUserSettingsID = own.IDEmailNoteUserSettings;
            });

            // The blank " " entry should be dropped; CC is null so the template's CC applies,
            // while the given BCC replaces the template's.
            var result = await client.TemplatedEmailRazor(new List<string> { "a@localhost", " ", "b@localhost" }, caller, template.IDEmailTemplate,
                new Dictionary<string, object> { ["Name"] = "<Tom>", ["Amount"] = 5 }, null, null, new List<string> { "bcc@localhost" });

            var note = result.message;
            // Razor HTML-encodes view bag values, so "<Tom>" becomes &lt;Tom&gt; in body and
            // subject, and 5 prints as "5".
            Assert.Equal("<html><head></head><body><b>&lt;Tom&gt;</b> owes 5</body></html>", note.Body);
            Assert.Equal("Hello &lt;Tom&gt;", note.Subject);
            Assert.Equal(("a@localhost,b@localhost", "r1@localhost,r2@localhost"), (note.ToAddress, note.ReplyTo));
            Assert.Equal(("tcc@localhost", "bcc@localhost"), (note.CCAddress, note.BCCAddress));
            // The sender comes from the template's settings row (templates@localhost), not from
            // the caller's alice@localhost.
            Assert.Equal("templates@localhost", note.FromAddress);
            // Id -1 matches no template, so no note is built.
            await Assert.ThrowsAsync<EmailCreationException>(() => client.SendTemplatedEmail("a@localhost", caller, -1));
        }

        [Fact]
        public async Task TemplatedEmailByTitleLinksTheNoteToTableRecords()
        {
            var settings = await fixture.AddSettings(s => { });
            await using var scope = fixture.Scope();
            var client = scope.ServiceProvider.GetRequiredService<IEmailClient<int>>();
            var template = await AddTemplate(scope.ServiceProvider, t => { });
            var db = scope.ServiceProvider.GetRequiredService<EmailNoteDbContext>();

            // Looks the template up by title and attaches one table link, which should become an
            // EmailNoteLink row.
            var sent = await client.SendTemplatedEmail(new SendTemplatedEmailOptions<int>
            {
                EmailTemplateTitle = template.Title,
                EmailAddress = new List<string> { "a@localhost" },
                ConfigurationSettings = settings,
                TemplateData = new Dictionary<string, object> { ["Name"] = "Ann", ["Amount"] = 1 },
                TableLinks = new List<TableLink<int>> { new TableLink<int> { TableName = "Invoice", RecordID = 7 } },
            });
            var razor = await client.TemplatedEmailRazor(new TemplatedEmailRazorOptions<int>
            {
                EmailTemplateTitle = template.Title,
                EmailAddress = new List<string> { "b@localhost" },
                ConfigurationSettings = settings,
                ViewBag = new Dictionary<string, object> { ["Name"] = "Ben", ["Amount"] = 2 },
                TableLinks = new List<TableLink<int>> { new TableLink<int> { TableName = "Order", RecordID = 9 } },
            });

            Assert.Equal("Hello Ann", sent.message.Subject);
            Assert.Equal("Hello Ben", razor.message.Subject);
            // Each TableLink is expected as an EmailNoteLink row with the same table name and
            // record id, keyed to the note it belongs to.
            Assert.True(await db.Set<EmailNoteLink>().AnyAsync(a => a.EmailNoteID == sent.IDEmailNote && a.TableName == "Invoice" && a.RecordID == 7));
            Assert.True(await db.Set<EmailNoteLink>().AnyAsync(a => a.EmailNoteID == razor.IDEmailNote && a.TableName == "Order" && a.RecordID == 9));
            // A title that matches no template throws before any address is needed.
            await Assert.ThrowsAsync<EmailCreationException>(() => client.SendTemplatedEmail(new TemplatedEmailOptions<int> { EmailTemplateTitle = "missing", ConfigurationSettings = settings }));
        }

        [Fact]
        public async Task RenderTemplateRendersANamedViewInsteadOfTheBody()
        {
            // The view name "Reminder" resolves to Reminder.cshtml inside the configured ViewsDir.
            File.WriteAllText(Path.Combine(fixture.ViewsDir, "Reminder.cshtml"), "<p>Dear @ViewBag.Name</p>");
            await using var scope = fixture.Scope();
            var client = scope.ServiceProvider.GetRequiredService<IEmailClient<int>>();

            // EmailBody "ignored" must not appear, because the named view wins over it; the
            // subject is still rendered from Subject.
            var result = await client.RenderTemplate(new EmailTemplate { EmailBody = "ignored", Subject = "For @ViewBag.Name", EmailTemplateViewSys = "Reminder" },
                new Dictionary<string, object> { ["Name"] = "Eve" });

            Assert.Equal(("<p>Dear Eve</p>", "For Eve"), (result.RenderedBody, result.RenderedSubject));
        }

        [Fact]
        public async Task SQLViewBagRunsTheGivenSqlIntoRows()
        {
            // DisplayName is set to null so the query below can show how SQL NULL comes back.
            await fixture.AddSettings(s => { s.UserName = "sql-user"; s.DisplayName = null; });
            await using var scope = fixture.Scope();
            var client = scope.ServiceProvider.GetRequiredService<IEmailClient<int>>();

            // Identifiers are quoted because PostgreSQL folds unquoted names to lower case, while
            // the tables and columns here use mixed case.
            var row = await client.SQLViewBag("SELECT \"UserName\", \"DisplayName\" FROM \"EmailNoteUserSettings\" WHERE \"UserName\" = 'sql-user'");
            var viewBag = new Dictionary<string, object>();
            await client.SQLViewBagSubtable("Users", "SELECT \"UserName\" FROM \"EmailNoteUserSettings\" WHERE \"UserName\" = 'sql-user'", viewBag);

            Assert.Equal("sql-user", row["UserName"]);
            // SQL NULL arrives as a plain null, not DBNull.
            Assert.Null(row["DisplayName"]);
            Assert.Equal("sql-user", Assert.Single((List<Dictionary<string, object>>)viewBag["Users"])["UserName"]);
            // A query with no rows gives an empty dictionary, not null.
            Assert.Empty(await client.SQLViewBag("SELECT 1 WHERE false"));
        }

        [Fact]
        public async Task SettingsLookupAndAddressRules()
        {
            var own = await fixture.AddSettings(s => s.UserName = "dora");
            // The only row marked DefaultUser in this test, expected as the fallback for unknown
            // users.
            var fallback = await fixture.AddSettings(s => { s.UserName = "default"; s.DefaultUser = true; });
            await using var scope = fixture.Scope();
            var client = scope.ServiceProvider.GetRequiredService<IEmailClient<int>>();

            Assert.Equal(own.IDEmailNoteUserSettings, (await client.GetConfigurationSettings("dora")).IDEmailNoteUserSettings);
            // "nobody" has no row of its own, so the DefaultUser row comes back.
            Assert.True(((EmailNoteUserSettings)await client.GetConfigurationSettings("nobody")).DefaultUser);
            // Mixed separators, spaces, a line break and a trailing ";;" still give exactly three
            // addresses.
            Assert.Equal(new[] { "a@x.org", "b@x.org", "c@x.org" }, client.SplitEmailAddresses("a@x.org, b@x.org;\r\n c@x.org;;"));
            var list = new MimeKit.InternetAddressList();
            client.SplitEmailAddresses("a@x.org;b@x.org", list);
            Assert.Equal(2, list.Count);
            Assert.True(client.IsValidEmail("a@x.org"));
            Assert.False(client.IsValidEmail("not an address"));
            // Null is answered with false, not an exception.
            Assert.False(client.IsValidEmail(null));
        }
    }
}
