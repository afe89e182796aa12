namespace Talrenia.EmailNote.Helpers.OAuth
{
    /// <summary>
    /// Finds the OAuth provider of a mail host and exchanges codes and refresh tokens for tokens.
    /// </summary>
    public interface IOAuthHelper
    {
        /// <summary>
        /// Providers keyed by their IMAP and SMTP host names.
        /// </summary>
        Dictionary<string, IOAuthProvider> GetOAuthProviders();

        /// <summary>
        /// When refresh is true, code holds the refresh token rather than an authorization code.
        /// </summary>
        Task<IOAuthResponse> GetToken(IOAuthProvider provider, string code, bool refresh, string responseUrl);
    }

    /// <summary>
    /// An OAuth provider's endpoints, hosts and client.
    /// </summary>
    public interface IOAuthProvider
    {
    }

    /// <summary>
    /// A token endpoint's answer: tokens or an error.
    /// </summary>
    public interface IOAuthResponse
    {
    }
}
