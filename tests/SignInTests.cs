/*
 * Drives the OAuth sign-in endpoints as named users, following each redirect by hand between the
 * application and the stub provider, and checks the EmailNoteUserSettings row written at each
 * step. Row fetches a settings row by id and RowOf by UserName; RowOf uses Single, so it throws
 * when the user has no row or more than one. The tests cover a user signing in for themselves, an
 * admin authenticating another user's row, and a token endpoint error.
 */
using System.Net;
using System.Web;
using Talrenia.EmailNote.Data;
using Xunit;

namespace Talrenia.EmailNote.SMTP.Tests
{
    [Collection("Program")]
    public class SignInTests
    {
        private readonly ProgramFixture fixture;

        public SignInTests(ProgramFixture fixture)
        {
            this.fixture = fixture;
        }

        private async Task<EmailNoteUserSettings> Row(int id)
        {
            await using var scope = fixture.Scope();
            return await scope.ServiceProvider.GetRequiredService<EmailNoteDbContext>().Set<EmailNoteUserSettings>().FindAsync(id);
        }

        private async Task<EmailNoteUserSettings> RowOf(string user)
        {
            await using var scope = fixture.Scope();
            return scope.ServiceProvider.GetRequiredService<EmailNoteDbContext>().Set<EmailNoteUserSettings>().Single(a => a.UserName == user);
        }

        [Fact]
        public async Task SignedInUserWalksTheOffice365SignIn()
        {
            // Before the user has a settings row, NeedsAuthentication reports NOTFOUND.
            Assert.Contains("NOTFOUND", await (await fixture.Get("/EmailServiceOAuth/NeedsAuthentication", "walker")).Content.ReadAsStringAsync());

            // AuthenticateUser creates the user's row and redirects to the provider's authorize
            // address.
            var toProvider = await fixture.Get("/EmailServiceOAuth/AuthenticateUser", "walker");

            Assert.Equal(HttpStatusCode.Redirect, toProvider.StatusCode);
            var created = await RowOf("walker");
            // The new row sends SMTP through the stub port and points IMAP at
            // outlook.office365.com on port 993.
            Assert.Equal(("localhost", fixture.StubSmtpPort, "outlook.office365.com", 993), (created.EmailSmtpHostname, created.EmailSmtpPort.Value, created.EmailImapHostname, created.EmailImapPort.Value));
            Uri authorize = toProvider.Headers.Location;
            Assert.StartsWith($"http://127.0.0.1:{fixture.StubHttpPort}/common/oauth2/v2.0/authorize", authorize.ToString());
            var query = HttpUtility.ParseQueryString(authorize.Query);
            // The state parameter carries the row's Nonce, and login_hint is empty because the new
            // row has no SMTP username yet.
            Assert.Equal(("emailnote-local", created.Nonce, ""), (query["client_id"], query["state"], query["login_hint"]));
            Assert.Contains("SMTP.Send", query["scope"]);

            // The authorize request goes to the stub without a user, and the stub redirects back
            // to /EmailServiceOAuth with a code.
            var back = await fixture.Client.GetAsync(authorize);
            Assert.StartsWith($"http://127.0.0.1:{fixture.HttpPort}/EmailServiceOAuth?code=", back.Headers.Location.ToString());
            var done = await fixture.Get(back.Headers.Location.ToString(), "walker");

            Assert.Equal("/Identity/Account/Manage/EnableO365", done.Headers.Location.ToString());
            var stored = await RowOf("walker");
            // The address, username and display name written to the row come from the identity the
            // stub returns for the code.
            Assert.Equal(("OAUTH", "user@localhost", "user@localhost", "user"), (stored.AuthenticationProtocol, stored.EmailAddress, stored.EmailSmtpUsername, stored.DisplayName));
            Assert.False(stored.AuthenticationError, stored.AuthenticationErrorMessage);
            Assert.NotNull(stored.EmailSmtpPassword);
            Assert.Contains("user@localhost", await (await fixture.Get("/Identity/Account/Manage/EnableO365", "walker")).Content.ReadAsStringAsync());
            Assert.Equal("{\"status\":\"OK\"}", await (await fixture.Get("/EmailServiceOAuth/NeedsAuthentication", "walker")).Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task AuthenticateAnotherUsersRowReturnsToTheSettingsList()
        {
            var settings = await fixture.AddSettings(s => { s.UserName = "clerk"; s.EmailSmtpUsername = "clerk@localhost"; });
            // A callback without a state matching a row returns NotFound.
            Assert.Equal(HttpStatusCode.NotFound, (await fixture.Get("/EmailServiceOAuth?code=x", "admin")).StatusCode);

            var toProvider = await fixture.Get($"/EmailServiceOAuth/Authenticate/{settings.IDEmailNoteUserSettings}", "admin");

            var query = HttpUtility.ParseQueryString(toProvider.Headers.Location.Query);
            // When an admin authenticates someone else's row, login_hint carries that row's SMTP
            // username and state its Nonce.
            Assert.Equal(("clerk@localhost", (await Row(settings.IDEmailNoteUserSettings)).Nonce), (query["login_hint"], query["state"]));
            var back = await fixture.Client.GetAsync(toProvider.Headers.Location);
            var done = await fixture.Get(back.Headers.Location.ToString(), "admin");
            Assert.Equal("/EmailNoteUserSettings", done.Headers.Location.ToString());
            // Repeating the same callback returns NotFound, so a state is not accepted a second
            // time.
            Assert.Equal(HttpStatusCode.NotFound, (await fixture.Get(back.Headers.Location.ToString(), "admin")).StatusCode);
            Assert.Equal("clerk@localhost", (await Row(settings.IDEmailNoteUserSettings)).EmailAddress);
            Assert.Contains("clerk@localhost", await (await fixture.Get("/EmailNoteUserSettings", "admin")).Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.NotFound, (await fixture.Get("/EmailServiceOAuth/Authenticate/-1", "admin")).StatusCode);
            // An unknown settings id and an unknown state both give NotFound.
            Assert.Equal(HttpStatusCode.NotFound, (await fixture.Get("/EmailServiceOAuth?code=x&state=unknown", "admin")).StatusCode);
        }

        [Fact]
        public async Task TokenEndpointErrorIsStoredAndReported()
        {
            // This request only creates the row and its Nonce; the provider redirect is not
            // followed.
            await fixture.Get("/EmailServiceOAuth/AuthenticateUser", "erring");
            string nonce = (await RowOf("erring")).Nonce;

            // The real nonce is paired with a code the stub token endpoint rejects, and the
            // callback still answers with a redirect.
            var done = await fixture.Get($"/EmailServiceOAuth?code=not-issued&state={nonce}", "erring");

            Assert.Equal(HttpStatusCode.Redirect, done.StatusCode);
            var stored = await RowOf("erring");
            Assert.True(stored.AuthenticationError);
            Assert.Contains("not issued here", stored.AuthenticationErrorMessage);
            // A row created already flagged shows how NeedsAuthentication reports AUTHERROR
            // together with the stored message.
            stored = await fixture.AddSettings(s => { s.UserName = "flagged"; s.AuthenticationError = true; s.AuthenticationErrorMessage = "535 refused"; });
            Assert.Equal("{\"status\":\"AUTHERROR\",\"error\":\"535 refused\"}", await (await fixture.Get("/EmailServiceOAuth/NeedsAuthentication", "flagged")).Content.ReadAsStringAsync());
        }
    }
}
