/*
 * Holds one provider's sign-in endpoints, client credentials, scopes and IMAP and SMTP server
 * settings; GetOAuthProviders fills it, and GetToken reads its credentials, scopes and token
 * endpoint. TsInterface marks it for Reinforced.Typings to generate a matching TypeScript
 * interface.
 */
using Reinforced.Typings.Attributes;
using Talrenia.EmailNote.Helpers.OAuth;

namespace Talrenia.EmailNote.SMTP.OAuth
{
    [TsInterface]
    public class OAuthProvider : IOAuthProvider
    {
        public string Name { get; set; }

        public string Issuer { get; set; }

        public string ImapHostname { get; set; }
        public int ImapPort { get; set; }
        public bool ImapSsl { get; set; }

        public string SmtpHostname { get; set; }
        public int SmtpPort { get; set; }
        public bool SmtpSsl { get; set; }

        public string AuthorizationEndpoint { get; set; }

        public string TokenEndpoint { get; set; }

        /// <summary>
        /// One space-separated string, sent unchanged as the scope form field.
        /// </summary>
        public string Scopes { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }
    }
}
