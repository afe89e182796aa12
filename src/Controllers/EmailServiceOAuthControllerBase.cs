/*
 * Runs an OAuth authorization-code sign-in against the Office 365 provider for a stored email
 * settings row. Authenticate (by row id) or AuthenticateUser (the current user, creating a row if
 * none exists) saves a fresh GUID as the row's Nonce and redirects to the provider with it as
 * state. The provider returns to Index, which finds the row by that state, clears it, exchanges
 * the code for tokens and trial-connects to SMTP. NeedsAuthentication reports the current user's
 * status as JSON, and every action shares one database context.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Principal;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

using MailKit.Net.Smtp;
using MailKit.Security;

using Talrenia.Common.Helpers;
using Talrenia.EmailNote.Data;
using Talrenia.EmailNote.SMTP.OAuth;

namespace Talrenia.EmailNote.SMTP.Controllers
{
	public class EmailServiceOAuthControllerBase<TKey> : Controller where TKey : struct, IEquatable<TKey>
	{
		readonly IEmailNoteDbContext<TKey> db;
		readonly ILogger Logger;

		public EmailServiceOAuthControllerBase(IHttpContextAccessor accessor, IEmailNoteDbContext<TKey> context, ILogger logger)
		{
			db = context;
			// The null-conditional chain leaves UserName null when the request has no
			// authenticated identity.
			db.UserName = accessor.HttpContext?.User?.Identity?.Name;
			Logger = logger;
		}

		/// <summary>
		/// Both the authorize request and the token exchange use this URL, so they send the same
		/// redirect value; a configured site URL has any trailing '/' trimmed before
		/// '/EmailServiceOAuth' is appended.
		/// </summary>
		string GetResponseUrl()
		{
			string redirectUrl;

			if (!string.IsNullOrWhiteSpace(O365Settings.ConfigSettings.ReplySiteURL))
				redirectUrl = O365Settings.ConfigSettings.ReplySiteURL.TrimEnd('/') + "/EmailServiceOAuth";
			else
				redirectUrl = Url.Action("Index", "EmailServiceOAuth", null, this.Request.Scheme);

			return redirectUrl;
		}

		OAuthProvider GetProvider()
		{
			// Every action uses this single provider entry.
			return OAuthHelper.GetOAuthProviders()["outlook.office365.com"];
		}

		public async Task<ActionResult> Index(string code, string state)
		{
			if (string.IsNullOrEmpty(state))
				return NotFound();

			// Matching on the nonce ties the callback to the row that started the flow; an empty
			// or unknown state returns 404.
			var settings = await db.EmailNoteUserSettings.FirstOrDefaultAsync(a => a.Nonce == state);

			if (settings == null)
				return NotFound();

			// A state value is good for one sign-in only.
			settings.Nonce = null;

			var provider = GetProvider();
			OAuthResponse response = await OAuthHelper.GetToken(provider, code, false, GetResponseUrl());

			if (response is OAuthTokenResponse token)
			{
				// ReadJwtToken only decodes the token so its claims can be read.
				var jwt = new JwtSecurityTokenHandler().ReadJwtToken(token.access_token);

				// The upn claim becomes both the SMTP username and the address; each is null if
				// the claim is absent.
				string email = jwt.Claims.Where(a => a.Type == "upn").Select(a => a.Value).FirstOrDefault();
				string name = jwt.Claims.Where(a => a.Type == "name").Select(a => a.Value).FirstOrDefault();

				settings.AuthenticationProtocol = "OAUTH";
				settings.AuthenticationError = false;
				settings.AuthenticationErrorMessage = null;
				settings.EmailSmtpUsername = email;
				settings.EmailAddress = email;
				// The refresh token is stored in the password field, and NeedsAuthentication
				// treats a non-null value there as signed in.
				settings.EmailSmtpPassword = token.refresh_token;
				settings.DisplayName = name;
				settings.TokenExpiration = token.expires_in;
				settings.TokenReceivedDate = DateTime.UtcNow;

				try
				{
					// Any exception while connecting or authenticating is caught and stored on the
					// row, so the callback still saves and redirects.
					using (var smtp = new SmtpClient())
					{
						var oauth2 = new SaslMechanismOAuth2(settings.EmailSmtpUsername, token.access_token);
						await smtp.ConnectAsync(settings.EmailSmtpHostname, settings.EmailSmtpPort.Value, settings.EmailSmtpSsl);
						await smtp.AuthenticateAsync(oauth2);

						settings.AuthenticationError = false;
						settings.AuthenticationErrorMessage = null;
					}
				}
				catch (Exception ex)
				{
					settings.AuthenticationError = true;
					settings.AuthenticationErrorMessage = ex.Message;
				}

				settings.ChangeDate = DateTime.Now;
				settings.ChangeUser = User.Identity.Name;
				await db.SaveChangesAsync();

			}
			else if (response is OAuthErrorResponse error)
			{
				settings.AuthenticationError = true;
				settings.AuthenticationErrorMessage = error.error_description;
			}

			// This save runs on every path, so the cleared Nonce and any error fields persist even
			// when the token exchange fails.
			db.SaveChanges();
			// The row's owner returns to the identity page; any other user goes to the settings
			// list.
			if (settings.UserName == User.Identity.Name)
				return RedirectToPage("/Account/Manage/EnableO365", new { area = "Identity" });
			else
				return RedirectToAction("Index", "EmailNoteUserSettings");
		}

		public async Task<ActionResult> Authenticate(int id)
		{
			var settings = await db.EmailNoteUserSettings.FindAsync(id);

			if (settings == null)
				return NotFound();

			// The nonce must be saved before redirecting, or Index cannot find the row when the
			// provider calls back.
			settings.Nonce = Guid.NewGuid().ToString();
			await db.SaveChangesAsync();

			var provider = GetProvider();
			// prompt=login forces a fresh sign-in, and login_hint is empty when no SMTP username
			// is stored yet.
			string url = provider.AuthorizationEndpoint +
				$"?client_id={provider.ClientId}&response_type=code&redirect_uri={Uri.EscapeDataString(GetResponseUrl())}&scope={Uri.EscapeDataString(provider.Scopes)}&prompt=login&login_hint={Uri.EscapeDataString(settings.EmailSmtpUsername ?? "")}&state={settings.Nonce}";

			Logger.WriteLogEntryDB(LogEntryErrorLevel.Information, "OAuthURL", url);
			return Redirect(url);
		}

		public async Task<ActionResult> AuthenticateUser()
		{
			var provider = GetProvider();
			var settings = await db.EmailNoteUserSettings.FirstOrDefaultAsync(a => a.UserName == User.Identity.Name);

			if (settings == null)
			{
				// A new row takes the provider's SMTP and IMAP endpoints, with IMAP import turned
				// off.
				settings = db.EmailNoteUserSettings.New();

				settings.UserName = User?.Identity?.Name;

				settings.ImapDeleteAfterImport = false;
				settings.ImapImport = false;
				settings.EmailSmtpHostname = provider.SmtpHostname;
				settings.EmailSmtpPort = provider.SmtpPort;
				settings.EmailSmtpSsl = provider.SmtpSsl;
				settings.EmailImapHostname = provider.ImapHostname;
				settings.EmailImapPort = provider.ImapPort;
				settings.EmailImapSsl = provider.ImapSsl;

				db.EmailNoteUserSettings.Add(settings);
			}

			settings.Nonce = Guid.NewGuid().ToString();
			await db.SaveChangesAsync();

			string url = provider.AuthorizationEndpoint +
				$"?client_id={provider.ClientId}&response_type=code&redirect_uri={Uri.EscapeDataString(GetResponseUrl())}&scope={Uri.EscapeDataString(provider.Scopes)}&prompt=login&login_hint={Uri.EscapeDataString(settings.EmailSmtpUsername ?? "")}&state={settings.Nonce}";

			Logger.WriteLogEntryDB(LogEntryErrorLevel.Information, "OAuthURL", url);
			return Redirect(url);
		}

		public async Task<JsonResult> NeedsAuthentication()
		{
			var settings = await db.EmailNoteUserSettings.FirstOrDefaultAsync(a => a.UserName == User.Identity.Name);
			// Checks run in order: no row or no refresh token gives NOTFOUND, then a stored error
			// gives AUTHERROR, otherwise OK.
			if (settings == null || settings.EmailSmtpPassword == null)
				return new JsonResult(new { Status = "NOTFOUND" });
			else if (settings.AuthenticationError)
				return new JsonResult(new { Status = "AUTHERROR", Error = settings.AuthenticationErrorMessage });

			return new JsonResult(new { Status = "OK" });
		}
	}
}
