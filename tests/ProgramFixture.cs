/*
 * Shared xUnit collection fixture. It starts the local Node Office 365 service (o365-stub.js) with
 * HTTP and SMTP on free ports, writing each received message as an .eml file to a temporary
 * folder. It points the program's configuration at that service through environment variables,
 * drops the test database and runs the program on Kestrel at a free port. Tests then call the
 * program with Get, open service scopes, store settings rows, fetch refresh tokens and poll for
 * delivered mail. InitializeAsync must finish before any helper is used, and DisposeAsync stops
 * the host and kills the Node process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Talrenia.EmailNote.Data;
using Talrenia.EmailNote.Helpers;
using Talrenia.EmailNote.Mvc.DependencyInjection;
using Xunit;

namespace Talrenia.EmailNote.SMTP.Tests
{
    /// <summary>
    /// The program on Kestrel with a fresh test database, beside the Office 365 stand-in. The
    /// background sender is left out so that tests send the rows they queue themselves.
    /// </summary>
    public class ProgramFixture : IAsyncLifetime
    {
        /// <summary>
        /// Dropped at start-up so that the program's EnsureCreated builds a fresh schema.
        /// </summary>
        public const string ConnectionString = "Host=localhost;Port=5432;Database=emailnote_test;Username=emailnote;Password=emailnote";
        /// <summary>
        /// The password the Node service accepts for alice@localhost, also used as the SMTP
        /// password in AddSettings.
        /// </summary>
        public const string Password = "secret";
        /// <summary>
        /// Each port is picked separately when the fixture is constructed, before InitializeAsync
        /// runs.
        /// </summary>
        public readonly int HttpPort = FreePort(), StubHttpPort = FreePort(), StubSmtpPort = FreePort();
        /// <summary>
        /// The Node service writes received messages here, and ReceivedMail scans this folder.
        /// </summary>
        public readonly string MailDir = Directory.CreateTempSubdirectory("emailnote-mail").FullName;
        /// <summary>
        /// Tests write .cshtml files here for templates that name a view.
        /// </summary>
        public readonly string ViewsDir = Directory.CreateTempSubdirectory("emailnote-views").FullName;
        public WebApplicationFactory<Program> Factory { get; private set; }
        public HttpClient Client { get; private set; }
        private Process stub;

        public static int FreePort()
        {
            // Port 0 makes the OS assign an unused port, which is read back and released for later
            // use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public async Task InitializeAsync()
        {
            // Four steps up from the test output folder reach the folder that holds both tests and
            // stubs.
            string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
            stub = Process.Start(new ProcessStartInfo("node", $"o365-stub.js --http-port {StubHttpPort} --smtp-port {StubSmtpPort} --mail-dir {MailDir} --users alice@localhost:{Password}") { WorkingDirectory = stubs });
            // Waits up to 100 × 100 ms = 10 s for the SMTP port to accept connections, then
            // carries on even if it never does.
            for (int i = 0; i < 100 && !Listening(StubSmtpPort); i++)
                await Task.Delay(100);

            // Double underscores map to nested configuration keys, so ConnectionStrings__EmailNote
            // becomes ConnectionStrings:EmailNote; the program points its O365 login and SMTP at
            // the Node service and its views at ViewsDir.
            var settings = new Dictionary<string, string>
            {
                ["ConnectionStrings__EmailNote"] = ConnectionString,
                ["O365Email__ReplySiteURL"] = $"http://127.0.0.1:{HttpPort}",
                ["O365Email__O365LoginBaseURL"] = $"http://127.0.0.1:{StubHttpPort}",
                ["O365Email__O365SmtpHostname"] = "localhost",
                ["O365Email__O365SmtpPort"] = StubSmtpPort.ToString(),
                ["EmailClient__ViewsFolder"] = ViewsDir,
            };
            // Set on the whole process before the factory builds the host, so Program's
            // configuration picks them up.
            foreach (var setting in settings)
                Environment.SetEnvironmentVariable(setting.Key, setting.Value);

            using (var db = new EmailNoteDbContext(new DbContextOptionsBuilder<EmailNoteDbContext>().UseNpgsql(ConnectionString).Options))
                await db.Database.EnsureDeletedAsync();

            // ConfigureTestServices runs after Program's own registrations, so removing every
            // descriptor with EmailQueueSender<int> as its type leaves queued rows PENDING until a
            // test sends them.
            Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.ConfigureTestServices(services =>
            {
                foreach (var sender in services.Where(s => s.ImplementationType == typeof(EmailQueueSender<int>)).ToList())
                    services.Remove(sender);
            }));
            // A real socket is needed so that redirects from the Node service back to ReplySiteURL
            // can reach the program.
            Factory.UseKestrel(o => o.Listen(IPAddress.Loopback, HttpPort));
            Factory.StartServer();
            // Redirects are not followed, so tests can inspect redirect responses themselves.
            Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri($"http://127.0.0.1:{HttpPort}") };
        }

        private static bool Listening(int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    // A successful connect means something is listening, and a SocketException
                    // means nothing is yet.
                    client.Connect(IPAddress.Loopback, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public async Task DisposeAsync()
        {
            // The null checks cover an InitializeAsync that failed part-way; the host stops before
            // the Node process is killed.
            Client?.Dispose();
            if (Factory != null)
                await Factory.DisposeAsync();
            stub?.Kill();
        }

        /// <summary>
        /// A GET request to the program, signed in as the user through the sign-in stand-in.
        /// </summary>
        public Task<HttpResponseMessage> Get(string url, string user)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            // HeaderAuthenticationHandler signs in whoever this header names; a request without it
            // stays anonymous.
            request.Headers.Add("X-User", user);
            return Client.SendAsync(request);
        }

        /// <summary>
        /// Callers dispose the scope; scoped services such as the DbContext live only as long as it
        /// does.
        /// </summary>
        public AsyncServiceScope Scope() => Factory.Services.CreateAsyncScope();

        /// <summary>
        /// A settings row, stored.
        /// </summary>
        public async Task<EmailNoteUserSettings> AddSettings(Action<EmailNoteUserSettings> set)
        {
            await using var scope = Scope();
            var db = scope.ServiceProvider.GetRequiredService<EmailNoteDbContext>();
            // The defaults log in to the Node SMTP port with alice's basic credentials, and the
            // callback may override any of them before saving.
            var settings = new EmailNoteUserSettings { EmailSmtpHostname = "127.0.0.1", EmailSmtpPort = StubSmtpPort, EmailSmtpUsername = "alice@localhost", EmailSmtpPassword = Password, EmailAddress = "alice@localhost", DisplayName = "Alice" };
            set(settings);
            db.Add(settings);
            await db.SaveChangesAsync();
            // After SaveChanges the returned row carries its generated IDEmailNoteUserSettings.
            return settings;
        }

        /// <summary>
        /// Signs in at the stand-in as the user and returns the refresh token it issues.
        /// </summary>
        public async Task<string> RefreshTokenFor(string user)
        {
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            // The authorize endpoint answers with a redirect whose Location query holds the code;
            // turning off auto-redirect keeps that header readable.
            var authorize = await http.GetAsync($"http://127.0.0.1:{StubHttpPort}/common/oauth2/v2.0/authorize?client_id=emailnote-local&redirect_uri=http://127.0.0.1/&login_hint={user}");
            string code = System.Web.HttpUtility.ParseQueryString(authorize.Headers.Location.Query)["code"];
            // Exchanges the code at the token endpoint with the authorization_code grant, and the
            // JSON answer carries refresh_token.
            var token = await http.PostAsync($"http://127.0.0.1:{StubHttpPort}/common/oauth2/v2.0/token", new FormUrlEncodedContent(new Dictionary<string, string> { ["client_id"] = "emailnote-local", ["grant_type"] = "authorization_code", ["code"] = code }));
            return Newtonsoft.Json.Linq.JObject.Parse(await token.Content.ReadAsStringAsync())["refresh_token"].ToString();
        }

        /// <summary>
        /// The received message whose text holds the marker, waiting a little for it to land.
        /// </summary>
        public async Task<string> ReceivedMail(string marker)
        {
            // Polls up to 50 × 100 ms = 5 s, rereading every .eml file each round, and returns
            // null if none holds the marker.
            for (int i = 0; i < 50; i++)
            {
                foreach (string file in Directory.GetFiles(MailDir, "*.eml"))
                {
                    string text = await File.ReadAllTextAsync(file);
                    if (text.Contains(marker))
                        return text;
                }
                await Task.Delay(100);
            }
            return null;
        }
    }

    /// <summary>
    /// Test classes marked [Collection("Program")] share this one fixture instance and do not run
    /// in parallel with each other.
    /// </summary>
    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }
}
