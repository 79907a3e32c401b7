/*
 * Lets a job role's own competency framework be built by copying competencies from an existing
 * framework, and manages that framework's reset, publish and versioning. The GET Index finds the
 * job role's highest-version template, or creates a first draft with a version record and evidence
 * items. It then picks a source framework to show beside it and stores the source competencies in
 * Session["SelectedOldFramework"]. The AJAX actions Validate, Save and GetColour work on the two
 * trees. Save reads that session list, so it relies on Index having run first, and otherwise
 * rebuilds the list itself. The POST Index dispatches on the pressed button and redirects back to
 * the GET Index with flags in the query string.
 */
using SYNEMEX.PDL.FrameworkManager.Dao;
using SYNEMEX.Database.DAO;
using SYNEMEX.PDL.Users.Domain;
using log4net;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using FrameworkManager.Models;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using SYNEMEX.PDL.Organisations.Domain;
using SYNEMEX.PDL.Versioning.Dao;
using System.Xml.Serialization;
using SYNEMEX.PDL.JobRoles;
using SYNEMEX.Database.DAO.Components.JobRoles.Models;
using SYNEMEX.PDL.EvidenceManager.Dao;
using SYNEMEX.PDL.EvidenceManager.Domain;
using SYNEMEX.PDL.Versioning.Domain;

namespace FrameworkManager.Controllers.Manager
{
    /// <summary>
    /// Every action needs a signed-in user, and request validation is off for the whole controller,
    /// so posted form values containing markup reach the actions unchanged.
    /// </summary>
    [Authorize]
    [ValidateInput(false)]
    public class JobRoleFrameworkSelectController : BaseController
    {
        /// <summary>
        /// These contexts are created with the controller, next to the inherited Db. They hold
        /// version records, evidence items and responses, and job roles.
        /// </summary>
        private readonly VersioningContext Vs = new VersioningContext();
        private readonly EvidenceManagerContext _em = new EvidenceManagerContext();
        private readonly JobRoleDao _jrDao = new JobRoleDao();
        
        public JobRoleFrameworkSelectController()
        {
        }
        /// <summary>
        /// Passes the given context, logger and DAO to BaseController. The three fields above are
        /// still constructed here, not injected.
        /// </summary>
        public JobRoleFrameworkSelectController(SYNEMEXContext context, ILog logger, FrameworkManagerDao db): base(context, logger, db)
        { }

        /// <summary>
        /// Caches the query result in Session under "Fw" plus the guid. The first call loads it and
        /// stores it, and later calls return the stored object. The `as` cast yields null if
        /// something of another type sits under that key.
        /// </summary>
        public IQueryable<FrameworkTemplate> CurrentFramework(Guid framework)
        {
            if (Session["Fw" + framework] == null)
            {
                var fw = Db.GetAllFrameworkTemplateObject(framework);
                Session["Fw" + framework] = fw;
                return fw;
            }
            else
            {
                return Session["Fw" + framework] as IQueryable<FrameworkTemplate>;
            }
        }

