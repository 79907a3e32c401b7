/*
 * Lets a signed-in user pick a framework for a self-assessment template and build and launch their
 * own individual framework from it. The GET Index creates that framework the first time a template
 * has none and renders two competency trees: a chosen published master framework and the user's
 * own. Save and Validate are posted per competency while the user edits the tree. GetColour is
 * posted per competency to look up its catalogue colour. The POST Index reads the submitted button
 * and resets, edits, discards or activates the framework. Loaded frameworks are cached in the
 * session under "Fw" and "Framework-" keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using SYNEMEX.Database.DAO;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using SYNEMEX.PDL.Users.Domain;
using System.Configuration;
using SYNEMEX.PDL.CompetencyAssessment.Dao;
using SYNEMEX.PDL.CompetencyAssessment.Domain;
using SYNEMEX.PDL.EvidenceManager.Domain;
using SYNEMEX.PDL.EvidenceManager.Dao;
using SYNEMEX.PDL.FrameworkManager.Dao;
using SYNEMEX.PDL.Versioning.Dao;
using SYNEMEX.PDL.Versioning.Domain;
using FrameworkManager.CompContent;

namespace FrameworkManager.Controllers.Manager
{
    /// <summary>
    /// Authorize admits only authenticated users to every action, and ValidateInput(false) turns
    /// off ASP.NET request validation for the whole controller, so posted markup reaches the
    /// actions unchanged.
    /// </summary>
    [Authorize]
    [ValidateInput(false)]
    public class SelfAssessmentFrameworkSelectController : BaseController
    {
        /// <summary>
        /// MVC creates a controller per request, so each of these data contexts lives for one
        /// request and is shared by every helper that request calls.
        /// </summary>
        private readonly FrameworkManagerDao _db = new FrameworkManagerDao();
        private readonly EvidenceManagerContext _em = new EvidenceManagerContext();
        private readonly CompetencyAssessmentContext _ca = new CompetencyAssessmentContext();
        private readonly VersioningContext Vs = new VersioningContext();


        /// <summary>
        /// Returns the framework's template query from the session, loading and storing it under
        /// "Fw" plus the framework id on first use; a stored value that is not an
        /// IQueryable&lt;FrameworkTemplate&gt; comes back as null through the as cast.
        /// </summary>
        public IQueryable<FrameworkTemplate> CurrentFramework(Guid framework)
        {
            if (Session["Fw" + framework] == null)
            {
                var fws = _db.GetAllFrameworkTemplateObject(framework);
                Session["Fw" + framework] = fws;
                return fws;
            }
            else
            {
                return Session["Fw" + framework] as IQueryable<FrameworkTemplate>;
            }
        }


        /// <summary>
        /// Looks up the domain user for the profile's user name, or for a fixed account name when
        /// the profile has no user name.
        /// </summary>
        public User GetUser()
        {
            string username = HttpContext.Profile.UserName;

            if (string.IsNullOrEmpty(username))
            {
                username = "SYNEMEXAdmin";
            }
            var user = SYNEMEX.PDL.Users.Domain.User.GetByUserName(username);
            return user;
        }

        /// <summary>
        /// Scans every role the role provider returns for the user and reports whether one equals
        /// the given name exactly, so the comparison is case-sensitive and a repeated role changes
        /// nothing.
        /// </summary>
        public bool IsInRole(string username, string role)
        {
            var inrole = false;
            var roles = Roles.GetRolesForUser(username);
            foreach (var ro in roles)
            {
                if (ro == role)
                {
                    inrole = true;
                }
            }
            return inrole;
        }

        /// <summary>
        /// Shows the selection page for assessment template id, creating its individual framework
        /// first if needed; frId, when given, picks which master framework fills the left-hand
        /// tree.
        /// </summary>
        public ActionResult Index(Guid id, Guid? frId)
        {
            // User
            var user = GetUser();
            
            // Set the session to null
            Session["Fw" + id] = null;

            // ViewBag
            bool bravafenAdmin = IsInRole(user.UserName,"BR_SystemAdmin");
            // The flag is true if the user holds either role name; the second lookup runs only
            // when the first fails.
            if (!bravafenAdmin)
            {
                bravafenAdmin = IsInRole(user.UserName, "SystemAdmin");
            }
           
            // Each query-string flag sets its ViewBag entry only for the exact text "true"; any
            // other value leaves Reset, Error and Activate unset, while NoComp is first set to
            // false.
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

            ViewBag.NoComp = false;
            string nocomp = Request.QueryString["nocomp"];
            if (!string.IsNullOrEmpty(nocomp))
            {
                if (nocomp == "true")
                {
                    ViewBag.NoComp = true;
                }
            }


            Guid? newFrameworkId = null;
            var assessmentS = _ca.GetAssessmentTemplateById(id);
            var isIro = ConfigurationManager.AppSettings["SystemCategory"] == "IRO";

            // The template has no framework yet, so an individual framework named after it is
            // created, with the author's id in the first meta value, levels 0 to 4, and Cpd set
            // only when SystemCategory is "IRO".
            if (assessmentS.Framework == null)
            {
                var framework = new FrameworkTemplate
                {
                    Created = DateTime.Now,
                    Name = assessmentS.Name,
                    Description = assessmentS.Description,
                    ExpiryDate = null,
                    Author = user.Id.Value,
                    Master = false,
                    Organisation = GetOrganisation(user).Id.Value,
                    Status = FrameworkTemplate.FrameworkStatus.Created,
                    Availability = DateTime.UtcNow,
                    Updated = DateTime.UtcNow,
                    Version = 1,
                    MetaLabel1 = "Self Assessment",
                    MetaValue1 = user.Id.Value.ToString(),
                    MetaLabel2 = null,
                    MetaValue2 = null,
                    Type = FrameworkTemplate.FrameworkType.Individual,
                    TypeId = assessmentS.Id,
                    MinLevel = 0,
                    MaxLevel = 4,
                    Cpd = isIro
                };

                var f = _db.SaveFrameworkTemplate(framework);
                // The saved framework gets a version-1 record that names it as both object and
                // source.
                var v = new Versioning
                {
                    Created = DateTime.Now,
                    CreatedBy = user.Id.Value,
                    ObjectId = f.Id.Value,
                    SourceObjectId = f.Id.Value,
                    Version = 1,
                    Status = Versioning.VersionStatus.Created
                };
                
                Vs.SaveVersion(v);
                
                newFrameworkId = f.Id;

                // Save The Newly created framework to the correct assessment template
                assessmentS.Framework = newFrameworkId;
                // Linking the new id back to the template makes the next visit take the else
                // branch and reuse this framework instead of creating another.
                _ca.UpdateAssessmentTemplate(assessmentS);

                // [START] Evidence items for newly created framework.
                var competencies = _db.GetCompetenciesByParentIdAsList(f.Id.Value);

                // Each competency whose parent is the new framework gets two optional evidence
                // items, one behavioural and one for understanding, both tied to the framework;
                // three such competencies would yield six items.
                if (competencies.Count > 0)
                {
                    foreach (var comp in competencies)
                    {
                        var compId = comp.Id.Value;

                        // First need to create a default evidence item for each competency within the framework.
                        var evidenceItem = new EvidenceItem
                        {
                            Active = true,
                            EvidenceType = EvidenceItem.EvidenceObjectType.BehaviouralCompetency,
                            PrimaryObjectId = compId,
                            SecondaryObjectId = f.Id,
                            Mandatory = false,
                            Updated = DateTime.UtcNow
                        };
                        _em.SaveEvidenceItem(evidenceItem);

                        // Create Another for the Knowledge / Understanding Evidence item.
                        var evidenceItemK = new EvidenceItem
                        {
                            Active = true,
                            EvidenceType = EvidenceItem.EvidenceObjectType.CompetencyUnderstanding,
                            PrimaryObjectId = compId,
                            SecondaryObjectId = f.Id,
                            Mandatory = false,
                            Updated = DateTime.UtcNow
                        };
                        _em.SaveEvidenceItem(evidenceItemK);

                    }
                }

                // [END] Evidence items for newly created framework.


            }
            else
            {
                // An existing framework is reused, so newFrameworkId always has a value by the
                // time .Value is read below.
                newFrameworkId = assessmentS.Framework;
            }

            ViewBag.NewFrameworkId = newFrameworkId.Value;

            var frameworkTemplate = _db.GetFrameworkTemplateById(newFrameworkId.Value);
       
            Guid? selectedFramework = null;

            if (frId.HasValue)
            {
                selectedFramework = frId.Value;
            }
            
            ViewBag.SelectedFramework = null;

            // [START] Get The Previous Framework.
            var frameworkTemplateList = GetFrameworkTemplates(user,bravafenAdmin);

            // Master frameworks become an id-to-name map for the dropdown; two entries with the
            // same Id left after Distinct would make ToDictionary throw.
            var frameworks = frameworkTemplateList.Distinct().ToDictionary(frameworkTemplate1 => frameworkTemplate1.Id.ToString(),
                frameworkTemplate1 => frameworkTemplate1.Name);

            var firstFramework = Guid.Empty;

            if (frId.HasValue)
            {
                ViewBag.SelectedFramework = frId;
            }
            else
            {
                // With no frId, the first map entry is preselected; on an empty map First throws,
                // the catch leaves SelectedFramework null and firstFramework stays Guid.Empty.
                try
                {
                    ViewBag.SelectedFramework = frameworks.First().Key;
                    firstFramework = new Guid(frameworks.First().Key);
                }
                catch (Exception)
                {

                    // ignored
                }
                
            }


            // The dropdown list is sorted by name, which happens after the default was picked
            // above, so the default need not be the first option shown.
            ViewBag.Frameworks = frameworks.OrderBy(d => d.Value).ToList();
         
            // The left tree shows frId's framework when given, otherwise the default picked above;
            // the new framework's tree is then rendered with id='tree' renamed to 'tree2' so the
            // two trees on the page do not share an element id.
            ViewBag.OldFramework = (selectedFramework.HasValue ? _db.CompetencyHtml(selectedFramework.Value) : _db.CompetencyHtml(firstFramework));
            // [END] Get Previous Framework.

            ViewBag.NewFramework = _db.CompetencyHtml(newFrameworkId.Value).Replace("id='tree'", "id='tree2'");
            
            return View(frameworkTemplate);
        }


        /// <summary>
        /// Returns every published master framework; when SystemCategory is "IRO" only those with
        /// Cpd set are kept.
        /// </summary>
        protected List<FrameworkTemplate> GetFrameworkTemplates(User user,bool bravafenAdmin)
        {
            var selTemplates = new List<FrameworkTemplate>();

            var masterFrameworks = _db.GetAllPublishedMasterFrameworkTemplates();
            selTemplates.AddRange(masterFrameworks);

            if (ConfigurationManager.AppSettings["SystemCategory"] == "IRO")
            {
                return selTemplates.Where(a => a.Cpd).ToList();
            }
            else
            {
                return selTemplates;
            }
      
        }
      
        /// <summary>
        /// Answers "true" or "false" as text on whether an item may go under a node: with no
        /// parentId, the last competency whose parent is id is used, otherwise the competency
        /// parentId names.
        /// </summary>
        [HttpPost]
        public string Validate(string compId, string id, string parentId, bool competency)
        {
            var response = "true";

            var competency1 = new Competency();
            if (string.IsNullOrEmpty(parentId))
            {
                var competencies = _db.GetCompetenciesByParentIdAsList(new Guid(id));
                foreach (var comp in competencies)
                {
                    competency1 = comp;
                }
            }
            else
            {
                competency1 = _db.GetCompetencyById(new Guid(parentId));
            }

            // A blank Competency with a null Id means nothing was found, so the answer stays
            // "true".
            if (competency1.Id != null)
            {
                var childrenCompetencies = _db.GetCompetenciesByParentIdAsList(competency1.Id.Value);
                var hasCompCategory = false;
                var hasCompNoCategory = false;
                // The children are sorted into two flags: some have a category, some do not.
                foreach (var child in childrenCompetencies)
                {
                    if (child.Category != null)
                    {
                        hasCompCategory = true;
                    }
                    if (child.Category == null)
                    {
                        hasCompNoCategory = true;
                    }
                }

                // Adding a competency (competency true) is refused when any child has a category,
                // and adding anything else is refused when any child lacks one; children of both
                // kinds refuse both, and no children allows both.
                if (hasCompCategory)
                {
                    if (competency)
                    {
                        response = "false";
                    }
                }

                if (!competency)
                {
                    if (hasCompNoCategory)
                    {
                        response = "false";
                    }
                }
            }


            return response;
        }

        /// <summary>
        /// Applies one competency move or copy through CompetencyContent.Save and returns the HTML
        /// it builds as plain content.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Save(string compId, string id, string parentId)
        {
            // A user without access to the target framework is sent to the home index before
            // anything is changed.
            if (!HasAccess(_db.GetFrameworkTemplateById(new Guid(id))))
            {
                return RedirectToAction("Index", "Index");
            }

            var competency = _db.GetCompetencyById(new Guid(compId));

            FrameworkTemplate framework;

            // The competency's framework is cached in the session under "Framework-" plus its id,
            // so later posts for the same framework skip the database read.
            if (Session["Framework-" + competency.Framework] != null)
            {
                framework = Session["Framework-" + competency.Framework] as FrameworkTemplate;
            }
            else
            {
                framework = _db.GetFrameworkTemplateById(competency.Framework);
                Session["Framework-" + competency.Framework] = framework;
            }

            var result = CurrentFramework(framework.Id.Value);

           
            var html = CompetencyContent.Save(compId, id, parentId, framework, result);

            ViewBag.NewFramework = _db.CompetencyHtml(new Guid(id)).Replace("id='tree'", "id='tree2'");
           


            return Content(html);
        }


        /// <summary>
        /// Handles the page's form, choosing what to do from the btn1 button value.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [ValidateInput(false)]
        public ActionResult Index(FormCollection collection, Guid id)
        {
            var act = Request.Params["btn1"];
            var frameworkId = collection["newFrameworkId"];
            var framework = _db.GetFrameworkTemplateById(new Guid(frameworkId));

            // The framework must be this assessment template's own, and the user's to change
            if (framework.Id != _ca.GetAssessmentTemplateById(id).Framework || !HasAccess(framework))
            {
                // A posted framework id that is not this template's framework, or that the user
                // may not access, sends the user to the home index.
                return RedirectToAction("Index", "Index");
            }

            // [START] Edit Competency
            if (act == "Edit competencies")
            {

                // Individual frameworks are edited on the competency controller's IndexIndividual
                // page, all other types on its Index page.
                if (framework.Type == FrameworkTemplate.FrameworkType.Individual)
                {
                    return RedirectToAction("IndexIndividual", "Competency", new { id = framework.Id, assId = id });
                }
                else
                {
                    return RedirectToAction("Index", "Competency", new { id = framework.Id, assId = id });
                }
            }
            // [END] Edit Competency

            // [START] Reset Framework.
            if (act == "Reset")
            {

                // Only competencies whose ParentId equals the framework id, the top level,
                // survive; every deeper or parentless one is deleted.
                var competencyList = _db.GetCompetenciesByFrameworkAsList(new Guid(frameworkId));
                foreach (var comp in competencyList.ToList())
                {
                    if (comp.ParentId == null || comp.ParentId != new Guid(frameworkId))
                    {
                        _db.DeleteCompetency(comp);
                    }
                }

                var evidenceItems = _em.GetAllEvidenceItemsBySecondaryObjectId(new Guid(frameworkId), true).ToList();

                // Evidence resonses need to be cleaned up first
                foreach (var evItem in evidenceItems.ToList())
                {
                    // Each item's responses are deleted before the item itself; an item with a
                    // null Id has no responses looked up and is still deleted.
                    if (evItem.Id != null)
                    {
                        var evidenceResponses = _em.GetAllEvidenceResponsesByEvidenceItemId(evItem.Id.Value).ToList();
                        foreach (var evResponse in evidenceResponses)
                        {
                            _em.DeleteEvidenceResponse(evResponse);
                        }
                    }

                    // Delete the Evidence Item
                    _em.DeleteEvidenceItem(evItem);
                }
                
                // The redirect sets activate=true, which the GET Index turns into
                // ViewBag.Activate.
                return RedirectToAction("Index", "SelfAssessmentFrameworkSelect", new { reset = "false", activate = "true", id = id });
            }
            // [END] Reset Framework

            // [START] Back
            if (act == "Back")
            {
                // Going back discards the assessment template itself and returns to the user's
                // assessment list.
                var assessment = _ca.GetAssessmentTemplateById(id);
                _ca.DeleteAssessmentTemplate(assessment);

                return RedirectToAction("Index", "UserAssessmentList");
            }
            // [END] Back

            // [START] Take CPDl
            if (act == "Take CPD")
            {
                // A framework holding exactly one competency is sent back with nocomp=true so the
                // page can show its message, keeping the chosen master framework selected.
                var chosenFramework = collection["Framework"];
                var comps = _db.GetCompetenciesByFramework(framework.Id.Value).ToList();

                if (comps.Count == 1)
                {
                    return RedirectToAction("Index", "SelfAssessmentFrameworkSelect", new { reset = "false", activate = "false", nocomp = "true", id = id, frId = chosenFramework });
                }

                // Update the Framework Template Status
                framework.Status = FrameworkTemplate.FrameworkStatus.Active;
                // Marking the framework Active happens before any assessment is created from it.
                _db.UpdateFrameworkTemplate(framework);

                // Create a new Assessement linked to this Framework

                // Assessment Templates
                var assTemp = _ca.GetAssessmentTemplateById(id);

                // New Assessment Group
                var assessGroup = new AssessmentGroup
                {
                    AssessmentTemplateId = assTemp.Id.Value,
                    Updated = DateTime.Now,
                    Status = AssessmentGroup.GroupStatus.Open,
                    UserId = GetUser().Id.Value
                };
                // The group must be saved first because the new assessment stores the Id it is
                // given here.
                var group = _ca.SaveAssessmentGroup(assessGroup);

                // Create new Assessment
                var assessment1 = new Assessment
                {
                    AssessmentTemplateId = assTemp.Id.Value,
                    DateStarted = null,
                    Group = group.Id,
                    LastDateUpdated = DateTime.Now,
                    Status = Assessment.AssessmentStatus.Open,
                    Type = Assessment.AssessmentType.Behavioural,
                    UserId = GetUser().Id.Value
                };
                // The saved assessment's Id is passed to the list page as assId.
                _ca.SaveAssessment(assessment1);

                return RedirectToAction("Index", "UserAssessmentList", new { assId = assessment1.Id });
                
            }
            // [END] Take CPD

            // [START] Take Assessment
            if (act == "Take Assessment")
            {
                // Same as Take CPD: a one-competency check, activating the framework, then an open
                // group and an open behavioural assessment for the current user.
                var chosenFramework = collection["Framework"];
                var comps = _db.GetCompetenciesByFrameworkAsList(framework.Id.Value);
                if (comps.Count == 1)
                {
                    return RedirectToAction("Index", "SelfAssessmentFrameworkSelect", new { reset = "false", activate = "false", nocomp = "true", id = id, frId = chosenFramework });
                }

                // Update the Framework Template Status
                framework.Status = FrameworkTemplate.FrameworkStatus.Active;
                _db.UpdateFrameworkTemplate(framework);

                // Create a new Assessement linked to this Framework

                // Assessment Templates
                var assTemp = _ca.GetAssessmentTemplateById(id);

                // New Assessment Group
                var assessGroup = new AssessmentGroup
                {
                    AssessmentTemplateId = assTemp.Id.Value,
                    Updated = DateTime.Now,
                    Status = AssessmentGroup.GroupStatus.Open,
                    UserId = GetUser().Id.Value
                };
                var group = _ca.SaveAssessmentGroup(assessGroup);

                // Create new Assessment
                var assessment1 = new Assessment
                {
                    AssessmentTemplateId = assTemp.Id.Value,
                    DateStarted = null,
                    Group = group.Id,
                    LastDateUpdated = DateTime.Now,
                    Status = Assessment.AssessmentStatus.Open,
                    Type = Assessment.AssessmentType.Behavioural,
                    UserId = GetUser().Id.Value
                };
                _ca.SaveAssessment(assessment1);

                return RedirectToAction("Index", "UserAssessmentList", new { assId = assessment1.Id });
            }
            // [END] Take Assessment

            var frameworkIds = collection["Framework"];

            // Any other button just reloads the page, carrying the Framework dropdown value as
            // frId when the form sent one.
            if (frameworkIds != null)
            {
                return RedirectToAction("Index", "SelfAssessmentFrameworkSelect", new { reset = "false", activate = "false", id = id, frId = frameworkIds });
            }
            else
            {
                return RedirectToAction("Index", "SelfAssessmentFrameworkSelect", new { reset = "false", activate = "false", id });
            }
        }

        /// <summary>
        /// Returns the hex colour of the competency's category, using its parent's category when
        /// its own is null or empty; only one level up is checked.
        /// </summary>
        [HttpPost]
        public string GetColour(string compId)
        {
            var colour = "";

            var competency1 = _db.GetCompetencyById(new Guid(compId));

            var categoryId = competency1.Category;

            if (categoryId == null || categoryId == Guid.Empty)
            {
                if(competency1.ParentId != null)
                {
                    var parent = _db.GetCompetencyById(competency1.ParentId.Value);
                    categoryId = parent.Category;
                }
            }

            if (categoryId != null)
            {
                if (categoryId != null && categoryId != Guid.Empty)
                {
                    var catalogues = _db.GetCompetencyCatalogueByCategoryAsList(categoryId.Value);

                    // When a category has several catalogue rows, the last one's colour wins; no
                    // category or no rows gives an empty string.
                    foreach (var catalogue in catalogues)
                    {
                        colour = catalogue.HexColour;
                    }
                }
            }
           
            return colour;
        }
    }
}
