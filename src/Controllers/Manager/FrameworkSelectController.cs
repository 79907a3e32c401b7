/*
 * Serves the framework management screen, where a framework being edited is shown beside a second
 * framework from which competencies can be copied. The GET Index checks access, stores a truncated
 * name on the edited framework and builds the framework dropdown. It picks the side framework,
 * renders both competency trees as HTML and caches the side framework's populated competency list
 * in Session["SelectedOldFramework"]. Save reads that cached list and hands it to
 * CompetencyContent.Save, rebuilding it when the session has none. Validate and GetColour answer
 * posts with plain strings, and the POST Index dispatches on the pressed button: reset, edit, or
 * re-show with another side framework.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using FrameworkManager.CompContent;
using FrameworkManager.Models;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using SYNEMEX.PDL.Organisations.Domain;
using SYNEMEX.PDL.Users.Domain;
using log4net;
using SYNEMEX.Database.DAO;
using SYNEMEX.PDL.EvidenceManager.Dao;
using SYNEMEX.PDL.FrameworkManager.Dao;

namespace FrameworkManager.Controllers.Manager
{
    [System.Web.Mvc.ValidateInput(false)]
    [Authorize]
    public class FrameworkSelectController : BaseController
    {
        /// <summary>
        /// Used only by the Reset branch of the POST Index, to delete evidence items and their
        /// responses.
        /// </summary>
        private readonly EvidenceManagerContext _em = new EvidenceManagerContext();

        public FrameworkSelectController()
        {
        }

        public FrameworkSelectController(SYNEMEXContext context, ILog logger, FrameworkManagerDao db) : base(context, logger, db)
        {
        }

        /// <summary>
        /// get Framework Template entities for a framework
        /// </summary>
        /// <param name="framework">framework id</param>
        /// <returns></returns>
        public IQueryable<FrameworkTemplate> CurrentFramework(Guid framework)
        {
            //in session list contains entities to avoid repetitive calls to the database

            if (Session["Fw" + framework] == null)
            {
                // The query object itself is cached under "Fw" plus the framework id, so later
                // calls in the same session reuse it; the GET Index clears this key for the
                // framework it shows, forcing a reload on the next call.
                var frameworks = Db.GetAllFrameworkTemplateObject(framework);
                Session["Fw" + framework] = frameworks;
                return frameworks;
            }
            // If something other than an IQueryable<FrameworkTemplate> is stored under the key,
            // the as-cast returns null.
            return Session["Fw" + framework] as IQueryable<FrameworkTemplate>;
        }

        // GET: /FrameworkSelect/

        /// <summary>
        /// Controller for competency framework management screens
        /// </summary>
        /// <param name="id">framework to manage</param>
        /// <param name="frId">framework to show beside it</param>
        /// <returns>the framework select view, or a redirect when the user has no access to the framework</returns>
        public ActionResult Index(Guid id, Guid? frId)
        {
            User user = GetUser();
            // A user without an Id is recorded as Guid.Empty.
            ViewBag.UserId = user.Id ?? System.Guid.Empty;
            // Drops any cached query for this framework so CurrentFramework reloads it from the
            // database.
            Session["Fw" + id] = null;
            // The user counts as an admin with either role; SystemAdmin is only checked when
            // BR_SystemAdmin is not held.
            bool bravafenAdmin = IsInRole((user.UserName), "BR_SystemAdmin");
            if (!bravafenAdmin)
            {
                bravafenAdmin = IsInRole((user.UserName), "SystemAdmin");
            }
            // Each flag is set only when the query value is exactly "true" (case-sensitive); any
            // other value leaves the ViewBag entry unset.
            string reset = Request.QueryString["reset"];
            if (!string.IsNullOrEmpty(reset))
            {
                if (reset == "true")
                {
                    ViewBag.Reset = true;
                }
            }
            string error = Request.QueryString["error"];
            if (!string.IsNullOrEmpty(error))
            {
                if (error == "true")
                {
                    ViewBag.Error = true;
                }
            }
            string activate = Request.QueryString["activate"];
            if (!string.IsNullOrEmpty(activate))
            {
                if (activate == "true")
                {
                    ViewBag.Activate = true;
                }
            }

            FrameworkTemplate findFrameworkDetail = Db.GetFrameworkTemplateById(id);
            Organisation userOrg = GetOrganisation(user);
            Guid orgId = findFrameworkDetail.Organisation;
            // Access is granted when the framework belongs to the user's organisation, the user is
            // an admin, or OrganisationIsAParent holds; a user organisation without an Id is
            // passed as Guid.Empty.
            if (orgId != userOrg.Id && !bravafenAdmin)
            {
                if (!OrganisationIsAParent(userOrg.Id.GetValueOrDefault(), orgId))
                {
                    //user doesnt have admin access to this framework
                    return RedirectToAction("Index", "Index");
                }
            }
            Guid? newFrameworkId = findFrameworkDetail.Id;
            string replName = findFrameworkDetail.Name.Replace("<", "&#60;");
            replName = replName.Replace(">", "&#62;");
            if (replName.Length > 75)
            {
                replName = replName.Substring(0, 74);
            }
            //at this time finaly truncate name to 50 and store for usage in places where browser title cannot be displayed
            string trunc = findFrameworkDetail.Name.Replace("<", "&#60;");
            trunc = trunc.Replace(">", "&#62;");
            if (trunc.Length > 50)
            {
                trunc = trunc.Substring(0, 50);
            }
            
            // The framework is re-read and its MetaLabel1 rewritten and saved on every view of
            // this page.
            var completeFramework = Db.GetFrameworkTemplateById(newFrameworkId.Value);
            completeFramework.MetaLabel1 = trunc;            
            Db.UpdateFrameworkTemplate(completeFramework, null);

            ViewBag.NewFrameworkId = newFrameworkId.Value;
            // Read once more after the update and passed to the view as its model.
            var getFrameworkDetail = Db.GetFrameworkTemplateById(newFrameworkId.Value);

            ViewBag.SelectedFramework = null;

            // May itself set ViewBag.SelectedFramework for non-admins with defaults; the branches
            // below overwrite it when they run.
            var listFramework = GetFrameworkTemplates(user, bravafenAdmin);

            var distinctFramework = new Dictionary<string, string>();
            // The dictionary keeps one entry per Id string, with the first name seen for that Id
            // winning, so templates added twice by GetFrameworkTemplates appear once.
            foreach (var item in listFramework.Distinct())
            {
                if (!distinctFramework.ContainsKey(item.Id.ToString()))
                {
                    distinctFramework.Add(item.Id.ToString(), item.Name);
                }
            }

            ViewBag.Frameworks = distinctFramework.OrderBy(d => d.Value).ToList();

            // Stays Guid.Empty when there is no frId, no organisation default and no framework in
            // the list, and is then passed on to CompetencyHtml and PopulateFramework.
            Guid firstFramework = Guid.Empty;

            if (frId.HasValue)
            {
                ViewBag.SelectedFramework = frId;
            }
            else
            {
                Organisation organisation = GetOrganisation(user);
                var hasDefault = false;
                // Id.Value requires the user's organisation to have an Id; with several defaults
                // the loop leaves the last one selected.
                var frameworks = Db.GetFrameworkDefaultAsList(organisation.Id.Value);
                foreach (var frameworkTemplate in frameworks)
                {
                    //set default framework
                    hasDefault = true;
                    ViewBag.SelectedFramework = frameworkTemplate.Id.ToString();
                    firstFramework = frameworkTemplate.Id.Value;
                }
                // The fallback takes the first dictionary entry, not the first entry of the
                // name-sorted list held in ViewBag.Frameworks.
                if (!hasDefault && distinctFramework.Any())
                {
                    //else set first found framework
                    ViewBag.SelectedFramework = distinctFramework.First().Key;
                    firstFramework = new Guid(distinctFramework.First().Key);
                }
            }
            ViewBag.OldFramework = frId.HasValue ? Db.CompetencyHtml(frId.Value, false) : Db.CompetencyHtml(firstFramework, false);

            // Renaming the element id keeps the two trees rendered on one page from sharing
            // id='tree'.
            ViewBag.NewFramework = Db.CompetencyHtml(newFrameworkId.Value, false).Replace("id='tree'", "id='tree2'");

            if (frId.HasValue)
            {
                // Aligns the cached list with the side framework actually shown when one was
                // requested.
                firstFramework = frId.GetValueOrDefault();
            }
            var listOld = PopulateFramework(firstFramework);
            // Read by Save, so a Save in the same session uses this list instead of rebuilding it.
            Session["SelectedOldFramework"] = listOld;
            return View(getFrameworkDetail);
        }

        /// <summary>
        /// Admins get every published template; others get published master templates, plus those
        /// published by their own organisation and its direct children only. The organisation's
        /// defaults are moved to the front, and Remove relies on FrameworkTemplate equality, so a
        /// default that is not equal to its listed copy appears twice.
        /// </summary>
        protected List<FrameworkTemplate> GetFrameworkTemplates(User user, bool bravafenAdmin)
        {
            List<FrameworkTemplate> frameworks = new List<FrameworkTemplate>();
            Organisation rootNode = GetOrganisation(user);
            if (bravafenAdmin)
            {
                frameworks = Db.GetFrameworkTemplatesByStatusAsList(FrameworkTemplate.FrameworkStatus.Published);
            }
            else
            {
                var frameworksMaster = Db.GetAllPublishedMasterFrameworkTemplatesAsList();
                frameworks.AddRange(frameworksMaster);
                if (rootNode != null)
                {
                    if (rootNode.Id != null)
                    {
                        frameworks.AddRange(Db.GetFrameworkTemplatesByPublishedOrganisationAsList(rootNode.Id.Value));
                    }
                    foreach (Organisation organisation in rootNode.Children)
                    {
                        if (organisation.Id != null)
                        {
                            frameworks.AddRange(Db.GetFrameworkTemplatesByPublishedOrganisationAsList(organisation.Id.Value));
                        }
                    }
                }
                if (rootNode != null)
                {
                    // An organisation without an Id is looked up as Guid.Empty.
                    var defFrameworkTemplates = Db.GetFrameworkDefaultAsList(rootNode.Id.GetValueOrDefault());
                    foreach (var frameworkTemplate in defFrameworkTemplates)
                    {
                        frameworks.Remove(frameworkTemplate);
                        frameworks.Insert(0, frameworkTemplate);
                        ViewBag.SelectedFramework = frameworkTemplate.Id;
                    }
                }
            }
            return frameworks;
        }

        /// <summary>
        /// Validate copied nodes location in tree
        /// </summary>
        /// <returns>bool true to send data to method, false send error message</returns>
        [System.Web.Mvc.HttpPost]
        public string Validate(string compId, string id, string parentId, bool competency)
        {
            string response = "true";
            var selectedCompetency = new Competency();
            // With no parent the node goes to the root, so the last competency whose parent is the
            // given id is taken as the target; otherwise the parent competency itself is.
            if (string.IsNullOrEmpty(parentId))
            {
                //root node
                var list = Db.GetCompetenciesByParentIdAsList(new Guid(id));
                foreach (Competency competency1 in list)
                {
                    selectedCompetency = competency1;
                }
            }
            else
            {
                //all other nodes
                selectedCompetency = Db.GetCompetencyById(new Guid(parentId));
            }
            // The checks run only when a target competency with an Id was found; otherwise the
            // answer stays "true".
            if (selectedCompetency.Id != null)
            {
                var competencies = Db.GetCompetenciesByParentIdAsList(selectedCompetency.Id.Value);
                var checkCompetencyChildren = false;
                var checkCategoryChildren = false;
                // Flags whether the target already has category children (Category set),
                // competency children (Category null), or both.
                foreach (Competency child in competencies)
                {
                    if (child.Category != null)
                    {
                        checkCategoryChildren = true;
                    }
                    if (child.Category == null)
                    {
                        checkCompetencyChildren = true;
                    }
                }

                // A parent's children must be of one kind: for example, a target with one category
                // child refuses a competency (competency = true) with "false", and a target with
                // competency children refuses a category.
                if (checkCategoryChildren)
                {
                    if (competency)
                    {
                        //cannot copy competency to category parent
                        response = "false";
                    }
                }
                if (!competency)
                {
                    if (checkCompetencyChildren)
                    {
                        //cannot copy category to competency parent
                        response = "false";
                    }
                }
            }
            return response;
        }

        [System.Web.Mvc.HttpPost]
        [System.Web.Mvc.ValidateAntiForgeryToken]
        public ActionResult Save(string compId, string id, string parentId)
        {
            // new Guid throws FormatException when id is not a Guid string.
            if (!HasAccess(Db.GetFrameworkTemplateById(new Guid(id))))
            {
                //user doesnt have admin access to this framework
                return RedirectToAction("Index", "Index");
            }
            List<FrameworkCompetencies> listOld;
            // The list cached by the GET Index is preferred; if the session holds none, it is
            // rebuilt from the framework of the competency being copied.
            if (Session["SelectedOldFramework"] != null)
            {
                listOld = Session["SelectedOldFramework"] as List<FrameworkCompetencies>;
            }
            else
            {
                var parentCompetency = Db.GetCompetencyById(new Guid(compId));
                listOld = PopulateFramework(parentCompetency.Framework);
            }
            // The string returned by CompetencyContent.Save is sent back unchanged as the response
            // body.
            var response = CompetencyContent.Save(compId, id, parentId, listOld);
            ViewBag.NewFramework = Db.CompetencyHtml(new Guid(id), false).Replace("id='tree'", "id='tree2'");
            return Content(response);
        }

        [System.Web.Mvc.HttpPost]
        public string GetColour(string compId)
        {
            // Returns an empty string when the competency has no category, the category is
            // Guid.Empty, or no catalogue matches; with several catalogues the last one's
            // HexColour wins.
            string colour = "";
            Competency competency1 = Db.GetCompetencyById(new Guid(compId));
            var category = competency1.Category;
            if (category != null)
            {
                if (category != null && category != Guid.Empty)
                {
                    var catalogues = Db.GetCompetencyCatalogueByCategoryAsList(category.Value);
                    foreach (CompetencyCatalogue competencyCatalogue in catalogues)
                    {
                        colour = competencyCatalogue.HexColour;
                    }
                }
            }
            return colour;
        }

        /// <summary>
        /// after reset tree refresh browser to refresh page to account for any updates made in copying reused competencies
        /// on redirect to index these external ids should be refreshed
        /// </summary>
        /// <param name="collection">form collection</param>
        /// <param name="id">form collection</param>
        /// <returns>redirect to index</returns>
        [System.Web.Mvc.ValidateInput(false)]
        [System.Web.Mvc.HttpPost]
        [System.Web.Mvc.ValidateAntiForgeryToken]
        public ActionResult Index(FormCollection collection, Guid id)
        {
            // Request.Params also covers query string, cookies and server variables, not just the
            // posted form.
            var act = Request.Params["btn1"];
            var newFramework = collection["newFrameworkId"];
            var updFramework = Db.GetFrameworkTemplateById(new Guid(newFramework));
            if (!HasAccess(updFramework))
            {
                //user doesnt have admin access to this framework
                return RedirectToAction("Index", "Index");
            }
            // Reset deletes every competency of the framework whose ParentId is not the framework
            // id itself, so nodes attached directly to the framework are kept, and it then deletes
            // the framework's evidence.
            if (act == "Reset")
            {
                //clean up all competencies that have been traversed and modified
                var crudCompetencies = Db.GetCompetenciesByFrameworkAsList(new Guid(newFramework));
                foreach (Competency competency1 in crudCompetencies)
                {
                    var parent = competency1.ParentId;
                    if (parent != new Guid(newFramework))
                    {
                        //copy out all competencies that are local copy export changed or copied new
                        Db.DeleteCompetency(competency1);
                    }
                }
                //delete all users evidence items
                var evidenceItems = _em.GetAllEvidenceItemsBySecondaryObjectId(new Guid(newFramework), true).ToList();
                // Each item's responses are deleted before the item itself.
                foreach (var evidenceItem in evidenceItems.ToList())
                {
                    if (evidenceItem.Id != null)
                    {
                        //find evidence response
                        var evidenceResponses = _em.GetAllEvidenceResponsesByEvidenceItemId(evidenceItem.Id.Value).ToList();
                        //delete evidence response
                        foreach (var evidenceResponse in evidenceResponses)
                        {
                            _em.DeleteEvidenceResponse(evidenceResponse);
                        }
                    }
                    //delete all evidence items
                    _em.DeleteEvidenceItem(evidenceItem);
                }
                // reset=true makes the GET Index set ViewBag.Reset for the view.
                return RedirectToAction("Index", "FrameworkSelect", new {activate = "false", reset = "true", id = id});
            }

            if (act == "Edit competencies")
            {
                return RedirectToAction("Index", "Competency", new { id = updFramework.Id });
            }
            //go to framework select on select and show a framework of choice
            var selFramework = collection["Framework"];
            // With no Framework field, frId is null and the GET Index falls back to the
            // organisation default or the first listed framework.
            if (selFramework != null)
            {
                return RedirectToAction("Index", "FrameworkSelect",
                    new {reset = "false", activate = "false", id = id, frId = selFramework});
            }
            return RedirectToAction("Index", "FrameworkSelect",
                new {reset = "false", activate = "false", id = id, frId = selFramework});
        }
    }
}