        /// <summary>
        /// Here id is the job role id and frId an optional source framework chosen in the dropdown.
        /// The view model is the job role's current framework template.
        /// </summary>
        public ActionResult Index(Guid id, Guid? frId)
        {
            var user = GetUser();
            // Clears the cache entry under this id, so a later CurrentFramework call with the same
            // guid reloads from the database.
            Session["Fw" + id] = null;

            // A user in either admin role counts as admin. The flag widens the source list in
            // GetFrameworkTemplates to every published template.
            var bravafenAdmin = IsInRole(user.UserName, "BR_SystemAdmin");
            if (!bravafenAdmin)
                bravafenAdmin = IsInRole(user.UserName, "SystemAdmin");
            
            // The reset, error and activate flags come from the redirects issued by the POST
            // Index. Only the exact value "true" sets a ViewBag flag, and anything else leaves it
            // unset.
            var reset = Request.QueryString["reset"];
            if (!string.IsNullOrEmpty(reset))
                if (reset == "true")
                {
                    ViewBag.Reset = true;
                }

            var error = Request.QueryString["error"];
            if (!string.IsNullOrEmpty(error))
                if (error == "true")
                {
                    ViewBag.Error = true;
                }

            var activate = Request.QueryString["activate"];
            if (!string.IsNullOrEmpty(activate))
                if (activate == "true")
                {
                    ViewBag.Activate = true;
                }

            var jobRole = _jrDao.GetJobRoleById(id);
            //Get the assessment with the highest version
            var assessments = Db.GetAllFrameworkTemplatesByJobRoleAsList(id).OrderByDescending(yt => yt.Version);

            ViewBag.JobRoleId = jobRole.Id;

            // Only the first item of the descending sequence is taken, which is the highest
            // version. The value stays null when the job role has no template yet.
            Guid? currentJRAssessment = null;
            foreach (var assessment in assessments)
            {
                currentJRAssessment = assessment.Id;
                break;
            }

            // Angle brackets become numeric character references before the name is stored. With a
            // 70-character job role name, assessName is 81 characters long, over 75, and is cut to
            // its first 74 characters.
            var assessName = "Job Role - " + jobRole.Name.Replace("<", "&#60;").Replace(">", "&#62;");

            if (assessName.Length > 75)
                assessName = assessName.Substring(0, 74);

            // The meta value uses the same escaping without the prefix and keeps at most 50
            // characters, so a 60-character name keeps its first 50.
            var frameworkName = jobRole.Name.Replace("<", "&#60;").Replace(">", "&#62;");

            if (frameworkName.Length > 50)
                frameworkName = frameworkName.Substring(0, 50);

            //if there is no assessment for that job role then create a new one.
            if (currentJRAssessment == null)
            {
                // These defaults stay only when no LevelDefaults rows exist. With several rows,
                // the loop leaves the last row's values.
                int minLevel = 0;
                int maxLevel = 4;
                //Get min and max level from data or if there is no data then min and max will be defaulted to above.
                var levelDefaults = Db.GetAllLevelDefaultsAsList();
                foreach (var levelDefault in levelDefaults)
                {
                    minLevel = levelDefault.MinLevel;
                    maxLevel = levelDefault.MaxLevel;
                }

                //Create new assessment for a JOB ROLE here.
                var frameworkTemplate = new FrameworkTemplate()
                {
                    Created = DateTime.Now,
                    Name = assessName,
                    Description = "Competency Framework for Job Role " + jobRole.Name,
                    ExpiryDate = null,
                    Author = user.Id.Value,
                    Master = false,
                    Organisation = GetOrganisation(user).Id.Value,
                    Status = FrameworkTemplate.FrameworkStatus.Draft,
                    Availability = DateTime.UtcNow,
                    Updated = DateTime.UtcNow,
                    Version = 1,
                    MetaLabel1 = "JobRole",
                    MetaValue1 = frameworkName,
                    MetaLabel2 = null,
                    MetaValue2 = null,
                    Type = FrameworkTemplate.FrameworkType.JobRole,
                    TypeId = jobRole.Id,
                    MinLevel = minLevel,
                    MaxLevel = maxLevel,
                    Visualise = false
                };
                // The returned template's Id is read with .Value below, so the save must hand back
                // a template with its Id filled.
                var templateCreated = Db.SaveFrameworkTemplate(frameworkTemplate);

                // The first version record points both ObjectId and SourceObjectId at the new
                // template, making it the root of its chain. "Create new version" later reads
                // SourceObjectId from these records.
                var version = new Versioning()
                {
                    Created = DateTime.Now,
                    CreatedBy = user.Id.Value,
                    ObjectId = templateCreated.Id.Value,
                    SourceObjectId = templateCreated.Id.Value,
                    Version = 1,
                    Status = Versioning.VersionStatus.Draft
                };
                Vs.SaveVersion(version);

                currentJRAssessment = templateCreated.Id.Value;

                // Competencies whose parent is the template itself are its top-level ones. Each
                // one gets a PlainEnglish and a Technical evidence item, with PrimaryObjectId set
                // to the competency and SecondaryObjectId set to the template. If there are none,
                // no evidence items are made.
                var competencies = Db.GetCompetenciesByParentIdAsList(templateCreated.Id.Value);
                if (competencies.Count > 0)
                {
                    foreach (var comp in competencies)
                    {
                        var competencyId = comp.Id.Value;
                        var evidenceItem = new EvidenceItem
                        {
                            Active = true,
                            EvidenceType = EvidenceItem.EvidenceObjectType.PlainEnglish,
                            PrimaryObjectId = competencyId,
                            SecondaryObjectId = templateCreated.Id,
                            Mandatory = false,
                            Updated = DateTime.UtcNow
                        };
                        _em.SaveEvidenceItem(evidenceItem);

                        var technicalEvidence = new EvidenceItem
                        {
                            Active = true,
                            EvidenceType = EvidenceItem.EvidenceObjectType.Technical,
                            PrimaryObjectId = competencyId,
                            SecondaryObjectId = templateCreated.Id,
                            Mandatory = false,
                            Updated = DateTime.UtcNow
                        };
                        _em.SaveEvidenceItem(technicalEvidence);
                    }
                }
            }
            else
            {
                // For an existing template, only the name, description and meta value are
                // refreshed, so a renamed job role shows its new name. Status and version stay as
                // they were.
                var template = Db.GetFrameworkTemplateById(currentJRAssessment.Value);
                template.Name = assessName;
                template.Description = "Competency Framework for Job Role " + jobRole.Name;
                template.MetaValue1 = frameworkName;
                Db.UpdateFrameworkTemplate(template);
            }

            // Exposes the job role template's id to the view. The POST Index reads a form field
            // named newFrameworkId to find the template it acts on.
            ViewBag.NewFrameworkId = currentJRAssessment.Value;

            // Reloaded after the create or update, so the view gets the stored state.
            var frameworkTemplate2 = Db.GetFrameworkTemplateById(currentJRAssessment.Value);

            Guid? competencyFrameworkId = null;
            if (frId.HasValue)
            {
                competencyFrameworkId = frId.Value;
            }

            ViewBag.SelectedFramework = null;
            // GetFrameworkTemplates may set ViewBag.SelectedFramework to an organisation default,
            // and the choice below then overwrites it. The dictionary is keyed by the template Id
            // string and feeds the dropdown.
            var frameworkTemplates = GetFrameworkTemplates(user, bravafenAdmin);
            var frameworkTemplatesDictionary = frameworkTemplates.Distinct().ToDictionary(frameworkTemplate => frameworkTemplate.Id.ToString(), frameworkTemplate => frameworkTemplate.Name);

            // The source is chosen in this order: frId if it was given; otherwise the
            // organisation's default framework, the last one if there are several; otherwise the
            // dictionary's first entry. id1 stays Guid.Empty when nothing is available.
            var id1 = Guid.Empty;
            if (frId.HasValue)
            {
                id1 = frId.Value;
                ViewBag.SelectedFramework = frId.ToString();
            }
            else
            {
                var organisation = GetOrganisation(user);

                var isThere = false;

                var frameworkTemplatesDefault = Db.GetFrameworkDefaultAsList(organisation.Id.Value);
                foreach (var template in frameworkTemplatesDefault)
                {
                    isThere = true;
                    ViewBag.SelectedFramework = template.Id.ToString(); 
                    id1 = template.Id.Value;
                }

                if (!isThere && frameworkTemplatesDictionary.Any())
                {
                    ViewBag.SelectedFramework = frameworkTemplatesDictionary.First().Key;
                    id1 = new Guid(frameworkTemplatesDictionary.First().Key);
                }
            }

            // From version 2 on, the job role's previous version joins the dropdown. When no frId
            // was given, it also becomes the source, which overrides the defaults above. For
            // example, a current Version 3 looks for the job role framework with Version 2 and
            // stops at the first match.
            if (frameworkTemplate2.Version > 1)
            {
                var jobFrameworks =  Db.GetFrameworkTemplatesAssessmentByJobRoleAsList(jobRole.Id.Value);
                foreach (var jobFramework in jobFrameworks)
                {
                    if ((frameworkTemplate2.Version - 1) == jobFramework.Version)
                    {
                        frameworkTemplatesDictionary.Add(jobFramework.Id.ToString(), jobFramework.Name);

                        if (!frId.HasValue)
                        {
                            ViewBag.SelectedFramework = jobFramework.Id;
                            id1 = jobFramework.Id.Value;
                        }
                        break;
                    }
                }
            }

            // The source competencies are kept in session so Save can copy from them without
            // reloading.
            var allFrameworks = PopulateFramework(id1);

            Session["SelectedOldFramework"] = allFrameworks;

            // The dropdown is sorted by framework name, whatever order the templates were gathered
            // in.
            ViewBag.Frameworks = frameworkTemplatesDictionary.OrderBy(d => d.Value).ToList();
            // The left tree shows frId when it was given, and the source chosen above otherwise.
            if (competencyFrameworkId.HasValue)
                ViewBag.OldFramework = Db.CompetencyHtml(competencyFrameworkId.Value);
            else
                ViewBag.OldFramework = Db.CompetencyHtml(id1);

            // Both trees are rendered on one page, so the job role tree's element id is renamed to
            // keep it apart from the source tree.
            ViewBag.NewFramework = Db.CompetencyHtml(currentJRAssessment.Value).Replace("id='tree'", "id='tree2'");
            ViewBag.Framework = true;

            // ViewBag.Framework ends false only when this job-role query returns no templates.
            var frameworkTemplates2 =  Db.GetFrameworkTemplatesByJobRoleAsList(jobRole.Id.Value);

            if (frameworkTemplates2.Count() == 0)
            {
                ViewBag.Framework = false;
            }
            return View(frameworkTemplate2);
        }

