// Sign-in stand-in: the real sign-in service is another program of the larger system. This page
// signs in any user of the Users table by user name (no password) with forms authentication.
using System.Web;
using System.Web.Mvc;
using System.Web.Security;

namespace FrameworkManager.Controllers
{
    public class AccountController : Controller
    {
        public ActionResult Login(string returnUrl)
        {
            return Content("<!DOCTYPE html><html><body><h1>Sign in</h1><form method='post'>" +
                           "<input type='hidden' name='returnUrl' value='" + HttpUtility.HtmlAttributeEncode(returnUrl) + "'/>" +
                           "<label>User name <input name='userName'/></label> <input type='submit' value='Sign in'/></form></body></html>", "text/html");
        }

        [HttpPost]
        public ActionResult Login(string userName, string returnUrl)
        {
            if (SYNEMEX.PDL.Users.Domain.User.GetByUserName(userName) == null)
            {
                return new HttpUnauthorizedResult();
            }
            FormsAuthentication.SetAuthCookie(userName, false);
            return Redirect(Url.IsLocalUrl(returnUrl) ? returnUrl : "~/");
        }
    }
}
