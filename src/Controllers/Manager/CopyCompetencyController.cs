/*
 * Copies competencies from an old framework template into a new one, one subtree at a time, and
 * manages the copy screen. The GET Index renders both competency trees side by side, and Validate
 * and Save then answer per-item requests that check and copy a competency under a chosen parent.
 * Save copies the competency's criteria, level texts, evidence items, target and thresholds, then
 * calls itself for each child so the whole subtree is reproduced. The POST Index handles the
 * screen's buttons: it can strip copied competencies out of the new framework, delete the new
 * framework, or move on to the next step. CurrentFramework caches framework templates in Session
 * so repeated lookups reuse one loaded object.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using SYNEMEX.PDL.EvidenceManager.Dao;
using SYNEMEX.PDL.EvidenceManager.Domain;
using SYNEMEX.PDL.FrameworkManager.Dao;
using SYNEMEX.PDL.FrameworkManager.Domain;
using FrameworkManager.Models;
using SYNEMEX.Database.DAO;
using log4net;
using System.Web.Security;
using System.Data.SqlClient;

namespace FrameworkManager.Controllers.Manager
{
    /// <summary>
    /// Request validation is off for every action here, so posted values containing markup are
    /// accepted rather than rejected.
    /// </summary>
    [ValidateInput(false)]
    [Authorize]
    public class CopyCompetencyController : BaseController
    {
        /// <summary>
        /// Evidence items live in a separate context, used only by Save; a new instance is created
        /// with each controller.
        /// </summary>
        private readonly EvidenceManagerContext _em = new EvidenceManagerContext();
        public CopyCompetencyController()
        {

        }
        public CopyCompetencyController(SYNEMEXContext context, ILog logger, FrameworkManagerDao db) : base(context, logger, db)
        {

        }

        /// <summary>
        /// Per-session cache keyed by "Fw" plus the Guid's string form; the first call loads and
        /// stores the template query, and later calls return the stored object cast back to
        /// IQueryable, which yields null if something else was stored under that key.
        /// </summary>
        public IQueryable<FrameworkTemplate> CurrentFramework(Guid framework)
        {
            if (Session["Fw" + framework] == null)
            {
                var Fw = Db.GetAllFrameworkTemplateObject(framework);
                Session["Fw" + framework] = Fw;
                return Fw;
            }
            return Session["Fw" + framework] as IQueryable<FrameworkTemplate>;
        }

        //
        // GET: /CopyCompetency/
        public ActionResult Index()
        {
            // Only the exact value "true" sets the flag; any other value, or no value, leaves
            // ViewBag.Reset unset.
            var reset = Request.QueryString["reset"];
            if (!string.IsNullOrEmpty(reset) && reset == "true")
            {
                ViewBag.Reset = true;
            }
            var error = Request.QueryString["error"];
            if (!string.IsNullOrEmpty(error) && error == "true")
            {
                ViewBag.Error = true;
            }
            var oldFramework = Request.QueryString["oldFramework"];
            var newFramework = Request.QueryString["newid"];
            // Both ids are required; missing either one sends the user back to the start page,
            // while a present but malformed id makes the Guid constructor throw FormatException.
            if (string.IsNullOrEmpty(oldFramework) || string.IsNullOrEmpty(newFramework))
            {
                return RedirectToAction("Index", "Index");
            }
            var oldFwId = new Guid(oldFramework);
            var newFwId = new Guid(newFramework);

            var framework = Db.GetFrameworkTemplateById(newFwId);
            ViewBag.OldFramework = Db.CompetencyHtml(oldFwId, false);
            // Both trees are rendered on one page, so the second tree's element id is renamed to
            // keep the two ids distinct.
            ViewBag.NewFramework = Db.CompetencyHtml(newFwId, false).Replace("id='tree'", "id='tree2'");
            return View(framework);
        }

        //
        // POST: /CopyCompetency/

        [HttpPost]
        [ValidateAntiForgeryToken]
        [ValidateInput(false)]
        public ActionResult Index(FormCollection collection, Guid id)
        {
            // The value of the submitted button picks the branch below; only "Reset", "Cancel" and
            // "Save" have their own handling.
            var button = Request.Params["btn1"];

            if (button == "Reset")
            {
                // Reset keeps competencies whose ParentId is the framework id itself and deletes
                // every other one together with its descendants.
                var comps = Db.GetCompetenciesByFrameworkAsList(id).ToList();
                foreach (var comp in comps)
                {
                    if (comp.ParentId != id)
                    {
                        if (comp.Id != null)
                        {
                            var children = Db.GetCompetenciesByParentIdAsList(comp.Id.Value).ToList();
                            foreach (var child in children)
                            {
                                DeleteComp(child);
                            }
                        }
                        Db.DeleteCompetency(comp);
                    }
                }
                // Reloads the copy screen with error=true, keeping the old framework id from the
                // current query string and the new one as newid.
                return RedirectToAction("Index", "CopyCompetency", new { reset = "false", error = "true", id = id, oldFramework = Request.QueryString["oldFramework"], newid = id });
            }
            else
            {
                if (button == "Cancel")
                {
                    // Cancel discards the new framework template entirely and returns to the start
                    // page with reset=true.
                    var fw = Db.GetFrameworkTemplateById(id);
                    Db.DeleteFrameworkTemplate(fw);
                    return RedirectToAction("Index", "Index", new { reset = "true" });
                }
                else
                {
                    if (button == "Save")
                    {
                        // Save stores nothing here; it only redirects with the new framework id.
                        return RedirectToAction("IndexCopy", "Competency", new { id = id });
                    }
                    else
                    {
                        // Any other button value gives the same redirect as Reset but deletes
                        // nothing.
                        return RedirectToAction("Index", "CopyCompetency", new { reset = "false", error = "true", id = id, oldFramework = Request.QueryString["oldFramework"], newid = id });
                    }

                }
            }
        }

        /// <summary>
        /// Returns "true" or "false" as text, telling whether a competency (competency=true) or an
        /// item without that flag may be placed under the given parent.
        /// </summary>
        [HttpPost]
        public string Validate(string compId, string id, string parentId, bool competency)
        {
            var result = "true";
            var parentComp = new Competency();
            // With no parentId, the parent becomes the last competency returned for the framework
            // id; if none is returned, parentComp stays a fresh Competency, and when its Id is
            // null no check runs and the result stays "true".
            if (string.IsNullOrEmpty(parentId))
            {
                    var comp = Db.GetCompetenciesByParentId(new Guid(id));
                    foreach (var c in comp)
                    {
                        parentComp = c;
                    }
            }
            else
            {
                parentComp = Db.GetCompetencyById(new Guid(parentId));
            }
            if (parentComp.Id != null)
            {
                var childComps = Db.GetCompetenciesByParentId(parentComp.Id.Value);
                var hasCategory = false;
                var noCategory = false;
                // Example: if the parent's children are one with a Category and one without, both
                // flags are set and the result is "false" whichever kind is being placed.
                foreach (var childComp in childComps)
                {
                    if (childComp.Category != null)
                        hasCategory = true;
                    if (childComp.Category == null)
                        noCategory = true;
                }
                if (hasCategory)
                {
                    if (competency)
                    {
                       result = "false";
                    }
                }
                if (!competency)
                {
                    if (noCategory)
                    {
                        result = "false";
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Depth-first removal: each node's descendants are deleted before the node itself.
        /// </summary>
        public void DeleteComp(Competency comp)
        {
            if (comp.Id != null)
            {
                var children = Db.GetCompetenciesByParentIdAsList(comp.Id.Value);
                foreach (var child in children)
                {
                    DeleteComp(child);
                }
            }
            Db.DeleteCompetency(comp);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public string Save(string compId, string id, string parentId)
        {
            // Copies the competency compId into framework id under parentId; with no parentId, the
            // last competency returned for the framework id is used as the parent, as in Validate.
            var parentComp = new Competency();
            var comp = Db.GetCompetencyById(new Guid(compId));
            if (string.IsNullOrEmpty(parentId))
            {
                    var compParent = Db.GetCompetenciesByParentIdAsList(new Guid(id));
                    foreach (var p in compParent)
                    {
                        parentComp = p;
                    }
            }
            else
            {
                parentComp = Db.GetCompetencyById(new Guid(parentId));
            }
            {
                //Create Competency
                var newComp = new Competency()
                {
                    Name = comp.Name,
                    Description = comp.Description,
                    Framework = new Guid(id),
                    Category = comp.Category,
                    ParentId = parentComp.Id,
                    RelationshipId = comp.RelationshipId ?? comp.Id,
                    Url = comp.Url,
                    AssessmentId = comp.AssessmentId,
                    CompType = comp.CompType
                };
                // The saved competency's Id is what every copied criterion, evidence item, target
                // and threshold below is attached to.
                var newCompCreated = Db.SaveCompetency(newComp);

                //Save New Assessment Criteria
                var assessmentCriterias = Db.GetAssessmentCriteriaByCompetencyAsList(comp);
                // Assessment criteria are copied level for level, keeping their text and colour,
                // with a fresh Updated time.
                foreach (var criteria in assessmentCriterias)
                {

                    if (newCompCreated.Id != null)
                    {
                        //Save New Assessment Criteria
                        var ass = new AssessmentCriteria
                        {
                            CompetencyId = newCompCreated.Id.Value,
                            Level = criteria.Level,
                            Text = criteria.Text,
                            Updated = DateTime.UtcNow,
                            AssessmentTemplateId = null,
                            HexColour = criteria.HexColour
                        };
                        Db.SaveAssessmentCriteria(ass);
                    }
                }
                //Add level text for each level without its own, using the inherited text or the defaults
                var framework = Db.GetFrameworkTemplateById(comp.Framework);
                // Unset level bounds fall back to 0 and 4; the loop is inclusive, so with both
                // unset it visits the five levels 0, 1, 2, 3 and 4.
                var from = framework.MinLevel ?? 0;
                var to = framework.MaxLevel ?? 4;
                var fw = CurrentFramework(framework.Id.Value);
                for (var i = from; i <= to; i++)
                {
                    // Level text is looked up for the source competency in the source framework;
                    // when it is empty, the last default text stored for that level is used
                    // instead.
                    var text = FrameworkContent.LevelText(framework.Id.ToString(), i, comp.Id.ToString(), "No", fw);
                    if (string.IsNullOrEmpty(text))
                    {
                        var assessments = Db.GetFrameworkDefaultByLevel(i);
                        foreach (var assessment in assessments)
                        {
                            text = assessment.Text;
                        }
                    }
                    // A text is added only when no copied criterion at that level already has
                    // text, so a level never gets a second text; the "|||overide" marker is
                    // stripped before saving.
                    if (!string.IsNullOrEmpty(text) && !assessmentCriterias.Any(a => a.Level == i && !string.IsNullOrEmpty(a.Text)))
                    {
                        if (newCompCreated.Id != null)
                        {
                            //Save New Assessment Criteria
                            var assessmentCriteria = new AssessmentCriteria
                            {
                                CompetencyId = newCompCreated.Id.Value,
                                Level = i,
                                Text = text.Replace("|||overide", ""),
                                Updated = DateTime.UtcNow,
                                AssessmentTemplateId = null
                            };
                            Db.SaveAssessmentCriteria(assessmentCriteria);
                        }
                    }
                }
                //Save New Evidence Items
                if (comp.Id != null)
                {
                    // Evidence items are read for the source competency within its own framework
                    // and recreated against the new competency and the new framework id.
                    var evidenceItems = _em.GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId(comp.Id.Value, comp.Framework, true).ToList();
                    foreach (var evidenceItem in evidenceItems)
                    {

                        if (newCompCreated.Id != null)
                        {
                            var newEItem = new EvidenceItem()
                            {
                                PrimaryObjectId = newCompCreated.Id.Value,
                                SecondaryObjectId = new Guid(id),
                                EvidenceType = evidenceItem.EvidenceType,
                                Active = evidenceItem.Active,
                                Mandatory = evidenceItem.Mandatory,
                                Updated = DateTime.UtcNow
                            };
                            _em.SaveEvidenceItem(newEItem);
                        }
                    }
                }
                //Save New Target Criteria
                var fwTarg = CurrentFramework(comp.Framework);
                // The target value is converted to an integer; a null value gives 0, while a
                // non-numeric string makes Convert.ToInt32 throw FormatException.
                var target = FrameworkContent.Target(comp.Id.ToString(), fwTarg);
                var targetCriteria = new TargetCriteria()
                {
                    CompetencyId = newCompCreated.Id.Value,
                    Target = Convert.ToInt32(target),
                    ObjectId = new Guid(id),
                    Updated = DateTime.UtcNow
                };
                Db.SaveTargetCriteria(targetCriteria);
                //Save New Thresholds
                var thresholds = Db.GetThresholdByCompetencyAsList(comp);
                // Only the High and Low bounds are carried over to the new competency's
                // thresholds.
                foreach (var threshold in thresholds)
                {
                    if (newCompCreated.Id != null)
                    {
                        var newThreshold = new Threshold
                        {
                            CompetencyId = newCompCreated.Id.Value,
                            High = threshold.High,
                            Low = threshold.Low
                        };
                        Db.SaveThreshold(newThreshold);
                    }
                }
                //Save Child Competency 
                if (comp.Id != null)
                {
                    // Each child is copied by a recursive Save call that passes the new
                    // competency's id as parentId, so the copied subtree keeps the source's shape.
                    var children = Db.GetCompetenciesByParentIdAsList(comp.Id.Value);
                    foreach (var child in children)
                    {
                        Save(child.Id.ToString(), id, newComp.Id.ToString());
                    }
                }
                ViewBag.NewFramework = Db.CompetencyHtml(new Guid(id), false).Replace("id='tree'", "id='tree2'");
                // The new competency's id is returned as text to the caller.
                return newComp.Id.ToString();
            }
        }
    }
}
