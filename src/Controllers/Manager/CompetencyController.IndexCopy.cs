/*
 * Prepares and shows the framework competency editing page for one framework template. The
 * template is looked up by id, and the user is sent to the Index page when none exists. Otherwise
 * the ViewBag is filled with dropdown data: evidence types, mandatory options, the level range and
 * its values, competency types and default level colours. It also gets status flags read from the
 * query string, an admin flag from the user's roles, the framework's rendered HTML, and the
 * categories under a system category chosen from app settings. The template is then passed as the
 * model to the "Index" view.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using FrameworkManager.Models;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using SYNEMEX.Categories.Domain;
using SYNEMEX.PDL.EvidenceManager.Domain;
using SYNEMEX.PDL.FrameworkManager.Dao;
using SYNEMEX.PDL.Organisations.Domain;
using SYNEMEX.PDL.Users.Domain;
using SYNEMEX.PDL.Versioning.Domain;
using Category = SYNEMEX.Categories.Domain.Category;
using CompetencyType = SYNEMEX.Database.DAO.Components.FrameworkManager.Models.Competency.CompetencyType;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Drawing.Text;
using System.Globalization;
using Organisation = SYNEMEX.PDL.Organisations.Domain.Organisation;
using Task = SYNEMEX.PDL.Versioning.Domain.Task;

namespace FrameworkManager.Controllers.Manager
{
    public partial class CompetencyController : BaseController
    {
        public ActionResult IndexCopy(Guid id)
        {
            var template = Db.GetFrameworkTemplateById(id);
            // The session entry keyed "Fw" plus the id is cleared before the null check, so it is
            // also cleared when the request is redirected.
            Session["Fw" + id] = null;
            if (template == null)
            {
                return RedirectToAction("Index", "Index");
            }

            var types = Enum.GetValues(typeof(EvidenceItem.EvidenceObjectType));
            ViewBag.Ev = types.Cast<EvidenceItem.EvidenceObjectType>()
                .ToDictionary(val => val, val => val.ToString());

            var options = new Dictionary<string, string>
            {
                {"0", "Non-Mandatory"},
                {"1", "Mandatory"}
            };

            ViewBag.Mandatory = "0";
            ViewBag.Options = options;
            ViewBag.FrameworkType = template.Type;
            // A null MinLevel defaults to 1 and a null MaxLevel to 4. With those values,
            // LevelSingle becomes "1" to "4" and Levels becomes {1:1, 2:2, 3:3, 4:4}. If min is
            // greater than max, both lists stay empty.
            var min = template.MinLevel ?? 1;
            var max = template.MaxLevel ?? 4;
            ViewBag.Min = min;
            ViewBag.Max = max;
            ViewBag.Id = id;
            // FrameworkId is only set when the template has an Id value, so the view must cope
            // with it being absent.
            if (template.Id != null) ViewBag.FrameworkId = template.Id.Value;


            var levels = new List<string>();
            for (var i = min; i <= max; i = i + 1)
            {
                // Invariant culture keeps the level strings free of culture-specific formatting.
                levels.Add(i.ToString(CultureInfo.InvariantCulture));
            }

            var levelOptions = new Dictionary<int, int>();
            for (var i = min; i <= max; i = i + 1)
            {
                levelOptions.Add(i, i);
            }

            ViewBag.Levels = levelOptions;
            ViewBag.LevelSingle = levels.ToArray();
            // Each flag starts false and becomes true only when its query value is exactly "true",
            // compared case-sensitively. For example, "?edit=True" leaves Updated false. The query
            // key "edit" drives Updated.
            ViewBag.Success = false;
            ViewBag.Updated = false;
            ViewBag.Invalid = false;
            ViewBag.ThresholdError = false;

            var therror = Request.QueryString["showError"];
            if (!string.IsNullOrEmpty(therror))
            {
                if (therror == "true")
                {
                    ViewBag.ThresholdError = true;
                }
            }

            var success = Request.QueryString["Success"];
            if (!string.IsNullOrEmpty(success))
            {
                if (success == "true")
                {
                    ViewBag.Success = true;
                }
            }

            var updated = Request.QueryString["edit"];
            if (!string.IsNullOrEmpty(updated))
            {
                if (updated == "true")
                {
                    ViewBag.Updated = true;
                }
            }

            var invalid = Request.QueryString["Invalid"];
            if (!string.IsNullOrEmpty(invalid))
            {
                if (invalid == "true")
                {
                    ViewBag.Invalid = true;
                }
            }

            var userName = HttpContext.Profile.UserName;
            var roles = Roles.GetRolesForUser(userName);
            var bravafenAdmin = false;
            // Every role is checked, and the flag is set when the user has "SystemAdmin" or
            // "BR_SystemAdmin". Both names are compared case-sensitively.
            foreach (var t in roles)
            {
                if (t == "SystemAdmin")
                {
                    bravafenAdmin = true;
                }

                if (t == "BR_SystemAdmin")
                {
                    bravafenAdmin = true;
                }
            }

            ViewBag.BravafenAdmin = bravafenAdmin;

            ViewBag.Framework = Db.CompetencyHtml(id, false);

            // The later checks take priority. A SystemCategory of "IPM" or "IRO" overrides the
            // result of the SystemName check, and "IPM" is tested last. For example, SystemName
            // "NORVILIA" together with SystemCategory "IPM" gives "IPM".
            var systemName = "BRAVAFEN";

            if (ConfigurationManager.AppSettings["SystemName"] == "Skills Backbone" || ConfigurationManager.AppSettings["SystemName"] == "NORVILIA")
            {
                systemName = "NORVILIA";
            }

            if (ConfigurationManager.AppSettings["SystemCategory"] == "IRO")
            {
                systemName = "IRO";
            }

            if (ConfigurationManager.AppSettings["SystemCategory"] == "IPM")
            {
                systemName = "IPM";
            }

            var systemCategory = SystemCategory.GetByName(systemName);
            var cats = Category.GetByParentCategory(systemCategory);
            // ToDictionary throws an ArgumentException if two child categories share a name. Ids
            // are sent to the view as strings.
            var categories = cats.ToDictionary(cat => cat.Name, cat => cat.Id.ToString());
            ViewBag.Category = categories;

            var compTypes = new List<SelectType>();
            // Each competency type option uses the enum member name as both its value and its
            // text.
            foreach (CompetencyType val in Enum.GetValues(typeof(CompetencyType)))
            {
                compTypes.Add(new SelectType()
                {
                    Value = val.ToString(),
                    Text = val.ToString()
                });
            }

            ViewBag.CompType = compTypes;

            var colours = new List<Colours>();
            foreach (var levelColour in Db.GetAllDefaultLevelColoursAsList())
            {
                colours.Add(new Colours() { Level = levelColour.Level, Value = levelColour.HexColour });
            }
            // OrderBy is deferred, so the view gets a lazy sequence sorted by ascending level
            // rather than a list.
            ViewBag.Colours = colours.OrderBy(a => a.Level);

            // The shared "Index" view is named explicitly, because the default view for this
            // action would be "IndexCopy".
            return View("Index", template);
        }
    }
}