        /// <summary>
        /// Admins get every published template. Others get published master templates, then their
        /// organisation's published templates, then those of each child organisation. A null
        /// organisation leaves only the masters.
        /// </summary>
        protected List<FrameworkTemplate> GetFrameworkTemplates(User user, bool bravafenAdmin)
        {
            var list = new List<FrameworkTemplate>();
            var organisation = GetOrganisation(user);

            if (bravafenAdmin)
            {
                list = Db.GetFrameworkTemplatesByStatusAsList(FrameworkTemplate.FrameworkStatus.Published);
                return list;
            }

            var masterFrameworkTemplates = Db.GetAllPublishedMasterFrameworkTemplatesAsList();
            list.AddRange(masterFrameworkTemplates);

            if (organisation != null)
            {
                var frameworkTemplates = new List<FrameworkTemplate>();
                if (organisation.Id != null)
                    frameworkTemplates = Db.GetFrameworkTemplatesByPublishedOrganisationAsList(organisation.Id.Value);

                list.AddRange(frameworkTemplates);

                var children = organisation.Children;
                foreach (var child in children)
                    if (child.Id != null)
                    {
                        var childFrameworkTemplates = Db.GetFrameworkTemplatesByPublishedOrganisationAsList(child.Id.Value);
                        list.AddRange(childFrameworkTemplates);
                    }
                
                // Each organisation default is removed from the list if present, then inserted at
                // index 0. With several defaults, the last one ends up first, and
                // ViewBag.SelectedFramework holds its id.
                if (organisation.Id != null)
                {
                    var defaultFrameworks = Db.GetFrameworkDefaultAsList(organisation.Id.Value);
                    foreach (var defaultFramework in defaultFrameworks)
                    {
                        list.Remove(defaultFramework);
                        list.Insert(0, defaultFramework);
                        ViewBag.SelectedFramework = defaultFramework.Id;
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Tells the client tree whether an item may be added under a parent, as the strings "true"
        /// or "false". An item may not be added as a competency beside children that have a
        /// Category, or as a category beside children that have none.
        /// </summary>
        [HttpPost]
        public string Validate(string compId, string id, string parentId, bool competency)
        {
            var hasData = "true";
            var comp = new Competency();

            // Without a parentId, the parent is the last top-level competency of the framework
            // given by id. Otherwise it is the competency with parentId. new Guid throws
            // FormatException on a malformed string.
            if (string.IsNullOrEmpty(parentId))
            {
                var Competencies = Db.GetCompetenciesByParentIdAsList(new Guid(id));
                foreach (var c in Competencies)
                    comp = c;

            }
            else
            {
                comp = Db.GetCompetencyById(new Guid(parentId));
            }
            // When no parent competency was found, comp keeps a fresh Competency's Id, and if that
            // Id is null the answer stays "true".
            if (comp.Id != null)
            {
                var Competencies = Db.GetCompetenciesByParentIdAsList(comp.Id.Value);
                var hasCompetencyChildren = false;
                var hasCategoryChildren = false;
                foreach (var c in Competencies)
                {
                    if (c.Category != null)
                        hasCategoryChildren = true;

                    if (!c.Category.HasValue)
                        hasCompetencyChildren = true;
                }

                // For example, a parent with one categorised child gives "false" for
                // competency=true and "true" for competency=false. A parent with no children
                // always gives "true".
                if (hasCategoryChildren)
                {
                    if (competency)
                        hasData = "false";
                }

                if (!competency)
                {
                    if (hasCompetencyChildren)
                        hasData = "false";
                }
            }
            return hasData;
        }

        /// <summary>
        /// Copies the chosen source competency into the job role framework given by id and returns
        /// the helper's result text as the response body.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Save(string compId, string id, string parentId)
        {
            // Users without access to the target template are sent to the home page before
            // anything is copied.
            if (!HasAccess(Db.GetFrameworkTemplateById(new Guid(id))))
                return RedirectToAction("Index", "Index");

            List<FrameworkCompetencies> allFrameworks;
            // Uses the list Index stored in session. When the session has none, the list is
            // rebuilt from the framework that the dragged competency belongs to.
            if (Session["SelectedOldFramework"] != null)
            {
                allFrameworks = Session["SelectedOldFramework"] as List<FrameworkCompetencies>;
            }
            else
            {
                var competency = Db.GetCompetencyById(new Guid(compId));

                allFrameworks = PopulateFramework(competency.Framework);
            }
            
            var result = CompContent.CompetencyContent.Save(compId, id, parentId, allFrameworks);

            ViewBag.NewFramework = Db.CompetencyHtml(new Guid(id)).Replace("id='tree'", "id='tree2'");

            return Content(result);
        }

        /// <summary>
        /// Here id is the job role id, used for the redirects. The form field newFrameworkId names
        /// the template being acted on, and btn1 carries the caption of the pressed button.
        /// </summary>
        [ValidateInput(false)]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Index(FormCollection collection, Guid id)
        {
            var actionName = Request.Params["btn1"];
            var newFramework = collection["newFrameworkId"];
            var assessment = Db.GetFrameworkTemplateById(new Guid(newFramework));
            // The access check runs before any button is handled, so Back and Edit competencies
            // are also refused for templates the user cannot access.
            if (!HasAccess(assessment))
                return RedirectToAction("Index", "Index");

            // Reset removes every competency that is not directly under the template, so the
            // top-level ones stay. It then removes all evidence items whose SecondaryObjectId is
            // the template, including those made for the top-level competencies.
            if (actionName == "Reset")
            {
                var competencies = Db.GetCompetenciesByFrameworkAsList(new Guid(newFramework));
                foreach (var competency in competencies)
                {
                    if (competency.ParentId == null || competency.ParentId != new Guid(newFramework))
                    {
                        Db.DeleteCompetency(competency);
                    }
                }

                var evidenceItems = _em.GetAllEvidenceItemsBySecondaryObjectId(new Guid(newFramework), true).ToList();

                // Each item's responses are deleted before the item itself. The loop runs over a
                // list copy, so the deletions do not change what is being enumerated.
                foreach (var evidenceItem in evidenceItems.ToList())
                {
                    if (evidenceItem.Id != null)
                    {
                        var evidenceResponses = _em.GetAllEvidenceResponsesByEvidenceItemId(evidenceItem.Id.Value).ToList();

                        foreach (var evidenceResponse in evidenceResponses)
                        {
                            _em.DeleteEvidenceResponse(evidenceResponse);
                        }
                    }
                    _em.DeleteEvidenceItem(evidenceItem);
                }
                
                // The redirect's reset=true makes the GET Index set ViewBag.Reset.
                return RedirectToAction("Index", "JobRoleFrameworkSelect", new { error = "false", reset = "true", id = id });
            }
            if (actionName == "Back")
            {
                // TypeId holds the job role id for job role templates, as set when Index created
                // them.
                return RedirectToAction("Edit", "JobRole", new { id = assessment.TypeId });
            }

            // Publishing changes only the status and timestamp, then returns with activate=true so
            // the view can show ViewBag.Activate.
            if (actionName == "Publish")
            {
                assessment.Status = FrameworkTemplate.FrameworkStatus.Published;
                assessment.Updated = DateTime.UtcNow;
                Db.UpdateFrameworkTemplate(assessment);

                return RedirectToAction("Index", "JobRoleFrameworkSelect", new { reset = "false", error = "false", activate = "true", id = id });
            }

            if (actionName == "Edit competencies")
            {
                return RedirectToAction("IndexJobRole", "Competency", new {id = assessment.Id});
            }

            // Archives the current template and creates a draft copy with the next version number,
            // copying the meta fields and the level range. OriginalFramework points back to the
            // archived template.
            if (actionName == "Create new version")
            {
                assessment.Status = FrameworkTemplate.FrameworkStatus.Archived;
                assessment.Updated = DateTime.UtcNow;
                Db.UpdateFrameworkTemplate(assessment);

                // The number comes from the last version record whose ObjectId is this template,
                // and is 0 if there is none. A first template created by Index has a record with
                // Version 1, so the copy gets Version 2.
                var version = 0;
                if (assessment.Id != null)
                {
                    var parentVersion = Vs.GetAllVersionsByObjectId(assessment.Id.Value);
                    if (parentVersion != null)
                        foreach (var v in parentVersion)
                        {
                            version = v.Version;

                        }
                }

                var username = HttpContext.Profile.UserName;
                string.IsNullOrEmpty(username);
                // The author of the copy is the user found by the profile's user name. When that
                // user has no Id, nothing after the archive is saved.
                var a = SYNEMEX.PDL.Users.Domain.User.GetByUserName(username);
                if (a.Id != null)
                {
                    var frameworkTemplate = new FrameworkTemplate()
                    {
                        Created = DateTime.Now,
                        Name = assessment.Name,
                        Description = assessment.Description,
                        ExpiryDate = assessment.ExpiryDate,
                        Author = a.Id.Value,
                        Master = assessment.Master,
                        Organisation = assessment.Organisation,
                        Status = FrameworkTemplate.FrameworkStatus.Draft,
                        Availability = DateTime.UtcNow,
                        Updated = DateTime.UtcNow,
                        Version = version + 1,
                        Visualise = false,
                        MetaLabel1 = assessment.MetaLabel1,
                        MetaValue1 = assessment.MetaValue1,
                        MetaLabel2 = assessment.MetaLabel2,
                        MetaValue2 = assessment.MetaValue2,
                        MetaLabel3 = assessment.MetaLabel3,
                        MetaValue3 = assessment.MetaValue3,
                        MetaLabel4 = assessment.MetaLabel4,
                        MetaValue4 = assessment.MetaValue4,
                        MetaLabel5 = assessment.MetaLabel5,
                        MetaValue5 = assessment.MetaValue5,
                        MaxLevel = assessment.MaxLevel,
                        MinLevel = assessment.MinLevel,
                        OriginalFramework = assessment.Id,
                        Type = assessment.Type,
                        TypeId = assessment.TypeId
                    };
                    var templateCreated = Db.SaveFrameworkTemplate(frameworkTemplate);

                    if (templateCreated.Id != null)
                    {
                        // Evidence items and criteria are added only for top-level competencies
                        // the new template already has after its save. With none, the copy has no
                        // evidence items.
                        var competencies = Db.GetCompetenciesByParentIdAsList(templateCreated.Id.Value);
                        if (competencies.Count > 0)
                        {
                            foreach (var comp in competencies)
                            {
                                if (comp.Id != null)
                                {
                                    var competencyId = comp.Id.Value;
                                    var evidenceItem = new EvidenceItem
                                    {
                                        Active = true,
                                        EvidenceType = EvidenceItem.EvidenceObjectType.PlainEnglish,
                                        PrimaryObjectId = competencyId,
                                        SecondaryObjectId = templateCreated.Id,
                                        Mandatory = false,
                                        Updated = DateTime.UtcNow
                                    };
                                    _em.SaveEvidenceItem(evidenceItem);

                                    var technicalEvidence = new EvidenceItem
                                    {
                                        Active = true,
                                        EvidenceType = EvidenceItem.EvidenceObjectType.Technical,
                                        PrimaryObjectId = competencyId,
                                        SecondaryObjectId = templateCreated.Id,
                                        Mandatory = false,
                                        Updated = DateTime.UtcNow
                                    };
                                    _em.SaveEvidenceItem(technicalEvidence);

                                    if (assessment.Id != null)
                                    {
                                        var oldCompetencies =
                                            Db.GetCompetenciesByParentIdAsList(assessment.Id.Value);
                                        // Criteria are copied from the old top-level competency
                                        // with the same name. When the old template has exactly
                                        // one top-level competency, its criteria go to every new
                                        // one. For example, old "A" and "B" give new "A" only A's
                                        // criteria.
                                        foreach (var competency in oldCompetencies.Where(o => oldCompetencies.Count == 1 || o.Name == comp.Name))
                                        {
                                            var assessmentcriteria =
                                                Db.GetAssessmentCriteriaByCompetencyAsList(competency);
                                            foreach (var criteria in assessmentcriteria)
                                            {
                                                var assessmentCriteria = new AssessmentCriteria
                                                {
                                                    Level = criteria.Level,
                                                    Text = criteria.Text,
                                                    Updated = DateTime.UtcNow,
                                                    CompetencyId = competencyId
                                                };
                                                Db.SaveAssessmentCriteria(assessmentCriteria);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The new version record keeps the chain's root: it takes SourceObjectId from
                    // the old template's last version record, or the old template's own id if
                    // there is none.
                    if (assessment.Id != null)
                    {
                        var objectId = assessment.Id.Value;
                        var vers = Vs.GetAllVersionsByObjectId(assessment.Id.Value);
                        if (vers != null)
                            foreach (var v in vers)
                            {
                                objectId = v.SourceObjectId;

                            }

                        if (templateCreated.Id != null)
                        {
                            var version2 = new Versioning()
                            {
                                Created = DateTime.Now,
                                CreatedBy = a.Id.Value,
                                ObjectId = templateCreated.Id.Value,
                                SourceObjectId = objectId,
                                Version = templateCreated.Version,
                                Status = Versioning.VersionStatus.Archived
                            };
                            Vs.SaveVersion(version2);
                        }
                    }
                }

                return RedirectToAction("Index", "JobRoleFrameworkSelect", new { error = "false", reset = "true", id = id });
            }

            // For any other button, a posted Framework value reloads the page with that source
            // through frId. Without it, the redirect carries no id.
            var frameworkId = collection["Framework"];
            if (frameworkId != null)
            {
                return RedirectToAction("Index", "JobRoleFrameworkSelect",
                        new { reset = "false", error = "false", id = id, frId = frameworkId });
            }

            return RedirectToAction("Index", "JobRoleFrameworkSelect", new { reset = "false", error = "false" });
        }
        
        /// <summary>
        /// Returns the hex colour of the catalogue entry for the competency's category, the last
        /// one when the query returns several. It returns an empty string when the competency has
        /// no category, the category is Guid.Empty, or the catalogue has no entries.
        /// </summary>
        [HttpPost]
        public string GetColour(string compId)
        {
            var hexColour = "";

            var competency = Db.GetCompetencyById(new Guid(compId));

            if (competency.Category != null)
            {
                if (competency.Category != Guid.Empty)
                {
                    var competencies = Db.GetCompetencyCatalogueByCategoryAsList(competency.Category.Value);
                    foreach (var comp in competencies)
                        hexColour = comp.HexColour;
                }
            }
            return hexColour;
        }
    }
}
