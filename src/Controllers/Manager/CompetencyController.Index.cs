/*
 * Prepares the competency editing page for one framework template and passes the framework to the
 * view as its model. A missing framework sends the user to the Index action of the Index
 * controller. Otherwise ViewBag is filled with the level range, evidence types, status flags read
 * from the query string, an admin flag taken from the user's roles, the rendered competency HTML,
 * categories chosen by app settings, competency types and default level colours. Assessment
 * templates for the user's organisation are added only when no system category is configured.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using static SYNEMEX.Database.DAO.Components.FrameworkManager.Models.Competency;
using SYNEMEX.Categories.Domain;
using SYNEMEX.PDL.EvidenceManager.Domain;
using SYNEMEX.PDL.FrameworkManager.Dao;
using SYNEMEX.PDL.Users.Domain;
using System.Configuration;
using static SYNEMEX.PDL.EvidenceManager.Domain.EvidenceItem;
using SYNEMEX.PDL.Organisations.Domain;


namespace FrameworkManager.Controllers.Manager
{
    public partial class CompetencyController : BaseController
    {
        public ActionResult Index(Guid id)
        {
            FrameworkTemplate framework = Db.GetFrameworkTemplateById(id);
            // The session entry for this id is cleared on every call, even when the framework is
            // then not found.
            Session["Fw" + id] = null;

            if (framework == null)
            {
                return RedirectToAction("Index", "Index");
            }

            var vals = Enum.GetValues(typeof(EvidenceObjectType));
            var evidenceObjectType = vals.Cast<EvidenceObjectType>().ToDictionary(val => val, val => val.ToString());
            ViewBag.ev = evidenceObjectType;

            Dictionary<string, string> Options = new Dictionary<string, string>() { { "0", "Non-Mandatory" }, { "1", "Mandatory" } };
            ViewBag.Mandatory = "0";
            ViewBag.Options = Options;

            ViewBag.FrameworkType = framework.Type;

            // Unset bounds fall back to 1 and 4; for example MinLevel 2 with no MaxLevel gives the
            // levels 2, 3 and 4. If min is greater than max, both loops below add nothing and the
            // level lists stay empty.
            var min = framework.MinLevel == null ? 1 : framework.MinLevel.GetValueOrDefault();
            var max = framework.MaxLevel == null ? 4 : framework.MaxLevel.GetValueOrDefault();

            ViewBag.Min = min;
            ViewBag.Max = max;
            ViewBag.Id = id;

            if (framework.Id != null) ViewBag.FrameworkId = framework.Id.Value;

            List<string> levelString = new List<String>();
            for (int i = min; i <= max; i++)
            {
                levelString.Add(i.ToString(CultureInfo.InvariantCulture));
            }

            // Each level maps to itself, so min 1 and max 4 gives {1:1, 2:2, 3:3, 4:4}.
            Dictionary<int, int> levels = new Dictionary<int, int>();
            for (int i = min; i <= max; i++)
            {
                levels.Add(i, i);
            }
            ViewBag.Levels = levels;
            ViewBag.LevelSingle = levelString.ToArray();

            ViewBag.Success = false;
            ViewBag.Updated = false;
            ViewBag.Invalid = false;
            ViewBag.ThresholdError = false;

            // The key is read exactly as spelled here, so a request must use this spelling to
            // raise the threshold error.
            string querystring_thresholderror = Request.QueryString["tresholdError"];

            // Only the exact, case-sensitive value "true" sets a flag; "True" or "1" leaves it
            // false.
            if (!string.IsNullOrEmpty(querystring_thresholderror) && querystring_thresholderror == "true")
            {
                ViewBag.ThresholdError = true;
            }

            String querystring = Request.QueryString["Success"];

            if (!string.IsNullOrEmpty(querystring) && querystring == "true")
            {
                ViewBag.Success = true;
            }

            //Show update successful
            string querystring2 = Request.QueryString["updateTree"];

            if (!string.IsNullOrEmpty(querystring2) && querystring2 == "true")
            {
                ViewBag.Updated = true;
            }

            //Show Creat unsuccessful
            string querystring3 = Request.QueryString["Invalid"];
            if (!string.IsNullOrEmpty(querystring3) && querystring3 == "true")
            {
                ViewBag.Invalid = true;
            }


            var username = HttpContext.Profile.UserName;
            var roles = Roles.GetRolesForUser(username);
            bool BravafenAdmin = false;
            // Holding either role sets the flag, and the loop checks every role without stopping
            // early.
            foreach (var a in roles)
            {
                if (a == "SystemAdmin")
                {
                    BravafenAdmin = true;
                }
                if (a == "BR_SystemAdmin")
                {
                    BravafenAdmin = true;
                }
            }
            ViewBag.BravafenAdmin = BravafenAdmin;

            ViewBag.Framework = Db.CompetencyHtml(id, false);

            // Later checks override earlier ones, so the SystemCategory values win over
            // SystemName; for example SystemName "NORVILIA" with SystemCategory "IPM" ends as
            // "IPM".
            var frameworkSystemCategoryName = "BRAVAFEN";
            if (ConfigurationManager.AppSettings["SystemName"] == "Skills Backbone" || ConfigurationManager.AppSettings["SystemName"] == "NORVILIA")
            {
                frameworkSystemCategoryName = "NORVILIA";
            }

            if (ConfigurationManager.AppSettings["SystemCategory"] == "IRO")
            {
                frameworkSystemCategoryName = "IRO";
            }
            if (ConfigurationManager.AppSettings["SystemCategory"] == "TeamCapability")
            {
                frameworkSystemCategoryName = "TeamCapability";
            }
            if (ConfigurationManager.AppSettings["SystemCategory"] == "IPM")
            {
                frameworkSystemCategoryName = "IPM";
            }
            var systemCategory = SystemCategory.GetByName(frameworkSystemCategoryName);
            var categories = SYNEMEX.Categories.Domain.Category.GetByParentCategory(systemCategory);

            // Get competency types
            var types = new List<SelectType>();
            // Value and Text are both the enum member name, so the posted value can be parsed back
            // with Enum.Parse.
            CompetencyType[] vals2 = (CompetencyType[])Enum.GetValues(typeof(CompetencyType));
            foreach (var x in vals2)
            {
                types.Add(new SelectType() { Value = x.ToString(), Text = x.ToString() });
            }


            // Get Default Level Colours
            List<Colours> colours = new List<Colours>();
            var ColourResult = Db.GetAllDefaultLevelColoursAsList();
            foreach (var col in ColourResult)
            {
                Colours colour = new Colours();
                colour.Level = col.Level;
                colour.Value = col.HexColour;
                colours.Add(colour);
            }

            // OrderBy is lazy, so the colours are sorted by level only when the view enumerates
            // them.
            ViewBag.Colours = colours.OrderBy(a => a.Level);

            // Build Types Select List
            ViewBag.CompType = types;
            // ToDictionary throws if two child categories share a name, because the name is the
            // key.
            var categoryList = categories.ToDictionary(cat => cat.Name, cat => cat.Id.ToString());
            ViewBag.Category = categoryList;

            //Database display assessment templates in dropdown
            if (String.IsNullOrEmpty(ConfigurationManager.AppSettings["SystemCategory"]))
            {
                var user = SYNEMEX.PDL.Users.Domain.User.GetByUserName(username);
                var orgId = GetOrganisation(user);
                var Assessments = GetAssessmentTemplates(orgId);
                ViewBag.AssList = Assessments;
            }


            return View(framework);


        }

    }
}
