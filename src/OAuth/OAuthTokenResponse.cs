/*
 * Models token endpoint replies: GetToken deserializes status 200 bodies into OAuthTokenResponse
 * and all others into OAuthErrorResponse. Property names match the JSON fields exactly, and both
 * types share the empty OAuthResponse base.
 */
using Talrenia.EmailNote.Helpers.OAuth;

namespace Talrenia.EmailNote.SMTP.OAuth
{
    public class OAuthResponse : IOAuthResponse
    {
        public OAuthResponse()
        {
        }
    }
    public class OAuthTokenResponse : OAuthResponse
    {
        public string token_type { get; set; }
        public string scope { get; set; }
        /// <summary>
        /// Nullable, so the value stays null when the reply omits the field.
        /// </summary>
        public int? expires_in { get; set; }

        public int? ext_expires_in { get; set; }

        public string access_token { get; set; }

        public string refresh_token { get; set; }
    }

    public class OAuthErrorResponse : OAuthResponse
    {
        public string error { get; set; }
        public string error_description { get; set; }
        public string error_uri { get; set; }
    }
}
