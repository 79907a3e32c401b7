/*
 * Builds the competency page for one framework template. It loads the template by id, clears that
 * template's session entry, and redirects to the index page when no template is found. Otherwise
 * it fills the ViewBag with the level range, evidence types, mandatory options, status flags from
 * the query string, an admin flag from the user's roles, the framework's HTML, the categories
 * under the configured system category, the competency types and the default level colours. It
 * then renders the "Index" view with the template as its model.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Web.Mvc;
using log4net;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using SYNEMEX.PDL.Organisations.Domain;
using SYNEMEX.PDL.Users.Domain;
using SYNEMEX.Categories.Domain;
using static SYNEMEX.Database.DAO.Components.FrameworkManager.Models.Competency;
using SYNEMEX.PDL.EvidenceManager.Domain;

namespace FrameworkManager.Controllers.Manager
{
    public partial class CompetencyController : BaseController
    {
		#region Action Results
		
		public ActionResult IndexTask(Guid id)
		{
			var framework = Db.GetFrameworkTemplateById(id);

			// The session entry keyed by "Fw" plus the id is cleared before the null check, so it
			// is reset even when the action redirects.
			Session["Fw" + id] = null;

			if (framework == null)
			{
				return RedirectToAction("Index", "Index");
			}

            var evArr = Enum.GetValues(typeof(EvidenceItem.EvidenceObjectType));
            ViewBag.Ev = evArr.Cast<EvidenceItem.EvidenceObjectType>().ToDictionary(val => val, val => val.ToString());

			var options =
				new Dictionary<string, string>
				{
					{"0", "Non-Mandatory"},
					{"1", "Mandatory"}
				};

            ViewBag.Mandatory = "0";
			ViewBag.Options = options;
            ViewBag.FrameworkType = framework.Type;

			// Missing bounds default to 1 and 4. For example, MinLevel 2 with no MaxLevel gives
			// levels 2, 3 and 4. If min is greater than max, both loops below add nothing.
			var min = framework.MinLevel ?? 1;
			var max = framework.MaxLevel ?? 4;

            ViewBag.Min = min;
            ViewBag.Max = max;

		    ViewBag.Id = id;

		    if (framework.Id != null)
		        ViewBag.FrameworkId = framework.Id.Value;

		    // Holds the same range as the dictionary below, but as invariant-culture strings, so
		    // the digits do not depend on the server culture.
		    var levels = new List<string>();
		  
		    for (var i = min; i <= max; i++)
		    {
		        levels.Add(i.ToString(CultureInfo.InvariantCulture));
		    }

		    var levelOptions = new Dictionary<int, int>();
		    
		    for (var i = min; i <= max; i++)
           {
               levelOptions.Add(i, i);
           }

            ViewBag.Levels = levelOptions;

            ViewBag.LevelSingle = levels.ToArray();

			ViewBag.Success = false;
		    ViewBag.Updated = false;
		    ViewBag.Invalid = false;
            ViewBag.ThresholdError = false;

            // get result for set threshold error
            var errorResult = Request.QueryString["missing"];

            // The value must be exactly lowercase "true"; "True" leaves the flag false. The same
            // rule applies to the three checks below.
            if (!String.IsNullOrEmpty(errorResult) && errorResult == "true")
                ViewBag.ThresholdError = true;

            // get result for set success
            var result = Request.QueryString["Success"];

			if (!String.IsNullOrEmpty(result) && result == "true")
				ViewBag.Success = true;

			// get result for set updated
			var updateResult = Request.QueryString["updated"];

            if (!String.IsNullOrEmpty(updateResult) && updateResult == "true")
				ViewBag.Updated = true;

		    // get result for set invalid form
			var inv = Request.QueryString["Invalid"];

			if (!String.IsNullOrEmpty(inv) && inv == "true")
				ViewBag.Invalid = true;

            var profileUser = HttpContext.Profile.UserName;
            string[] roles = Roles.GetRolesForUser(profileUser);
            bool BravafenAdmin = false;
            // Either role name sets the flag, whatever its position in the role list.
            foreach (string role in roles)
            {
                if (role == "SystemAdmin")
                {
                    BravafenAdmin = true;
                }
                if (role == "BR_SystemAdmin")
                {
                    BravafenAdmin = true;
                }
            }

            ViewBag.BravafenAdmin = BravafenAdmin;

		    ViewBag.Framework = Db.CompetencyHtml(id, false);
            
            string category = "BRAVAFEN";
            // The SystemCategory checks run after this one, so an IRO or IPM setting overrides the
            // choice made from SystemName. If no setting matches, the first default stays.
            if (ConfigurationManager.AppSettings["SystemName"] == "Skills Backbone" || ConfigurationManager.AppSettings["SystemName"] == "NORVILIA")
            {
                category = "NORVILIA";
            }
            if (ConfigurationManager.AppSettings["SystemCategory"] == "IRO")
            {
                category = "IRO";
            }
            if (ConfigurationManager.AppSettings["SystemCategory"] == "IPM")
            {
                category = "IPM";
            }

            SystemCategory sysCat = SystemCategory.GetByName(category);

            List<Category> categories = Category.GetByParentCategory(sysCat);

            
            // ToDictionary throws if two child categories share a name.
            ViewBag.Category = categories.ToDictionary(cat => cat.Name, cat => cat.Id.ToString());

            var types = new List<SelectType>();
            
            foreach ( var type in Enum.GetValues(typeof(CompetencyType)))
            {
                // Each enum member's name serves as both the option value and its display text.
                types.Add(new SelectType {Value = type.ToString(), Text = type.ToString()});
            }
            ViewBag.CompType = types;

            var colours = new List<Colours>();
            var dlc = Db.GetAllDefaultLevelColoursAsList();
            foreach (var item in dlc)
            {
                Colours c = new Colours();
                c.Level = item.Level;
                c.Value = item.HexColour;
                colours.Add(c);
            }

            // OrderBy is deferred, so the sort runs only when the view enumerates the colours.
            ViewBag.Colours = colours.OrderBy(a => a.Level);
            
			return View("Index", framework);
		}

		#endregion

    }
}
