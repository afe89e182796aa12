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
    }
}
