/*
 * Renders the Alert view, with no model or data.
 */
using System.Web.Mvc;

namespace SweetAlert.Controllers
{
    public class SweetController : Controller
    {
        public ActionResult Alert()
        {
            return View();
        }
    }
}
