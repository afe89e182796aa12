/*
 * Builds the table of mail hosts that need OAuth sign-in, exchanges authorization codes or refresh
 * tokens for tokens at a provider's token endpoint, and tests password sign-in against an SMTP
 * server. GetOAuthProviders reads the static O365Settings.ConfigSettings on every call, so the
 * client ID, secret, tenant and overrides appear only after O365Settings.LoadConfigSettings has
 * run. TryAuthentication uses that table to decide whether a user's SMTP host needs OAuth;
 * otherwise it connects with MailKit and records the outcome on the user settings object. The
 * interface methods wrap the static ones to expose them through IOAuthHelper.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using MailKit.Net.Smtp;
using Newtonsoft.Json;
using Talrenia.EmailNote.Models;
using Talrenia.EmailNote.Helpers.OAuth;

namespace Talrenia.EmailNote.SMTP.OAuth
{
    public class OAuthHelper : IOAuthHelper
    {
        /// <summary>
        /// Builds a new dictionary on each call from the current settings, so later changes to
        /// O365Settings.ConfigSettings show up on the next call; keys are mail host names matched
        /// without regard to case.
        /// </summary>
        public static Dictionary<string, OAuthProvider> GetOAuthProviders()
        {
            var dict = new Dictionary<string, OAuthProvider>(StringComparer.InvariantCultureIgnoreCase);

            var oAuthProviderO365 = new OAuthProvider
            {
                Name = "Office 365",
                Issuer = "login.microsoftonline.com",
                Scopes = "https://outlook.office365.com/IMAP.AccessAsUser.All https://outlook.office365.com/POP.AccessAsUser.All https://outlook.office365.com/SMTP.Send offline_access",
                ClientId = O365Settings.ConfigSettings.O365ClientID,
                ClientSecret = O365Settings.ConfigSettings.O365ClientSecret,
                AuthorizationEndpoint = "https://login.microsoftonline.com/common/oauth2/v2.0/authorize",
                TokenEndpoint = "https://login.microsoftonline.com/common/oauth2/v2.0/token",
                SmtpHostname = "smtp.office365.com",
                SmtpPort = 587,
                SmtpSsl = false,
                ImapHostname = "outlook.office365.com",
                ImapPort = 993,
                ImapSsl = true,
            };

            if (!string.IsNullOrWhiteSpace(O365Settings.ConfigSettings.O365TenantID))
            {
                oAuthProviderO365.AuthorizationEndpoint = oAuthProviderO365.AuthorizationEndpoint.Replace("/common", "/" + O365Settings.ConfigSettings.O365TenantID);
                oAuthProviderO365.TokenEndpoint = oAuthProviderO365.TokenEndpoint.Replace("/common", "/" + O365Settings.ConfigSettings.O365TenantID);
            }

            // A login base URL and an SMTP host set in the settings point the provider at another
            // sign-in service and mail server, under whose host name it is found too.
            if (!string.IsNullOrWhiteSpace(O365Settings.ConfigSettings.O365LoginBaseURL))
            {
                // The trailing slash is trimmed because the rest of each endpoint begins with one;
                // a base ending in a slash would otherwise give a double slash before the tenant
                // segment. Because this step runs after the tenant step, a /common inside the base
                // URL itself is never replaced.
                string loginBaseURL = O365Settings.ConfigSettings.O365LoginBaseURL.TrimEnd('/');
                oAuthProviderO365.AuthorizationEndpoint = oAuthProviderO365.AuthorizationEndpoint.Replace("https://login.microsoftonline.com", loginBaseURL);
                oAuthProviderO365.TokenEndpoint = oAuthProviderO365.TokenEndpoint.Replace("https://login.microsoftonline.com", loginBaseURL);
            }
            if (!string.IsNullOrWhiteSpace(O365Settings.ConfigSettings.O365SmtpHostname))
            {
                oAuthProviderO365.SmtpHostname = O365Settings.ConfigSettings.O365SmtpHostname;
                // The port override takes effect only together with a host override; with no port
                // set, the default 587 is kept.
                oAuthProviderO365.SmtpPort = O365Settings.ConfigSettings.O365SmtpPort ?? oAuthProviderO365.SmtpPort;
            }

            dict.Add("outlook.office365.com", oAuthProviderO365);
            // Both standard host names map to the same provider object, so a change made through
            // one key is seen through the other.
            dict.Add("smtp.office365.com", dict["outlook.office365.com"]);
            // TryAdd skips the key when the SMTP host was not overridden, since smtp.office365.com
            // is already present; an overridden host adds a third key for the same object.
            dict.TryAdd(oAuthProviderO365.SmtpHostname, oAuthProviderO365);

            return dict;
        }

        /// <summary>
        /// Posts a form-encoded token request to provider.TokenEndpoint, using a new HttpClient
        /// that is disposed afterwards. When refresh is true, code is sent as the refresh_token
        /// with grant_type refresh_token; otherwise it is sent as an authorization code.
        /// </summary>
        public static async Task<OAuthResponse> GetToken(OAuthProvider provider, string code, bool refresh, string responseUrl)
        {
            using (var client = new HttpClient())
            {
                var values = new Dictionary<string, string>();
                values.Add("client_id", provider.ClientId);
                values.Add("scope", provider.Scopes);
                values.Add("redirect_uri", responseUrl);

                if (refresh)
                {
                    values.Add("refresh_token", code);
                    values.Add("grant_type", "refresh_token");
                }
                else
                {
                    values.Add("code", code);
                    values.Add("grant_type", "authorization_code");
                }
                values.Add("client_secret", provider.ClientSecret);

                var form = new FormUrlEncodedContent(values);
                var response = await client.PostAsync(provider.TokenEndpoint, form);
                var body = await response.Content.ReadAsStringAsync();
                // Only status 200 is treated as success; every other status is read as an error
                // body, so callers tell the outcome apart by the returned object's type.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    return JsonConvert.DeserializeObject<OAuthTokenResponse>(body);
                }
                else
                {
                    return JsonConvert.DeserializeObject<OAuthErrorResponse>(body);
                }
            }
        }

        Dictionary<string, IOAuthProvider> IOAuthHelper.GetOAuthProviders()
        {
            // Copies the entries into a new dictionary typed by the interface, passing the
            // comparer again because ToDictionary would otherwise match keys case-sensitively.
            return GetOAuthProviders().ToDictionary(a => a.Key, a => (IOAuthProvider)a.Value, StringComparer.InvariantCultureIgnoreCase);
        }

        async Task<IOAuthResponse> IOAuthHelper.GetToken(IOAuthProvider provider, string code, bool refresh, string responseUrl)
        {
            // The cast requires the provider to be an OAuthProvider; any other IOAuthProvider
            // throws InvalidCastException.
            return await GetToken((OAuthProvider)provider, code, refresh, responseUrl);
        }

        /// <summary>
        /// ErrorMessage is null unless Result is Error, because the model's message is cleared
        /// before the attempt.
        /// </summary>
        public class TryAuthenticationResult
        {
            public enum AuthenticationResult
            {
                Success,
                RequiresOAuth,
                Error
            }

            public AuthenticationResult Result { get; set; }

            public string ErrorMessage { get; set; }
        }

        public async Task<TryAuthenticationResult> TryAuthentication<TKey>(IEmailNoteUserSettings<TKey> model) where TKey : struct, IEquatable<TKey>
        {
            if (model.EmailSmtpHostname == null)
                throw new ArgumentNullException("EmailSmtpHostname");

            // With host smtp.office365.com and SmtpUseBasicAuthentication false, this returns
            // RequiresOAuth and leaves the model unchanged.
            if (GetOAuthProviders().ContainsKey(model.EmailSmtpHostname) && !model.SmtpUseBasicAuthentication)
            {
                return new TryAuthenticationResult() { Result = TryAuthenticationResult.AuthenticationResult.RequiresOAuth };
            }

            // Switching to password sign-in clears any stored OAuth state and earlier error before
            // the attempt.
            model.AuthenticationError = false;
            model.AuthenticationErrorMessage = null;
            model.AuthenticationProtocol = "Password";
            model.Nonce = null;
            model.TokenExpiration = null;
            model.TokenReceivedDate = null;

            try
            {
                using (var client = new SmtpClient())
                {
                    // A missing port is passed as 0. Success here means only that connect and
                    // login raised no exception.
                    await client.ConnectAsync(model.EmailSmtpHostname, model.EmailSmtpPort.GetValueOrDefault(), model.EmailSmtpSsl);
                    await client.AuthenticateAsync(model.EmailSmtpUsername, model.EmailSmtpPassword);
                }
            }
            catch (Exception ex)
            {
                // Any failure, whether in connecting or logging in, is recorded on the model
                // instead of thrown, and the result below is derived from these fields.
                model.AuthenticationError = true;
                model.AuthenticationErrorMessage = ex.Message;
            }

            return new TryAuthenticationResult()
            {
                Result = model.AuthenticationError ? TryAuthenticationResult.AuthenticationResult.Error : TryAuthenticationResult.AuthenticationResult.Success,
                ErrorMessage = model.AuthenticationErrorMessage
            };

        }
    }
}
