/*
 * Builds the page for editing one framework template's competencies. The template is loaded by id,
 * and the user is sent to the index page if it does not exist. Otherwise ViewBag is filled with
 * select options (evidence types, mandatory flag, levels, categories, competency types, level
 * colours), status flags read from the query string, an admin flag taken from the user's roles and
 * the framework's rendered HTML. The "Index" view is then rendered with the template as its model.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using SYNEMEX.Categories.Domain;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using SYNEMEX.PDL.EvidenceManager.Domain;
using SYNEMEX.PDL.Users.Domain;

namespace FrameworkManager.Controllers.Manager
{
    public partial class CompetencyController : BaseController
    {
        public ActionResult IndexJobRole(Guid id)
        {
            FrameworkTemplate template = Db.GetFrameworkTemplateById(id);
            // The session entry keyed by "Fw" plus the id is cleared before the null check, so it
            // is reset even when the request ends in a redirect.
            Session["Fw" + id] = null;
            if (template == null)
                return RedirectToAction("Index", "Index");

            var DataSource = Enum.GetValues(typeof(EvidenceItem.EvidenceObjectType));
            // Maps each EvidenceObjectType value to its own name, one entry per enum value.
            var dist = DataSource
                .Cast<EvidenceItem.EvidenceObjectType>()
                .ToDictionary(
                val => val,
                val => val.ToString());
            ViewBag.Ev = dist;

            Dictionary<string, string> MandatoryOptions = new Dictionary<string, string>()
            {
                {"0","Non-Mandatory"},
                {"1","Mandatory"}
            };
            // The default selection is the "0" key, which is Non-Mandatory.
            ViewBag.Mandatory = "0";
            ViewBag.Options = MandatoryOptions;

            ViewBag.FrameworkType = template.Type;

            // Missing bounds fall back to 1 and 4. For example, MinLevel 2 with no MaxLevel gives
            // levels 2, 3 and 4. If min exceeds max, both loops below add nothing.
            int min = template.MinLevel ?? 1, max = (template.MaxLevel ?? 4);
            ViewBag.Min = min;
            ViewBag.Max = max;
            ViewBag.Id = id;
            if (template.Id != null) ViewBag.FrameworkId = template.Id.Value;

            List<string> levelStrings = new List<string>();
            for (int i = min; i <= max; i++)
            {
                levelStrings.Add(i.ToString(CultureInfo.InvariantCulture));
            }

            // Each level maps to itself here, while LevelSingle holds the same range as
            // invariant-culture strings such as "2".
            Dictionary<int, int> levelSelect = new Dictionary<int, int>();
            for (int i = min; i <= max; i++)
            {
                levelSelect.Add(i, i);
            }

            ViewBag.Levels = levelSelect;
            ViewBag.LevelSingle = levelStrings.ToArray();

            // Every flag starts false and becomes true only when its query value is exactly
            // "true", so "True" leaves it false.
            ViewBag.Success = false;
            ViewBag.Updated = false;
            ViewBag.Invalid = false;
            ViewBag.ThresholdError = false;

            string therror = Request.QueryString["t"];
            if (!String.IsNullOrEmpty(therror) && therror == "true")
            {
                ViewBag.ThresholdError = true;
            }

            string success = Request.QueryString["Success"];
            if (!String.IsNullOrEmpty(success) && success == "true")
            {
                ViewBag.Success = true;
            }

            string updated = Request.QueryString["r"];
            if (!String.IsNullOrEmpty(updated) && updated == "true")
            {
                ViewBag.Updated = true;
            }

            string invalid = Request.QueryString["Invalid"];
            if (!String.IsNullOrEmpty(invalid) && invalid == "true")
            {
                ViewBag.Invalid = true;
            }

            string username = HttpContext.Profile.UserName;
            var roles = Roles.GetRolesForUser(username);
            // The flag becomes true if any role is SystemAdmin or BR_SystemAdmin.
            bool admin = false;
            foreach (var r in roles)
            {
                if (r == "SystemAdmin")
                {
                    admin = true;
                }
                if (r == "BR_SystemAdmin")
                {
                    admin = true;
                }
            }
            ViewBag.BravafenAdmin = admin;


            ViewBag.Framework = Db.CompetencyHtml(id, false);

            // The SystemCategory checks run after the SystemName check, so they win. SystemName
            // "NSARE" with SystemCategory "IPM" ends as "IPM".
            string systemCategoryName = "NSAN";

            if (ConfigurationManager.AppSettings["SystemName"] == "Skills Backbone" || ConfigurationManager.AppSettings["SystemName"] == "NSARE")
            {
                systemCategoryName = "NSARE";
            }

            if (ConfigurationManager.AppSettings["SystemCategory"] == "IRO") {
                systemCategoryName = "IRO";
            }

            if (ConfigurationManager.AppSettings["SystemCategory"] == "IPM") {
                systemCategoryName = "IPM";
            }

            var catRead = SystemCategory.GetByName(systemCategoryName);
            var myCats = Category.GetByParentCategory(catRead);
            // Keying by category name makes ToDictionary throw if two child categories share a
            // name.
            var dic = myCats.ToDictionary(cat => cat.Name, cat => cat.Id.ToString());
            ViewBag.Category = dic;



            var list = new List<SelectType>();
            foreach (Competency.CompetencyType type in Enum.GetValues(typeof(Competency.CompetencyType)))
            {
                // Value and text are both the enum name.
                list.Add(new SelectType { Value = type.ToString(), Text = type.ToString() });
            }

            ViewBag.CompType = list;


            var colours = new List<Colours>();
            var levelColours = Db.GetAllDefaultLevelColoursAsList();
            foreach (var c in levelColours)
            {
                Colours colour = new Colours();
                colour.Level = c.Level;
                colour.Value = c.HexColour;
                colours.Add(colour);
            }

            // Level colours are sorted by ascending level. The OrderBy is deferred until the view
            // enumerates it.
            ViewBag.Colours = colours.OrderBy(a => a.Level);




            // The shared "Index" view is named explicitly, because the action name differs from
            // the view name.
            return View("Index", template);
        }

    }
}
