/*
 * Prepares the framework editing page for one framework template. It loads the template by id and
 * redirects to the home index when none is found. Otherwise it fills the ViewBag with the lookups
 * the shared "Index" view needs: level ranges from the template, status flags from query-string
 * values, an admin flag from the current user's roles, level categories chosen by application
 * settings, and level colours from the database. The view is rendered with the template as its
 * model.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using SYNEMEX.PDL.FrameworkManager.Dao;
using SYNEMEX.PDL.FrameworkManager.Domain;
using FrameworkManager.Models;
using SYNEMEX.PDL.EvidenceManager.Domain;
using PagedList;
using SYNEMEX.Categories.Domain;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using SYNEMEX.PDL.Organisations.Domain;
using SYNEMEX.PDL.Users.Domain;

namespace FrameworkManager.Controllers.Manager
{
    public partial class CompetencyController : BaseController
    {
        //
        // GET: /Manager/Competency/
        public ActionResult IndexIndividual(Guid id)
        {
            FrameworkTemplate myFramework = Db.GetFrameworkTemplateById(id);

            // The session entry is cleared before the null check, so it is dropped even when the
            // id matches no template and the request redirects.
            Session["Fw" + id] = null;

            if (myFramework == null)
            {
                return RedirectToAction("Index", "Index");
            }

            // Other Evidence Types
            Array myValues = Enum.GetValues(typeof(EvidenceItem.EvidenceObjectType));
            // Maps every evidence object type to its own name, so the view gets the enum value as
            // key and its text for display.
            ViewBag.Ev = myValues.Cast<EvidenceItem.EvidenceObjectType>().ToDictionary(val => val, val => val.ToString());

            // Keys are the strings "0" and "1" so they match ViewBag.Mandatory, which preselects
            // the non-mandatory option.
            Dictionary<string, string> mandatoryTypes = new Dictionary<string, string>
                                                            {
                                                                { "0", "Non-Mandatory" },
                                                                { "1", "Mandatory" }
                                                            };
            ViewBag.Mandatory = "0";
            ViewBag.Options = mandatoryTypes;

            ViewBag.FrameworkType = myFramework.Type;
            // levels selection
            ViewBag.Min = myFramework.MinLevel ?? 1;
            // Missing limits fall back to 1 and 4; for example, MinLevel 2 with MaxLevel null
            // gives the range 2 to 4.
            ViewBag.Max = myFramework.MaxLevel ?? 4;
            ViewBag.Id = id;
            // FrameworkId is set only when the template carries an Id, so the view must cope with
            // it being absent.
            if (myFramework.Id != null) ViewBag.FrameworkId = myFramework.Id.Value;

            List<string> levelSingle = new List<string>();
            // Both loops walk the same inclusive range; min 2 and max 4 give "2","3","4" here and
            // {2:2, 3:3, 4:4} below. If min exceeds max, both stay empty.
            for (int i = ViewBag.Min; i <= ViewBag.Max; i++)
            {
                levelSingle.Add(i.ToString(CultureInfo.InvariantCulture));
            }

            Dictionary<int, int> levels = new Dictionary<int, int>();

            for (int i = ViewBag.Min; i <= ViewBag.Max; i++)
            {
                levels.Add(i,i);
            }


            // Max Level Options
            ViewBag.Levels = levels;
            // Level Options
            ViewBag.LevelSingle = levelSingle.ToArray();


            // Success flag for add/edit operation
            ViewBag.Success = false;
            // Update flag for operation
            ViewBag.Updated = false;
            ViewBag.Invalid = false;

            ViewBag.ThresholdError = false;

            var error = Request.QueryString["therror"];
            // Only the exact lowercase "true" sets a flag; "True" or "1" leave it false. The three
            // checks below follow the same rule.
            if (!String.IsNullOrEmpty(error) && error == "true")
            {
                ViewBag.ThresholdError = true;
            }

            string success = Request.QueryString["Success"];
            if (!String.IsNullOrEmpty(success) && success == "true")
            {
                ViewBag.Success = true;
            }
            string update = Request.QueryString["updated"];
            if (!String.IsNullOrEmpty(update) && update == "true")
            {
                ViewBag.Updated = true;
            }

            string invalid = Request.QueryString["Invalid"];
            if (!String.IsNullOrEmpty(invalid) && invalid == "true")
            {
                ViewBag.Invalid = true;
            }

            string username = HttpContext.Profile.UserName;
            string[] roles = Roles.GetRolesForUser(username);
            bool isSuperAdmin = false;
            // Either role name sets the flag; the loop does not stop early, but further matches do
            // not change the result.
            foreach (string role in roles)
            {
                if (role == "SystemAdmin")
                {
                    isSuperAdmin = true;
                }
                if (role == "BR_SystemAdmin")
                {
                    isSuperAdmin = true;
                }
            }
            ViewBag.BravafenAdmin = isSuperAdmin;
            ViewBag.Framework = Db.CompetencyHtml(id, false);

            // Competency Levels drop down
            string systemCategoryName = "BRAVAFEN";
            if (ConfigurationManager.AppSettings["SystemName"] == "Skills Backbone" || ConfigurationManager.AppSettings["SystemName"] == "NORVILIA")
            {
                // If the System Name is "Skills Backbone", we're using NORVILIA Levels
                systemCategoryName = "NORVILIA";
            }
            // The SystemCategory checks run after the SystemName check, so a matching category
            // overrides the name-based choice.
            if (ConfigurationManager.AppSettings["SystemCategory"] == "IRO")
            {
                // If the System Category is "IRO" we're using IRO Levels
                systemCategoryName = "IRO";
            }
            if (ConfigurationManager.AppSettings["SystemCategory"] == "IPM")
            {
                // If the System Category is "IPM" we're using IPM Levels
                systemCategoryName = "IPM";
            }
            var systemCategory = SystemCategory.GetByName(systemCategoryName);
            List<Category> categories = Category.GetByParentCategory(systemCategory);
            // Keying on the category name makes ToDictionary throw if two child categories share a
            // name.
            ViewBag.Category = categories.ToDictionary(cat => cat.Name, cat => cat.Id.ToString());

            // Competency Types Drop Down
            var source = new List<SelectType>();
            foreach (Competency.CompetencyType myType in Enum.GetValues(typeof(Competency.CompetencyType)))
            {
                source.Add(new SelectType { Value = myType.ToString(), Text = myType.ToString() });
            }

            ViewBag.CompType = source;

            // Build Colours
            var colours = new List<Colours>();
            List<DefaultLevelColour> levelColours = Db.GetAllDefaultLevelColoursAsList();
            foreach (DefaultLevelColour levelColour in levelColours)
            {
                var colour = new Colours();
                colour.Level = levelColour.Level;
                colour.Value = levelColour.HexColour;
                colours.Add(colour);
            }
            // Sorts colours by ascending level whatever order the database returns; OrderBy is
            // deferred, so the sort runs when the view enumerates it.
            ViewBag.Colours = colours.OrderBy(a => a.Level);

            // Names the "Index" view explicitly, since the action's own name would otherwise
            // select a view called IndexIndividual.
            return View("Index", myFramework);
        }
    }
}
