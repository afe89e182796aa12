using Microsoft.Extensions.Configuration;

namespace Talrenia.EmailNote.SMTP.OAuth
{
    public class O365Settings
    {
        public static O365Settings ConfigSettings = new O365Settings();

        public static void LoadConfigSettings(IConfiguration config)
        {
            // Binds onto the shared static instance, so values read before this call are nulls and
            // a second call overwrites only the keys present.
            config.GetSection("O365Email").Bind(ConfigSettings);
        }

        public string O365ClientID { get; set; }
        public string O365ClientSecret { get; set; }
        public string O365TenantID { get; set; }
        public string ReplySiteURL { get; set; }
        /// <summary>
        /// Replaces https://login.microsoftonline.com in the sign-in endpoints when set.
        /// </summary>
        public string O365LoginBaseURL { get; set; }
        /// <summary>
        /// Replace the provider's SMTP host and port when set.
        /// </summary>
        public string O365SmtpHostname { get; set; }
        public int? O365SmtpPort { get; set; }
    }
}
