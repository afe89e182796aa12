using Microsoft.AspNetCore.Mvc;
using Talrenia.EmailNote.Data;

namespace Talrenia.EmailNote.SMTP.Controllers
{
	/// <summary>
	/// Shows the stored mail settings of every user.
	/// </summary>
	public class EmailNoteUserSettingsController : Controller
	{
		readonly IEmailNoteDbContext<int> db;

		public EmailNoteUserSettingsController(IEmailNoteDbContext<int> context)
		{
			db = context;
		}

		public ActionResult Index()
		{
			return View(db.EmailNoteUserSettings.OrderBy(a => a.UserName).ToList());
		}
	}
}
