/*
 * Looks up the user behind the current HTTP request and can set the current thread's principal to
 * a claims identity that carries that user's id as a Sid claim.
 */
using System;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using System.Web;
using SYNEMEX.PDL.Users.Domain;

namespace FrameworkManager.Utilities
{
        public class UserUtilities
    {
        public static User CurrentUser
        {
            get
            {
                string userName = HttpContext.Current.User.Identity.Name;
                // The user is looked up again on every read, and nothing is cached.
                return User.GetByUserName(userName);
            }
        }

        public static Guid? CurrentUserId
        {
            get { return CurrentUser.Id; }
        }

        public static void SetThreadPrincipal()
        {
            var myIdentity = new ClaimsIdentity(new GenericIdentity(HttpContext.Current.User.Identity.Name));
            // CurrentUserId runs a second lookup, and if Id is null, ToString gives an empty
            // string.
            myIdentity.AddClaim(new Claim(ClaimTypes.Sid, CurrentUserId.ToString()));

            // No roles are given, so IsInRole checks on this principal return false.
            var myPrincipal = new GenericPrincipal(myIdentity, new string[0]);
            Thread.CurrentPrincipal = myPrincipal;
        }
        }
}
