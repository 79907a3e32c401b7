/*
 * Lets an administrator set up and maintain the competency framework attached to a task, and
 * choose another published framework to compare it with. The GET Index finds the task's newest
 * framework by version, or creates a first draft with its version record and evidence items. It
 * then builds the list of frameworks the user may pick from and renders the selected and task
 * frameworks as HTML trees for the view. It also caches the selected framework's competencies in
 * session for Save. The POST Index acts on the pressed button: reset, back, edit, publish, create
 * a new version, or reselect the comparison framework. Validate, Save and GetColour answer POST
 * requests from the page.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using FrameworkManager.Models;
using FrameworkManager.CompContent;
using SYNEMEX.Database.DAO;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using SYNEMEX.PDL.EvidenceManager.Dao;
using SYNEMEX.PDL.EvidenceManager.Domain;
using SYNEMEX.PDL.FrameworkManager.Dao;
using SYNEMEX.PDL.Organisations.Domain;
using SYNEMEX.PDL.Users.Domain;
using SYNEMEX.PDL.Versioning.Dao;
using SYNEMEX.PDL.Versioning.Domain;

namespace FrameworkManager.Controllers.Manager
{
    /// <summary>
    /// Every action needs an authenticated user, and request validation is off for the whole
    /// controller. The actions that change data also check the BR_AdminManageTasksAccess role
    /// themselves.
    /// </summary>
    [Authorize]
    [ValidateInput(false)]
    public class TaskFrameworkSelectController : BaseController
    {
        /// <summary>
        /// Versioning store for the records that track framework versions, created with each
        /// controller instance.
        /// </summary>
        private readonly VersioningContext Vs = new VersioningContext();
        /// <summary>
        /// Evidence store for the learner and supervisor evidence items, and their responses,
        /// linked to framework competencies.
        /// </summary>
        private readonly EvidenceManagerContext _em = new EvidenceManagerContext();
        /// <summary>
        /// Default constructor for  controller
        /// </summary>
        public TaskFrameworkSelectController()
        {
        }
        /// <summary>
        /// Overloaded constructor for unit tests  controller
        /// </summary>
        public TaskFrameworkSelectController(SYNEMEXContext context, log4net.ILog logger, FrameworkManagerDao db)
            : base(context, logger, db)
        {
        }
        /// <summary>
        /// Get current framework from session.
        /// </summary>
        /// <param name="framework"></param>
        /// <returns></returns>
        public IQueryable<FrameworkTemplate> CurrentFramework(Guid framework)
        {
            // Session cache keyed by "Fw" plus the id. The first call loads from the database and
            // stores the query, and later calls return the stored object until the entry is
            // cleared.
            if (Session["Fw" + framework] == null)
            {
                var frameworkItems = Db.GetAllFrameworkTemplateObject(framework);
                Session["Fw" + framework] = frameworkItems;
                return frameworkItems;
            }
            return Session["Fw" + framework] as IQueryable<FrameworkTemplate>;
        }
        /// <summary>
        /// Get the user
        /// </summary>
        /// <returns></returns>
        public User GetUser()
        {
            // The profile user name is looked up again on each call, so the User is not cached
            // across requests.
            var userN = HttpContext.Profile.UserName;
            var user = SYNEMEX.PDL.Users.Domain.User.GetByUserName(userN);
            return user;
        }
        /// <summary>
        /// Checks is the user is in a particular role
        /// </summary>
        /// <param name="username"></param>
        /// <param name="role"></param>
        /// <returns></returns>
        public bool IsInRole(string username, string role)
        {
            // Scans every role the user holds and returns true on an exact, case-sensitive match.
            // A user with no roles gets false.
            var isInR = false;
            var rl = Roles.GetRolesForUser(username);
            foreach (var item in rl)
            {
                if (item == role)
                {
                    isInR = true;
                }
            }
            return isInR;
        }
        /// <summary>
        /// Gets a competency framework from a task.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="frId"></param>
        /// <returns></returns>
        public ActionResult Index(Guid id, Guid? frId)
        {
            // Clears the session cache entry that CurrentFramework would use for this id, so a
            // later read loads fresh data.
            Session["Fw" + id] = null;
            var user = GetUser();
            // Users without the task-management role are sent to the home page before anything is
            // read or written.
            var nscAdmin = IsInRole(user.UserName, "BR_AdminManageTasksAccess");
            if (nscAdmin == false)
            {
                return RedirectToAction("Index", "Index");
            }
            // System administrators (BR_SystemAdmin or SystemAdmin) later see every published
            // framework in the selection list, not only their organisation's.
            var nsanAdmin = IsInRole(user.UserName, "BR_SystemAdmin");
            if (nsanAdmin == false)
            {
                nsanAdmin = IsInRole(user.UserName, "SystemAdmin");
            }
            // The reset, activate and error query flags only set their ViewBag value when they
            // equal "true". Any other value leaves it unset.
            var reset = Request.QueryString["reset"];
            if (!string.IsNullOrEmpty(reset))
            {
                if (reset == "true") { ViewBag.Reset = true; }
            }
            var activate = Request.QueryString["activate"];
            if (!string.IsNullOrEmpty(activate))
            {
                if (activate == "true") { ViewBag.Activate = true; }
            }
            var error = Request.QueryString["error"];
            if (!string.IsNullOrEmpty(error))
            {
                if (error == "true") { ViewBag.Error = true; }
            }
            //Get associated task object
            var task = Context.Tasks.Find(id);
            Guid? newFrameworkId = null;
            //Get newest framework for task
            var fws = Db.GetAllFrameworkTemplatesByTaskAsList(id).OrderByDescending(yt => yt.Version);
            foreach (var fw in fws)
            {
                newFrameworkId = fw.Id;
                break;
            }
            // Angle brackets in the task name become numeric HTML entities before the name is
            // stored. For example, a task named "A<B" gives "Task - A&#60;B".
            var fwName = "Task - " + task.Name.Replace("<", "&#60;").Replace(">", "&#62;");
            if (fwName.Length > 75)
            {
                // Names over 75 characters are cut to their first 74 characters.
                fwName = fwName.Substring(0, 74);
            }
            // The metadata value uses the same encoding, capped at 50 characters.
            var metaValue1 = task.Name.Replace("<", "&#60;").Replace(">", "&#62;");
            if (metaValue1.Length > 50)
            {
                metaValue1 = metaValue1.Substring(0, 50);
            }
            // First visit for the task: a draft framework, version 1, is created. On later visits
            // the existing newest framework only has its name, description and metadata refreshed
            // from the task.
            if (newFrameworkId == null)
            {
                //If no framework currently exists, create a new framework for the task
                var minLevel = 0;
                var maxLevel = 4;
                //Retreive the level default
                var levelDefaults = Db.GetAllLevelDefaultsAsList();
                // With several level-default rows, the last row's levels win. With none, the range
                // stays 0 to 4.
                foreach (var ld in levelDefaults)
                {
                    minLevel = ld.MinLevel;
                    maxLevel = ld.MaxLevel;
                }
                // Create new framework template.
                var framework = new FrameworkTemplate();
                framework.Created = DateTime.Now;
                framework.Name = fwName;
                framework.Description = "Competency Framework for Task " + task.Name;
                framework.ExpiryDate = null;
                framework.Author = (Guid)user.Id;
                framework.Master = false;
                framework.Organisation = (Guid)GetOrganisation(user).Id;
                framework.Status = FrameworkTemplate.FrameworkStatus.Draft;
                framework.Availability = DateTime.UtcNow;
                framework.Updated = DateTime.UtcNow;
                framework.Version = 1;
                framework.Visualise = false;
                framework.MetaLabel1 = "Task";
                framework.MetaValue1 = metaValue1;
                framework.MetaLabel2 = null;
                framework.MetaValue2 = null;
                framework.Type = FrameworkTemplate.FrameworkType.Task;
                framework.TypeId = task.Id;
                framework.MinLevel = minLevel;
                framework.MaxLevel = maxLevel;
                //Save the framework in the database
                var newFramework = Db.SaveFrameworkTemplate(framework);
                // Create a version record for the new framework
                var version = new Versioning();
                // A first version record points ObjectId and SourceObjectId at the same framework,
                // so it is its own source. Later versions keep this source id.
                version.Created = DateTime.Now;
                version.CreatedBy = (Guid)user.Id;
                version.ObjectId = (Guid)newFramework.Id;
                version.SourceObjectId = (Guid)newFramework.Id;
                version.Version = 1;
                version.Status = Versioning.VersionStatus.Draft;
                Vs.SaveVersion(version);
                newFrameworkId = newFramework.Id;
                //Create evidence items for the new framework
                var comps = Db.GetCompetenciesByParentIdAsList((Guid)newFramework.Id);
                if (comps.Count > 0)
                {
                    foreach (var comp in comps)
                    {
                        var compId = (Guid)comp.Id;
                        //Create learner evidence item
                        var ediC = new EvidenceItem()
                        {
                            Active = true,
                            EvidenceType = EvidenceItem.EvidenceObjectType.Learner,
                            PrimaryObjectId = compId,
                            SecondaryObjectId = newFramework.Id,
                            Mandatory = false,
                            Updated = DateTime.UtcNow
                        };
                        _em.SaveEvidenceItem(ediC);
                        //Create supervisor evidence item
                        var ediS = new EvidenceItem()
                        {
                            Active = true,
                            EvidenceType = EvidenceItem.EvidenceObjectType.Supervisor,
                            PrimaryObjectId = compId,
                            SecondaryObjectId = newFramework.Id,
                            Mandatory = false,
                            Updated = DateTime.UtcNow
                        };
                        _em.SaveEvidenceItem(ediS);
                    }
                }
            }
            else
            {
                // Task fields may have changed since the framework was created, so the derived
                // name and values are written again on each GET.
                var nFram = Db.GetFrameworkTemplateById((Guid)newFrameworkId);
                nFram.Name = fwName;
                nFram.Description = "Competency Framework for Task " + task.Name;
                nFram.MetaValue1 = metaValue1;
                Db.UpdateFrameworkTemplate(nFram);
            }
            ViewBag.NewFrameworkId = newFrameworkId;
            // Reloaded after the create-or-update above, so the view model reflects what was
            // saved.
            var framewrk = Db.GetFrameworkTemplateById((Guid)newFrameworkId);
            Guid? selectedFrameworkId = null;
            if (frId != null)
            {
                selectedFrameworkId = frId;
            }
            // Reset before GetFrameworkTemplates runs, because that method can set it to an
            // organisation default.
            ViewBag.SelectedFramework = null;
            //Get list of frameworks
            var fwTemplates = GetFrameworkTemplates(user, nsanAdmin);
            // Maps framework id strings to names for the dropdown. Dictionary order follows the
            // list, so organisation defaults come first.
            var dict = fwTemplates.Distinct().ToDictionary(frameworkTemplate => frameworkTemplate.Id.ToString(), frameworkTemplate => frameworkTemplate.Name);
            var fId = Guid.Empty;
            //Select framework based on what's passed
            if (frId != null)
            {
                // An explicit frId from the query string takes priority over any default.
                ViewBag.SelectedFramework = frId;
            }
            else
            {
                var org = GetOrganisation(user);

                //Set default framework of the organisation.
                var exists = false;
                // If the organisation has several default frameworks, the last one becomes the
                // selection and comparison id.
                var fwdefs = Db.GetFrameworkDefaultAsList((Guid)org.Id);
                foreach (var defaultFw in fwdefs)
                {
                    exists = true;
                    ViewBag.SelectedFramework = defaultFw.Id.ToString();
                    fId = (Guid)defaultFw.Id;
                }
                //If no default, set to topmost framework in list
                if (!exists && dict.Any())
                {
                    // With no default, the first listed framework is used, which is a master
                    // framework when any exist.
                    ViewBag.SelectedFramework = dict.First().Key;
                    fId = new Guid(dict.First().Key);
                }
            }
            //If framework has a version greater than 1, query top-level comps assigned to earlier frameworks
            if (framewrk.Version > 1)
            {
                // For version 2 or later, the task framework exactly one version lower is added to
                // the list and becomes the comparison id. For example, a version 3 framework picks
                // the version 2 one.
                var oldframewrks = Db.GetFrameworkTemplatesAssessmentByTaskAsList((Guid)task.Id);
                foreach (var oldFw in oldframewrks)
                {
                    if ((framewrk.Version - 1) == oldFw.Version)
                    {
                        dict.Add(oldFw.Id.ToString(), oldFw.Name);
                        if (frId == null)
                        {
                            ViewBag.SelectedFramework = oldFw.Id;
                        }
                        fId = (Guid)oldFw.Id;
                        break;
                    }
                }
            }
            // The dropdown is shown sorted by framework name, not in insertion order.
            ViewBag.Frameworks = dict.OrderBy(d => d.Value).ToList();
            // The left tree shows the framework chosen in the query string, otherwise the default
            // or earlier-version framework chosen above.
            ViewBag.OldFramework = selectedFrameworkId != null
                ? Db.CompetencyHtml((Guid)selectedFrameworkId, false)
                : Db.CompetencyHtml(fId, false);

            // The task framework's tree is renamed to tree2 so it does not share the element id of
            // the comparison tree on the same page.
            ViewBag.NewFramework = Db.CompetencyHtml((Guid)newFrameworkId, false).Replace("id='tree'", "id='tree2'");
            ViewBag.TaskId = task.Id;
            ViewBag.Framework = true;
            //Get framework collection
            var frameworks = Db.GetAllFrameworkTemplatesByTaskAsList((Guid)task.Id);
            // ViewBag.Framework is false when the task has no frameworks.
            if (frameworks.Count == 0)
            {
                ViewBag.Framework = false;
            }
            // The competency list cached for Save always follows the explicit frId when one was
            // given.
            if (frId != null)
            {
                fId = (Guid)frId;
            }
            // Save reads this session list when copying competencies into the task framework, so
            // it must be set on each page load.
            var selectedFrameworkCompetencies = PopulateFramework(fId);
            Session["SelectedOldFramework"] = selectedFrameworkCompetencies;
           
            return View(framewrk);
        }
        /// <summary>
        /// Gets framework templates
        /// </summary>
        /// <param name="user"></param>
        /// <param name="nsanAdmin"></param>
        /// <returns></returns>
        protected List<FrameworkTemplate> GetFrameworkTemplates(User user, bool nsanAdmin)
        {
            //Get framworks
            var frameworks = new List<FrameworkTemplate>();
            // The organisation is needed only on the non-admin path, but it is fetched on both.
            var org = GetOrganisation(user);
            if (nsanAdmin)
            {
                // Administrators get every published framework, with no master, organisation or
                // default ordering.
                frameworks = Db.GetFrameworkTemplatesByStatusAsList(FrameworkTemplate.FrameworkStatus.Published);
                return frameworks;
            }
            // Other users see published master frameworks first, then those published by their
            // organisation and its direct child organisations.
            var masterFrameworks = Db.GetAllPublishedMasterFrameworkTemplatesAsList();
            frameworks.AddRange(masterFrameworks);
            if (org != null)
            {
                if (org.Id != null)
                {
                    frameworks.AddRange(Db.GetFrameworkTemplatesByPublishedOrganisationAsList((Guid)org.Id));
                }
                // Only the direct children are read here. Deeper descendants are not visited.
                var orgs = org.Children;
                foreach (var og in orgs)
                {
                    if (og.Id != null)
                    {
                        frameworks.AddRange(Db.GetFrameworkTemplatesByPublishedOrganisationAsList((Guid)og.Id));
                    }
                }
                if (org.Id != null)
                {
                    // Each organisation default is removed from wherever it appears and put at the
                    // front, so a default already in the list is not shown twice.
                    var defs = Db.GetFrameworkDefaultAsList((Guid)org.Id);
                    foreach (var def in defs)
                    {
                        // Removal uses the list's equality for FrameworkTemplate, and an absent
                        // default is simply inserted.
                        frameworks.Remove(def);
                        frameworks.Insert(0, def);
                        ViewBag.SelectedFramework = def.Id;
                    }
                }
            }
            return frameworks;
        }
        /// <summary>
        /// Validate the save of a competency.
        /// </summary>
        /// <param name="compId"></param>
        /// <param name="id"></param>
        /// <param name="parentId"></param>
        /// <param name="competency"></param>
        /// <returns></returns>
        [HttpPost]
        public string Validate(string compId, string id, string parentId, bool competency)
        {
            // Returns the strings "true" or "false" for the client script. A parent may hold
            // either category children or plain competencies, never both, and a placement that
            // would mix them is rejected.
            var valid = "true";
            var comp = new Competency();
            // Without a parentId, the parent is taken as the last child of the framework id, the
            // last column of the framework.
            if (string.IsNullOrEmpty(parentId))
            {
                var phead = Db.GetCompetenciesByParentIdAsList(new Guid(id));
                foreach (var parent in phead)
                {
                    comp = parent;
                }
            }
            else
            {
                //get the parent competency object.
                comp = Db.GetCompetencyById(new Guid(parentId));
            }
            // When no parent is found, its Id is null and the placement is accepted as "true".
            if (comp.Id != null)
            {
                //Find the child competencies of the parent
                var compCollection = Db.GetCompetenciesByParentIdAsList((Guid)comp.Id);
                //Check if column already has competencies in this iteration
                var hasCompetencyChildren = false;
                var hasCategoryChildren = false;
                // A child with a Category counts as a category child. One without a Category
                // counts as a competency child.
                foreach (var nc in compCollection)
                {
                    if (nc.Category != null)
                    {
                        hasCategoryChildren = true;
                    }
                    if (nc.Category == null)
                    {
                        hasCompetencyChildren = true;
                    }
                }
                // Adding a competency where categories exist is refused, and adding a category
                // where competencies exist is refused.
                if (hasCategoryChildren)
                {
                    if (competency)
                    {
                        valid = "false";
                    }
                }
                if (!competency)
                {
                    if (hasCompetencyChildren)
                    {
                        valid = "false";
                    }
                }
            }
            return valid;
        }
        /// <summary>
        /// Save the command.
        /// </summary>
        /// <param name="compId"></param>
        /// <param name="id"></param>
        /// <param name="parentId"></param>
        /// <returns></returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Save(string compId, string id, string parentId)
        {
            // Same role gate as the GET Index, because this action changes the framework.
            if (!IsInRole(GetUser().UserName, "BR_AdminManageTasksAccess"))
            {
                return RedirectToAction("Index", "Index");
            }
            List<FrameworkCompetencies> frameworkComps;
            // Prefers the competency list cached by the GET Index. If the session has lost it, the
            // list is rebuilt from the framework of the competency being moved.
            if (Session["SelectedOldFramework"] != null)
            {
                frameworkComps = Session["SelectedOldFramework"] as List<FrameworkCompetencies>;
            }
            else
            {
                // compId must parse as a Guid here, or the Guid constructor throws.
                var comp = Db.GetCompetencyById(new Guid(compId));
                frameworkComps = PopulateFramework(comp.Framework);
            }
            // The returned text goes straight back to the client. The ViewBag tree set afterwards
            // is not part of that response.
            var val = CompetencyContent.Save(compId, id, parentId, frameworkComps);
            ViewBag.NewFramework = Db.CompetencyHtml(new Guid(id), false).Replace("id='tree'", "id='tree2'");
            return Content(val);
        }

        /// <summary>
        /// Index post method
        /// </summary>
        /// <param name="collection"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        [ValidateInput(false)]
        [ValidateAntiForgeryToken]
        [HttpPost]
        public ActionResult Index(FormCollection collection, Guid id)
        {
            if (!IsInRole(GetUser().UserName, "BR_AdminManageTasksAccess"))
            {
                return RedirectToAction("Index", "Index");
            }
            // The button caption from the submitted form picks the action, so the captions must
            // match these strings exactly.
            var btn1 = Request.Params["btn1"];
            var newFwId = collection["newFrameworkId"];
            var fw = Db.GetFrameworkTemplateById(new Guid(newFwId));
            // Reset clears the task framework's content but keeps the framework record itself.
            if (btn1 == "Reset")
            {
                //Delete all competencies
                var comps = Db.GetCompetenciesByFrameworkAsList(new Guid(newFwId));
                //Remove all top-level competencies (but not columns).
                foreach (var com in comps)
                {
                    // Competencies whose parent is the framework are its columns and are kept.
                    // Every deeper competency is deleted.
                    if (com.ParentId != new Guid(newFwId))
                    {
                        Db.DeleteCompetency(com);
                    }
                }
                //Delete any existing evidence items and responses.
                var eds = _em.GetAllEvidenceItemsBySecondaryObjectId(new Guid(newFwId), true).ToList();
                // Each evidence item's responses are deleted before the item itself.
                foreach (var ed in eds.ToList())
                {
                    if (ed.Id != null)
                    {
                        var edr = _em.GetAllEvidenceResponsesByEvidenceItemId((Guid)ed.Id).ToList();
                        foreach (var er in edr)
                        {
                            _em.DeleteEvidenceResponse(er);
                        }
                    }
                    _em.DeleteEvidenceItem(ed);
                }
                // After a reset the page reloads with activate set to true.
                return RedirectToAction("Index", "TaskFrameworkSelect", new { reset = "false", activate = "true", id });
            }
            if (btn1 == "Back")
            {
                return RedirectToAction("Edit", "Task", new { id = fw.TypeId });
            }
            if (btn1 == "Edit competencies")
            {
                return RedirectToAction("IndexTask", "Competency", new { id = fw.Id });
            }
            // Publishing changes only the status and update time. Competencies and evidence are
            // left as they are.
            if (btn1 == "Publish")
            {
                fw.Status = FrameworkTemplate.FrameworkStatus.Published;
                fw.Updated = DateTime.UtcNow;
                Db.UpdateFrameworkTemplate(fw);
                return RedirectToAction("Index", "TaskFrameworkSelect", new { reset = "false", activate = "false", error = "true", id });
            }
            // Archives the current framework and creates a draft successor with a copied setup.
            if (btn1 == "Create new version")
            {
                // The current framework is archived before its successor is created.
                fw.Status = FrameworkTemplate.FrameworkStatus.Archived;
                fw.Updated = DateTime.UtcNow;
                Db.UpdateFrameworkTemplate(fw);
                // The new version number is one more than the last Version in the framework's
                // version records. For example, records holding only version 1 give 2, and no
                // records give 1.
                var vers = 0;
                if (fw.Id != null)
                {
                    var versions = Vs.GetAllVersionsByObjectId((Guid)fw.Id);
                    if (versions != null)
                    {
                        foreach (var version in versions)
                        {
                            vers = version.Version;
                        }
                    }
                }
                var username = HttpContext.Profile.UserName;
                var user = SYNEMEX.PDL.Users.Domain.User.GetByUserName(username);
                var userId = user.Id;
                if (userId != null)
                {
                    // Metadata and level range are copied over, OriginalFramework points back to
                    // the archived framework, and Type and TypeId keep it attached to the same
                    // task.
                    var fwt = new FrameworkTemplate()
                    {
                        Created = DateTime.Now,
                        Name = fw.Name,
                        Description = fw.Description,
                        ExpiryDate = fw.ExpiryDate,
                        Author = (Guid)userId,
                        Master = fw.Master,
                        Organisation = fw.Organisation,
                        Status = FrameworkTemplate.FrameworkStatus.Draft,
                        Availability = DateTime.UtcNow,
                        Updated = DateTime.UtcNow,
                        Version = vers + 1,
                        Visualise = false,
                        MetaLabel1 = fw.MetaLabel1,
                        MetaValue1 = fw.MetaValue1,
                        MetaLabel2 = fw.MetaLabel2,
                        MetaValue2 = fw.MetaValue2,
                        MetaLabel3 = fw.MetaLabel3,
                        MetaValue3 = fw.MetaValue3,
                        MetaLabel4 = fw.MetaLabel4,
                        MetaValue4 = fw.MetaValue4,
                        MetaLabel5 = fw.MetaLabel5,
                        MetaValue5 = fw.MetaValue5,
                        MaxLevel = fw.MaxLevel,
                        MinLevel = fw.MinLevel,
                        OriginalFramework = fw.Id,
                        Type = fw.Type,
                        TypeId = fw.TypeId
                    };
                    // The saved template supplies the id used for the evidence items, criteria and
                    // version record below.
                    var newFwt = Db.SaveFrameworkTemplate(fwt);
                    // Create evidence items for the new framework
                    if (newFwt.Id != null)
                    {
                        // For each competency directly under the new framework, learner and
                        // supervisor evidence items are created as on first creation.
                        var comps = Db.GetCompetenciesByParentIdAsList((Guid)newFwt.Id);
                        if (comps.Count > 0)
                        {
                            foreach (var comp in comps)
                            {
                                if (comp.Id != null)
                                {
                                    var compId = (Guid)comp.Id;
                                    //Create learner evidence item
                                    var ediC = new EvidenceItem()
                                    {
                                        Active = true,
                                        EvidenceType = EvidenceItem.EvidenceObjectType.Learner,
                                        PrimaryObjectId = compId,
                                        SecondaryObjectId = newFwt.Id,
                                        Mandatory = false,
                                        Updated = DateTime.UtcNow
                                    };
                                    _em.SaveEvidenceItem(ediC);
                                    //Create supervisor evidence item
                                    var ediS = new EvidenceItem()
                                    {
                                        Active = true,
                                        EvidenceType = EvidenceItem.EvidenceObjectType.Supervisor,
                                        PrimaryObjectId = compId,
                                        SecondaryObjectId = newFwt.Id,
                                        Mandatory = false,
                                        Updated = DateTime.UtcNow
                                    };
                                    _em.SaveEvidenceItem(ediS);
                                    if (fw.Id != null)
                                    {
                                        //Create copies of the assessment criteria of the firstlevel competency of the same name (or of the only one)
                                        var oldCompetencies = Db.GetCompetenciesByParentIdAsList((Guid)fw.Id);
                                        // Assessment criteria are copied from the old framework's
                                        // top-level competency with the same name. When the old
                                        // framework has exactly one top-level competency, that one
                                        // is used whatever its name.
                                        foreach (var oldCompetency in oldCompetencies.Where(o => oldCompetencies.Count == 1 || o.Name == comp.Name))
                                        {
                                            var criteria = Db.GetAssessmentCriteriaByCompetencyAsList(oldCompetency);
                                            foreach (var ac in criteria)
                                            {
                                                var newAc = new AssessmentCriteria()
                                                {
                                                    Level = ac.Level,
                                                    Text = ac.Text,
                                                    Updated = DateTime.UtcNow,
                                                    CompetencyId = compId
                                                };
                                                Db.SaveAssessmentCriteria(newAc);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    //Create versioning record for new framewrk
                    if (fw.Id != null)
                    {
                        // The source id is taken from the last version record of the old
                        // framework, so every version of a task framework points to the same
                        // source. It falls back to the old framework's own id.
                        var sourceObjectId = (Guid)fw.Id;
                        var versions = Vs.GetAllVersionsByObjectId((Guid)fw.Id);
                        if (versions != null)
                        {
                            foreach (var version in versions)
                            {
                                sourceObjectId = version.SourceObjectId;
                            }
                        }
                        if (newFwt.Id != null)
                        {
                            // The record is stored with status Archived and the new framework's
                            // version number.
                            var ver = new Versioning()
                            {
                                Created = DateTime.Now,
                                CreatedBy = (Guid)userId,
                                ObjectId = (Guid)newFwt.Id,
                                SourceObjectId = sourceObjectId,
                                Version = newFwt.Version,
                                Status = Versioning.VersionStatus.Archived
                            };
                            Vs.SaveVersion(ver);
                        }
                    }
                }
                return RedirectToAction("Index", "TaskFrameworkSelect", new { reset = "false", activate = "true", id });
            }
            // No known button was pressed: the page reloads with the chosen comparison framework
            // passed as frId when the form supplied one.
            var frameworkId = collection["Framework"];
            if (frameworkId != null)
            {
                return RedirectToAction("Index", "TaskFrameworkSelect", new { reset = "false", activate = "false", id, frId = frameworkId });
            }
            else
            {
                return RedirectToAction("Index", "TaskFrameworkSelect", new { reset = "false", activate = "false", id });
            }
        }
        /// <summary>
        /// Gets the colour for a competency.
        /// </summary>
        /// <param name="compId"></param>
        /// <returns></returns>
        [HttpPost]
        public string GetColour(string compId)
        {
            // Returns an empty string for a competency without a category or with an empty
            // category id.
            var colour = "";
            var comp = Db.GetCompetencyById(new Guid(compId));
            // If a category has several catalogue rows, the last row's hex colour is returned.
            if (comp.Category != null)
            {
                if (comp.Category != Guid.Empty)
                {
                    var colours = Db.GetCompetencyCatalogueByCategoryAsList((Guid)comp.Category);
                    foreach (var cc in colours)
                    {
                        colour = cc.HexColour;
                    }
                }
            }
            return colour;
        }
    }
}
