using Talrenia.EmailNote.Data;

namespace Talrenia.EmailNote.SMTP.Controllers
{
	/// <summary>
	/// The Office 365 sign-in endpoints on /EmailServiceOAuth for the program's int keys.
	/// </summary>
	public class EmailServiceOAuthController : EmailServiceOAuthControllerBase<int>
	{
		public EmailServiceOAuthController(IHttpContextAccessor accessor, IEmailNoteDbContext<int> context, ILogger logger)
			: base(accessor, context, logger)
		{
		}
	}
}
