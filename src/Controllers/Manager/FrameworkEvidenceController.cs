/*
 * Serves a page for choosing which evidence types a framework template's competency accepts, and
 * whether they are mandatory. The GET action loads the template by id and uses its status and the
 * user's roles to decide if the form is read-only. It then fills ViewBag with the evidence type
 * options and the current mandatory setting. The POST action repeats that lock check, deactivates
 * the competency's existing evidence items and saves one new item per checked type, then redirects
 * back to GET with updated and error flags in the query string. EvidenceItems returns the stored
 * types as one comma-separated string.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using SYNEMEX.Database.DAO;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using SYNEMEX.PDL.EvidenceManager.Dao;
using SYNEMEX.PDL.EvidenceManager.Domain;
using SYNEMEX.PDL.FrameworkManager.Dao;
using SYNEMEX.PDL.Users.Domain;
using log4net;

#endregion

namespace FrameworkManager.Controllers.Manager
{
    [Authorize]
    [ValidateInput(false)]
    public class FrameworkEvidenceController : BaseController
    {
        /// <summary>
        /// Evidence store, created in both constructors rather than passed in; every evidence read
        /// and write in this controller goes through it.
        /// </summary>
        private readonly EvidenceManagerContext _em;

        public FrameworkEvidenceController()
        {
            _em = new EvidenceManagerContext();
        }

        public FrameworkEvidenceController(SYNEMEXContext context, ILog logger, FrameworkManagerDao db)
            : base(context, logger, db)
        {
            _em = new EvidenceManagerContext();
        }

        public ActionResult Index(Guid id)
        {

            ViewBag.Updated = false;
            ViewBag.Error = false;
            ViewBag.Id = id;
            var username = HttpContext.Profile.UserName;
            var roles = Roles.GetRolesForUser(username);

            // A user counts as admin if any role is SystemAdmin or BR_SystemAdmin; once set, the
            // flag is never cleared by later roles.
            var isAdmin = false;
            foreach (var role in roles)
            {
                if (role == "SystemAdmin") isAdmin = true;
                if (role == "BR_SystemAdmin") isAdmin = true;
            }

            var framework = Db.GetFrameworkTemplateById(id);
            if (framework == null)
                return RedirectToAction("Index", "Index");
            // Any status other than Draft locks the page, unless the user holds
            // the SystemAdmin or BR_SystemAdmin role.
            var disabled = framework.Status != FrameworkTemplate.FrameworkStatus.Draft && !isAdmin;
            ViewBag.Disabled = disabled;

            // The POST action redirects here with updated and error set to "true" or "false"; only
            // the exact string "true" turns a flag on, and anything else keeps the defaults set
            // above.
            var updated = Request.QueryString["updated"];
            if (!string.IsNullOrEmpty(updated))
            {
                if (updated == "true")
                    ViewBag.Updated = true;
            }

            var error = Request.QueryString["error"];
            if (!string.IsNullOrEmpty(error))
            {
                if (error == "true")
                    ViewBag.Error = true;
            }

            var values = Enum.GetValues(typeof (EvidenceItem.EvidenceObjectType));
            // Maps each EvidenceObjectType value to its name, so every enum member becomes an
            // option in the view without changes here.
            var ev = Enumerable.Cast<EvidenceItem.EvidenceObjectType>(values).ToDictionary(val => val, val => val.ToString());

            ViewBag.Ev = ev;

            var manOptions = new Dictionary<string, string> {{"0", "Non-Mandatory"},{"1", "Mandatory"}};

            ViewBag.Mandatory = "0";
            ViewBag.Options = manOptions;

            var competencies = Db.GetCompetenciesByParentIdAsList(id);

            if (competencies.Count > 0)
            {
                foreach (var competency in competencies)
                {
                    if (competency.Id != null)
                    {
                        var evidenceItems =
                            _em.GetAllEvidenceItemsByPrimaryObjectId(competency.Id.Value, true)
                                .ToList();
                        // Every competency under the template is checked; if any has a mandatory
                        // item, the dropdown starts on Mandatory and CompId ends as the Id of the
                        // last such competency.
                        if(evidenceItems.Any(evidenceItem => evidenceItem.Mandatory == true))
                        {
                            ViewBag.Mandatory = "1";
                            ViewBag.CompId = competency.Id;
                        }
                    }
                }
            }
            return View(framework);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [ValidateInput(false)]
        public ActionResult Index(FormCollection collection, Guid id, List<string> deCb)
        {
            var framework = Db.GetFrameworkTemplateById(id);
            if (framework == null)
                return RedirectToAction("Index", "Index");

            var username = HttpContext.Profile.UserName;
            var roles = Roles.GetRolesForUser(username);

            var isAdmin = false;
            foreach (var role in roles)
            {
                if (role == "SystemAdmin") isAdmin = true;
                if (role == "BR_SystemAdmin") isAdmin = true;
            }

            // The lock is checked again on post, so submitting the form directly for a locked,
            // non-admin template only yields the error redirect.
            var disabled = framework.Status != FrameworkTemplate.FrameworkStatus.Draft && !isAdmin;
            if (disabled)
                return RedirectToAction("Index", "FrameworkEvidence", new {updated = "false", error = "true", id = id});

            Guid? cid = null;
            var competencies = Db.GetCompetenciesByParentIdAsList(id);
            // ddMandatory carries "0" or "1" from the options built in GET; a missing field
            // converts to 0, a non-numeric value throws FormatException, and any nonzero number
            // becomes true in Convert.ToBoolean below.
            var mand = Convert.ToInt32(collection.Get("ddMandatory"));
            if (competencies.Count > 0)
            {
                // After this loop cid is the Id of the last competency, in list order, that has
                // one; with none, the post ends in the error redirect.
                foreach (var competency in competencies)
                {
                    if (competency.Id != null)
                        cid = competency.Id.Value;
                }
            }

            if (cid != null)
            {

                var evs = _em.GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId(cid.Value, id, true).ToList();

                // Existing items for this competency and template are switched off rather than
                // deleted, so the checked set below replaces the previous selection.
                if (evs.Count > 0)
                {
                    foreach (var evidenceItem in evs)
                    {
                        evidenceItem.Active = false;
                        _em.UpdateEvidenceItem(evidenceItem);
                    }
                }

                if (deCb != null)
                {
                    foreach (var ep in deCb)
                    {
                        // Each checkbox value goes through Enum.Parse, which throws on a string
                        // matching no member name or number; deactivations and items already saved
                        // in this loop stay written. All new items share the one Mandatory flag.
                        var ei = new EvidenceItem
                            {
                                Active = true,
                                EvidenceType = (EvidenceItem.EvidenceObjectType) Enum.Parse(typeof (EvidenceItem.EvidenceObjectType), ep),
                                PrimaryObjectId = cid.Value,
                                SecondaryObjectId = id,
                                Mandatory = Convert.ToBoolean(mand),
                                Updated = DateTime.UtcNow
                            };

                        _em.SaveEvidenceItem(ei);
                    }
                }
            }
            else
                return RedirectToAction("Index", "FrameworkEvidence", new {updated = "false", error = "true", id = id});

            return RedirectToAction("Index", "FrameworkEvidence", new {updated = "true", error = "false", id = id});
        }

        [HttpPost]
        public string EvidenceItems(string frameworkId)
        {
            var eType = "";
            // new Guid throws if frameworkId is null or not a valid GUID string.
            var competencies = Db.GetCompetenciesByParentIdAsList(new Guid(frameworkId));
            Guid? cid = null;
            if (competencies.Count > 0)
            {
                foreach (var competency in competencies)
                {
                    if (competency.Id != null)
                        cid = competency.Id.Value;
                }
            }

            if (cid != null)
            {

                var evs = _em.GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId(cid.Value, new Guid(frameworkId), true).ToList();

                foreach (var evidenceItem in evs)
                {
                    // Joins type names with commas, so two items give "First,Second"; with no
                    // competency Id or no items the result stays the empty string.
                    if(string.IsNullOrEmpty(eType))
                        eType = evidenceItem.EvidenceType.ToString();
                    else
                        eType = eType + ","+ evidenceItem.EvidenceType;
                }
            }

            return eType;
        }
    }
}
