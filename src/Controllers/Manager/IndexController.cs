/*
 * An MVC controller that lists, deletes, archives and versions framework templates for the
 * signed-in user. Index runs a once-per-session expiry sweep, works out the user's roles and
 * organisation, gathers the visible templates, then filters, sorts and pages them. Delete, Archive
 * and Version each load one template, check CanChange, and then change the template together with
 * its Versioning rows and organisation link rows. Version clones a template and copies its
 * competencies, criteria and evidence items through the recursive Save, which calls ParentTarget
 * and ParentEvidence when a competency has nothing of its own. Shared state is the base class's Db
 * and Context, the two context fields, and Session["expired"].
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using SYNEMEX.Categories;
using SYNEMEX.Database.DAO;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using SYNEMEX.Database.DAO.Components.Organisations.Models;
using SYNEMEX.PDL.EvidenceManager.Dao;
using SYNEMEX.PDL.EvidenceManager.Domain;
using SYNEMEX.PDL.FrameworkManager.Dao;
using SYNEMEX.PDL.Organisations.Domain;
using SYNEMEX.PDL.Users.Domain;
using PagedList;
using SYNEMEX.PDL.Versioning.Dao;
using log4net;
using static SYNEMEX.Database.DAO.Components.FrameworkManager.Models.Competency;
using SYNEMEX.PDL.Versioning.Domain;
using System.Data.Entity;
using EntityFramework.Extensions;

namespace FrameworkManager.Controllers.Manager
{
    /// <summary>
    /// Every action needs an authenticated user, and ASP.NET request validation is turned off for
    /// the whole controller, so values such as searchString reach the actions as they were sent.
    /// </summary>
    [Authorize]
    [ValidateInput(false)]
    public class IndexController : BaseController
    {
        /// <summary>
        /// Evidence item store used by Version, Save and ParentEvidence; one instance lives for the
        /// life of the controller.
        /// </summary>
        private readonly EvidenceManagerContext _em = new EvidenceManagerContext();
        /// <summary>
        /// Versioning store used by Delete, Archive and Version; the static GetVersion cannot reach
        /// this field and creates its own context instead.
        /// </summary>
        private readonly VersioningContext Vs = new VersioningContext();

        /// <summary>
        /// Parameterless constructor; the implicit base() call leaves Db, Context and the logger to
        /// the base class's parameterless constructor.
        /// </summary>
        public IndexController()
        {

        }

        /// <summary>
        /// Hands the supplied context, logger and data access object to the base class, which
        /// exposes them as Context and Db to the actions below.
        /// </summary>
        public IndexController(
            SYNEMEXContext context
            , ILog logger
            , FrameworkManagerDao db
        ):base(context, logger, db)
        {

        }

        /// <summary>
        /// Marks every template whose expiry date has passed as Expired, whatever its current
        /// status (Archived ones included), saving each one separately. It then sets a session
        /// marker so Index runs the sweep at most once per session.
        /// </summary>
        protected void CheckExpiredFrameworks()
        {
            var frameworkTemplates = Db.GetAllFrameworkTemplatesAsList();

            foreach (var ft in frameworkTemplates)
            {
                // Templates with no expiry date are never expired; the comparison uses local time.
                if (ft.ExpiryDate != null)
                {
                    if (ft.ExpiryDate < DateTime.Now)
                    {
                        ft.Status = FrameworkTemplate.FrameworkStatus.Expired;
                        Db.UpdateFrameworkTemplate(ft);
                    }

                }
            }

            // Index only tests this key for null, so any stored value suppresses later sweeps in
            // the same session.
            Session["expired"] = "done";

        }

        /// <summary>
        /// sortOrder picks the sort key, searchString is a newly typed search, currentFilter
        /// carries the previous search across paging links, and archive or cbArchived decide
        /// whether archived templates are included.
        /// </summary>
        public ViewResult Index(string sortOrder, string currentFilter, string searchString, int? page, List<string> cbArchived = null, bool? archive = null)
        {
            using (var db = new SYNEMEXContext())
            {
                ViewBag.CurrentSort = sortOrder;
                // Each header link toggles its column. With no sortOrder the Name link carries
                // "Name_desc"; once the list is at "Name_desc" the Name link carries "", which
                // falls to the default ascending sort. The Date link carries "Date_desc" only
                // while the list is at "Date", and "Date" otherwise.
                ViewBag.NameSortParm = String.IsNullOrEmpty(sortOrder) ? "Name_desc" : "";
                ViewBag.DateSortParm = sortOrder == "Date" ? "Date_desc" : "Date";
                ViewBag.StatusSortParm = sortOrder == "Status" ? "Status_desc" : "Status";

                var username = HttpContext.Profile.UserName;

                var roles = Roles.GetRolesForUser(username);

                var norviliaAdmin = false;
                var employerAdmin = false;
                var viewWheel = false;

                // Matching is exact and case-sensitive. The three system admin names set
                // norviliaAdmin, the two employer admin names set employerAdmin, and every one of
                // these plus BR_ViewFrameworkMapAccess sets viewWheel.
                foreach (var role in roles)
                {
                    if (role == "SystemAdmin") { norviliaAdmin = true; viewWheel = true; }
                    if (role == "Sys Administrator") { norviliaAdmin = true; viewWheel = true; }
                    if (role == "BR_SystemAdmin") { norviliaAdmin = true; viewWheel = true; }
                    if (role == "EmployerAdmin") { employerAdmin = true; viewWheel = true; }
                    if (role == "BR_EmployerAdmin") { employerAdmin = true; viewWheel = true; }
                    if (role == "BR_ViewFrameworkMapAccess") { viewWheel = true; }
                }

                //Is the current logonned on user a system administrator
                ViewBag.norviliaAdmin = norviliaAdmin;

                //Is the current logonned on user an Employer administrator
                ViewBag.employerAdmin = employerAdmin;

                ViewBag.viewWheel = viewWheel;

                // GetOrganisation comes from the base class; the organisation it returns decides
                // which templates this user sees.
                var user = SYNEMEX.PDL.Users.Domain.User.GetByUserName(username);
                var organisation = GetOrganisation(user);

                // The sweep runs before the query so that templates which have just expired
                // already show their new status on the first listing of the session.
                if (Session["expired"] == null)
                {
                    CheckExpiredFrameworks();
                }

                // If no organisation (or one without an id) comes back, the user and organisation
                // lookups are repeated once.
                if (organisation == null || organisation.Id == null)
                {
                    user = SYNEMEX.PDL.Users.Domain.User.GetByUserName(username);
                    organisation = GetOrganisation(user);
                }

                //return results according to role/organisation
                ViewBag.Organisation = organisation.Id;

                // The view receives the user's own organisation id followed by the ids of its
                // direct children, one level deep only.
                var organisationId = organisation.Id.Value;
                var rs = Organisation.GetById(organisationId);
                var organisationList = new List<Guid>();
                organisationList.Add(rs.Id.Value);

                var rsOrganisations = rs.Children;
                foreach (Organisation rsOrg in rsOrganisations)
                {
                    organisationList.Add(rsOrg.Id.Value);
                }

                ViewBag.OrganisationList = organisationList;

                // Is there anything from the last operation
                ViewBag.Success = false;
                // Only the exact value "true" sets a flag. For example, Delete redirects with
                // Deleted=true, and a failed Version redirects with Updated=false, which leaves
                // Updated false.
                var result = Request.QueryString["Success"];
                if (!String.IsNullOrEmpty(result))
                {
                    if (result == "true")
                        ViewBag.Success = true;
                }

                ViewBag.Deleted = false;
                var result1 = Request.QueryString["Deleted"];
                if (!String.IsNullOrEmpty(result1))
                {
                    if (result1 == "true")
                        ViewBag.Deleted = true;
                }

                ViewBag.Updated = false;
                var result2 = Request.QueryString["Updated"];
                if (!String.IsNullOrEmpty(result2))
                {
                    if (result2 == "true")
                        ViewBag.Updated = true;
                }

                // An explicit archive argument wins, even when it is false; cbArchived is then
                // ignored. Otherwise any element in cbArchived, whatever its text, turns archive
                // mode on, while a null or empty list leaves it off.
                ViewBag.Archive = false;

                // If the user has asked for the Archived ones
                if (archive != null)
                {
                    if ((bool)archive)
                    {
                        ViewBag.Archive = true;
                    }
                }
                else if (cbArchived != null)
                {
                    foreach (var c in cbArchived)
                    {
                        ViewBag.Archive = true;
                    }
                }

                // If we are a Ssc Admin we see all framework templates from all organisations
                IEnumerable<FrameworkTemplate> frameworkTemplates;

                // System administrators get every template, with the archive flag passed through
                // to the query.
                if (norviliaAdmin)
                {
                    // Everyone else starts from the published master templates and adds the
                    // templates of their own organisation and of each direct child. When archive
                    // mode is off, false is passed to each organisation query.
                    frameworkTemplates = from frDbs in Db.GetAllFrameworkTemplatesAsList((bool)ViewBag.Archive) select frDbs;
                }
                else
                {
                    // If we are a Master Admin we see all of the master framework templates
                    frameworkTemplates = Db.GetAllPublishedMasterFrameworkTemplatesAsList();

                    if (organisation != null)
                    {
                        if ((bool)ViewBag.Archive)
                        {
                            // Check the database
                            frameworkTemplates = frameworkTemplates.Concat(Db.GetFrameworkTemplatesByOrganisation((Guid)organisation.Id));
                        }
                        else
                        {
                            // Check the database
                            frameworkTemplates = frameworkTemplates.Concat(Db.GetFrameworkTemplatesByOrganisation((Guid)organisation.Id, false));
                        }


                        // If we are a Org Admin we see all framework templates that we own and those of our child organisations
                        var children = organisation.Children;

                        // Do the children - We need more if we are an organisation and if we are looking at all
                        if ((bool)ViewBag.Archive)
                        {
                            // Aggregate folds each child organisation onto the running sequence,
                            // calling the organisation query for that child as it goes.
                            frameworkTemplates = children.Aggregate(frameworkTemplates, (current, organisation1) => organisation1.Id == null ? null : current.Concat(Db.GetFrameworkTemplatesByOrganisation((Guid)organisation1.Id)));
                        }
                        else
                        {
                            frameworkTemplates = children.Aggregate(frameworkTemplates, (current, organisation1) => organisation1.Id == null ? null : current.Concat(Db.GetFrameworkTemplatesByOrganisation((Guid)organisation1.Id, false)));
                        }
                    }

                    // Only want the distinct ones
                    frameworkTemplates = from frDbs in frameworkTemplates.Distinct() select frDbs;
                }

                // A new search always goes back to page 1, even an empty one. When searchString is
                // absent, as on a paging link, the earlier filter from currentFilter is reused.
                if (searchString != null)
                    page = 1;
                else
                    searchString = currentFilter;

                ViewBag.CurrentFilter = searchString;

                if (!String.IsNullOrEmpty(searchString))
                {
                    // The match is case-insensitive because both sides are upper-cased, and the
                    // search text is trimmed. A null Description counts as empty, so such a
                    // template can still match on its Name. The filter runs in memory over the
                    // combined sequence.
                    frameworkTemplates = frameworkTemplates.Where(
                      s => s.Name.ToUpper().Contains(searchString.Trim().ToUpper()) || (s.Description ?? "").ToUpper().Contains(searchString.Trim().ToUpper()));
                }


                // The default branch covers a null, empty or unknown sortOrder, so any other value
                // sorts by Name ascending.
                switch (sortOrder)
                {
                    case "Name_desc":
                        frameworkTemplates = frameworkTemplates.OrderByDescending(s => s.Name);
                        break;
                    case "Date":
                        frameworkTemplates = frameworkTemplates.OrderBy(s => s.Created);
                        break;
                    case "Date_desc":
                        frameworkTemplates = frameworkTemplates.OrderByDescending(s => s.Created);
                        break;
                    case "Status":
                        frameworkTemplates = frameworkTemplates.OrderBy(s => s.Status);
                        break;
                    case "Status_desc":
                        frameworkTemplates = frameworkTemplates.OrderByDescending(s => s.Status);
                        break;
                    default:  // Name ascending 
                        frameworkTemplates = frameworkTemplates.OrderBy(s => s.Name);
                        break;
                }

                // Pages hold ten items. A missing page number means page 1; for example, 23
                // matches on page 3 show items 21 to 23.
                int pageSize = 10;
                int pageNumber = (page ?? 1);

                return View(
                    frameworkTemplates.ToPagedList(pageNumber, pageSize));
            }
        }


        /// <summary>
        /// Removes a template and everything that links to it, in this order: versioning rows that
        /// use it as their source, versioning rows that use it as their object, its organisation
        /// link row, and finally the template itself. An empty id skips all of this and still
        /// redirects with Deleted=true. An id that is not a GUID throws in the Guid constructor.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Delete(string id)
        {
            if (!String.IsNullOrEmpty(id))
            {
                var framework = Db.GetFrameworkTemplateById(new Guid(id));
                // An unauthorised request returns to the list without any status flag.
                if (!CanChange(framework))
                    return RedirectToAction("Index");

                if (framework.Id != null)
                {
                    // The rows are read into a list before any are deleted, so the loop does not
                    // enumerate a query while that query's rows are being removed.
                    var versions = Vs.GetAllVersionsBySourceObjectId(framework.Id.Value).ToList();
                    foreach (var v in versions)
                    {
                        Vs.DeleteVersion(v);
                    }
                }

                // Need to be careful here because we might have also deleted a framework template that itself was the latest version of the select source object id
                // If so we need to check here and delete the version link as well.
                // Check for current GUID
                if (framework.Id != null)
                {
                    var versions = Vs.GetAllVersionsByObjectId(framework.Id.Value).ToList();
                    foreach (var v in versions)
                    {
                        Vs.DeleteVersion(v);
                    }

                    // Delete() from EntityFramework.Extensions issues one bulk delete in the
                    // database without loading entities. It removes only the link between this
                    // template and its owning organisation.
                    Context.OrganisationFrameworks
                        .Where(
                            a =>
                                a.FrameworkId == framework.Id &&
                                a.OrganisationId == framework.Organisation).Delete();
                }

                Db.DeleteFrameworkTemplate(framework);
            }

            return RedirectToAction("Index", new { Deleted = "true" });
        }

        /// <summary>
        /// This action has no HttpPost attribute, so it also answers GET requests. It sets the
        /// template to Archived with a UTC timestamp, then marks as Archived each versioning row
        /// whose object is this template. Rows that use it only as their source keep their status.
        /// </summary>
        public ActionResult Archive(string id)
        {
            if (!String.IsNullOrEmpty(id))
            {
                var framework = Db.GetFrameworkTemplateById(new Guid(id));
                if (!CanChange(framework))
                    return RedirectToAction("Index");
                framework.Status = FrameworkTemplate.FrameworkStatus.Archived;
                framework.Updated = DateTime.UtcNow;
                Db.UpdateFrameworkTemplate(framework);

                // Need to be careful here because we might have also archived a framework template that itself was the latest version of the select source object id
                // If so we need to check here and update the version link as well.
                if (framework.Id != null)
                {
                    var versions = Vs.GetAllVersionsByObjectId(framework.Id.Value).ToList();
                    foreach (var v in versions)
                    {
                        v.Status = Versioning.VersionStatus.Archived;
                        Vs.UpdateVersion(v);
                    }
                }
            }

            return RedirectToAction("Index", new { Updated = "true" });

        }

        /// <summary>
        /// The list's rule for its Version, Archive and Delete links: a system administrator, or an
        /// employer administrator of the framework's organisation or of its parent organisation.
        /// </summary>
        private bool CanChange(FrameworkTemplate framework)
        {
            // System admin roles pass before the organisation is looked up. Employer admins pass
            // only for templates owned by their own organisation or by a direct child of it;
            // grandchildren are not checked.
            var username = HttpContext.Profile.UserName;
            var roles = Roles.GetRolesForUser(username);
            if (roles.Any(role => role == "SystemAdmin" || role == "Sys Administrator" || role == "BR_SystemAdmin"))
                return true;

            var organisation = GetOrganisation(SYNEMEX.PDL.Users.Domain.User.GetByUserName(username));
            return roles.Any(role => role == "EmployerAdmin" || role == "BR_EmployerAdmin") && organisation != null
                && (organisation.Id == framework.Organisation || organisation.Children.Any(o => o.Id == framework.Organisation));
        }

        /// <summary>
        /// Static, so views can call it without a controller. The result is the Version of the last
        /// row the query enumerates, or "1" when there is none or the template has no id. For
        /// example, rows enumerated as 2 then 3 give "3", so the result depends on the order the
        /// store returns. Invariant culture keeps the digits free of local formatting.
        /// </summary>
        public static string GetVersion(FrameworkTemplate fw)
        {
            var version = "1";

            if (fw.Id != null)
            {
                var versions = new VersioningContext().GetAllVersionsByObjectId(fw.Id.Value);

                if (versions!=null)
                    foreach (var v in versions)
                    {
                        version = v.Version.ToString(CultureInfo.InvariantCulture);
                    }
            }

            return version;
        }

        /// <summary>
        /// Creates a new Development copy of a template, one version higher than the source, and
        /// then opens it in the Edit controller. It redirects with Updated=false when the id is
        /// empty, no username is available, or the user has no id.
        /// </summary>
        public ActionResult Version(string id)
        {
            if (!String.IsNullOrEmpty(id))
            {
                var fw = Db.GetFrameworkTemplateById(new Guid(id));
                if (!CanChange(fw))
                    return RedirectToAction("Index");

                // The last versioning row wins here as well. A source with no rows gives 0, so the
                // copy becomes version 1; a source whose last row says 2 gives a copy at version
                // 3.
                var version = 0;
                if (fw.Id != null)
                {
                    var vers = Vs.GetAllVersionsByObjectId(fw.Id.Value).ToList();
                    foreach (var ver in vers)
                    {
                        version = ver.Version;
                    }
                }

                var username = HttpContext.Profile.UserName;
                if (!String.IsNullOrEmpty(username))
                {
                    var user = SYNEMEX.PDL.Users.Domain.User.GetByUserName(username);
                    var loggedInUserId = user.Id;

                    if (loggedInUserId != null)
                    {
                        // Every descriptive field is copied, but Status is reset to Development,
                        // Author becomes the current user, and OriginalFramework points back at
                        // the source. Created uses local time and Updated uses UTC.
                        var newFramework = new FrameworkTemplate
                        {
                            Created = DateTimeOffset.Now,
                            Name = fw.Name,
                            Description = fw.Description,
                            ExpiryDate = fw.ExpiryDate,
                            Author = loggedInUserId.Value,
                            Master = fw.Master,
                            Organisation = fw.Organisation,
                            Status = FrameworkTemplate.FrameworkStatus.Development,
                            Availability = fw.Availability,
                            Updated = DateTime.UtcNow,
                            Version = (version + 1),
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
                            TypeId = fw.TypeId,
                            LevelOrderBy = fw.LevelOrderBy
                        };

                        // The next statements read newFramework.Id immediately, so they rely on
                        // this save having filled in the new template's id.
                        var savedFramework = Db.SaveFrameworkTemplate(newFramework);

                        // Any existing link for this template and organisation pair is removed
                        // first, so that after the add below only one row links them.
                        Context.OrganisationFrameworks
                            .Where(
                                a =>
                                    a.FrameworkId == newFramework.Id.Value &&
                                    a.OrganisationId == fw.Organisation).Delete();

                        // Any failure while adding the link row is swallowed, and versioning
                        // continues without that row.
                        try
                        {
                            var orgVar = new OrganisationFramework();
                            if(newFramework.Id!=null)
                                orgVar.FrameworkId = newFramework.Id.Value;
                            orgVar.OrganisationId = fw.Organisation;

                            if (loggedInUserId != null)
                                orgVar.CreatedBy = loggedInUserId.Value;
                            orgVar.CreatedOn = DateTime.Now;
                            Context.OrganisationFrameworks.Add(orgVar);
                            Context.SaveChanges();
                        }
                        catch
                        {
                        }

                        // For each competency already directly under the new template, this copies
                        // every assessment criterion and every target criterion of every top-level
                        // competency of the source onto it. For example, one new competency and
                        // two source competencies with 3 criteria each produce 6 criteria on the
                        // new one. Each such competency also gets one Competency-type and one
                        // Objective-type evidence item.
                        if (savedFramework.Id != null)
                        {
                            var compList = Db.GetCompetenciesByParentIdAsList(savedFramework.Id.Value);
                            if (compList.Count > 0)
                            {
                                foreach (Competency comp in compList)
                                {
                                    if (comp.Id != null)
                                    {
                                        var compId = comp.Id;
                                        if (fw.Id != null)
                                        {
                                            var comps = Db.GetCompetenciesByParentIdAsList(fw.Id.Value);
                                            foreach (var c in comps)
                                            {
                                                var acs = Db.GetAssessmentCriteriaByCompetencyAsList(c);
                                                foreach (var ac in acs)
                                                {
                                                    var newAc = new AssessmentCriteria
                                                    {
                                                        Level = ac.Level,
                                                        Text = ac.Text,
                                                        Updated = DateTime.UtcNow,
                                                        CompetencyId = compId.Value,
                                                        AssessmentTemplateId = ac.AssessmentTemplateId,
                                                        HexColour = ac.HexColour
                                                    };

                                                    Db.SaveAssessmentCriteria(newAc);
                                                }

                                                // Target criteria are read in the scope of the
                                                // source template and saved against the new template
                                                // as their object.
                                                var tcs = Db.GetTargetCriteriaByCompetencyAndObjectAsList(c, fw.Id.Value);
                                                foreach (var tc in tcs)
                                                {
                                                    var newTc = new TargetCriteria
                                                    {
                                                        CompetencyId = compId.Value,
                                                        Target = tc.Target,
                                                        ObjectId = savedFramework.Id,
                                                        Updated = DateTime.UtcNow
                                                    };
                                                    Db.SaveTargetCriteria(newTc);
                                                }
                                            }
                                        }

                                        var em = new EvidenceItem
                                        {
                                            Active = true,
                                            EvidenceType = EvidenceItem.EvidenceObjectType.Competency,
                                            PrimaryObjectId = compId.Value,
                                            SecondaryObjectId = savedFramework.Id,
                                            Mandatory = false,
                                            Updated = DateTime.UtcNow
                                        };

                                        _em.SaveEvidenceItem(em);

                                        var em1 = new EvidenceItem
                                        {
                                            Active = true,
                                            EvidenceType = EvidenceItem.EvidenceObjectType.Objective,
                                            PrimaryObjectId = compId.Value,
                                            SecondaryObjectId = savedFramework.Id,
                                            Mandatory = false,
                                            Updated = DateTime.UtcNow
                                        };

                                        _em.SaveEvidenceItem(em1);
                                    }
                                }
                            }
                        }

                        // Links the new template to the root of its chain. It takes the
                        // SourceObjectId of the last versioning row whose object is the source, or
                        // the source itself when there is none. For example, with A versioned to B
                        // (a row with object B and source A), versioning B gives C a row with
                        // source A rather than B.
                        if (fw.Id != null && savedFramework.Id != null)
                        {
                            // Need to be careful here because we might already have versioned the source framework template
                            // If we find a version for this source framework, then we will loop back through the versions until we find the original, and use that to link this new version to
                            var actualSourceObjectId = fw.Id.Value;
                            var versions = Vs.GetAllVersionsByObjectId(fw.Id.Value);

                            if (versions != null)
                                foreach (Versioning v in versions)
                                {
                                    actualSourceObjectId = v.SourceObjectId;
                                }

                            if (savedFramework.Id != null)
                            {
                                var versioning = new Versioning
                                {
                                    Created = DateTime.Now,
                                    CreatedBy = loggedInUserId.Value,
                                    ObjectId = savedFramework.Id.Value,
                                    SourceObjectId = actualSourceObjectId,
                                    Version = savedFramework.Version,
                                    Status = Versioning.VersionStatus.Published
                                };

                                Vs.SaveVersion(versioning);
                            }
                        }

                        // A source with no top-level competencies goes straight to editing.
                        // Otherwise, each direct child of each top-level source competency goes to
                        // Save with an empty parentId, which places it under the new template's
                        // last top-level competency and recurses below it. The top-level
                        // competencies themselves are not passed to Save.
                        if (fw.Id != null)
                        {
                            var compList = Db.GetCompetenciesByParentIdAsList(fw.Id.Value);

                            if (compList.Count == 0)
                                return RedirectToAction("Index", "Edit", new { id = savedFramework.Id });

                            foreach (var comp in compList)
                            {
                                // Reassigning compList here does not change the outer foreach,
                                // which keeps enumerating the list it started with.
                                compList = Db.GetCompetenciesByParentIdAsList(comp.Id.Value);

                                if (compList.Count > 0)
                                {
                                    foreach (var childcomp in compList)
                                    {
                                        Save(childcomp, childcomp.Id.ToString(),savedFramework.Id.ToString(),"") ;
                                    }
                                }
                            }
                        }


                        // Opens the new template in the Edit controller's Index action.
                        return RedirectToAction("Index", "Edit", new { id = savedFramework.Id });
                    }


                }

            }

            return RedirectToAction("Index", new { Updated = "false" });
        }

        /// <summary>
        /// Copies one competency, and then recursively its whole subtree, into the template with id
        /// newFrameworkId. compId is reloaded as c for the name, category and links, while comp
        /// supplies CompType and AssessmentId. An empty parentId means the copy goes under the last
        /// competency found directly under the new template; otherwise it goes under the competency
        /// with id parentId.
        /// </summary>
        public void Save(Competency comp, string compId, string newFrameworkId, string parentId)
        {
            // Another competency has been passed
            var parentComp = new Competency();
            var c = Db.GetCompetencyById(new Guid(compId));

            var framework = Db.GetFrameworkTemplateById((c.Framework));

            if (String.IsNullOrEmpty(parentId))
            {
                var cs = Db.GetCompetenciesByParentIdAsList(new Guid(newFrameworkId));

                foreach (var cm in cs)
                {
                    parentComp = cm;
                }
            }
            else
            {
                parentComp = Db.GetCompetencyById(new Guid(parentId));
            }

            // RelationshipId keeps pointing at the first original. A copy of a copy inherits
            // c.RelationshipId, and only a competency that has never been copied uses its own id.
            var nc = new Competency()
            {
                Name = c.Name,
                Description = c.Description,
                Framework = new Guid(newFrameworkId),
                Category = c.Category,
                ParentId = parentComp.Id,
                RelationshipId = c.RelationshipId ?? c.Id,
                CompType = comp.CompType,
                AssessmentId = comp.AssessmentId
            };

            var sc = Db.SaveCompetency(nc);

            // Now get all of the assessment criteria for the selected competency and save them against the current context
            var maxL = framework.MaxLevel ?? 4;
            var minL = framework.MinLevel ?? 0;

            for (var i = minL; i <= maxL; i++)
            {
                var acs = Db.GetAssessmentCriteriaByCompetencylevelAsList(c,i);

                foreach (var ac in acs)
                {
                    // Load up the current assessment criteria
                    if (sc.Id != null)
                    {
                        var a = new AssessmentCriteria
                        {
                            CompetencyId = sc.Id.Value,
                            Level = ac.Level,
                            Text = ac.Text,
                            Updated = DateTime.UtcNow,
                            AssessmentTemplateId = null,
                            HexColour = ac.HexColour,
                        };
                        Db.SaveAssessmentCriteria(a);
                    }
                }
            }

            // 23/03/2016 Get all of the evidence items and save them against the current context
            var eis = _em.GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId(c.Id.Value, c.Framework, true).ToList();
            var foundEvidenceObjectives = false;

            foreach (var ei in eis)
            {
                var nei = new EvidenceItem
                {
                    PrimaryObjectId = sc.Id.Value,
                    SecondaryObjectId = new Guid(newFrameworkId),
                    EvidenceType = ei.EvidenceType,
                    Active = ei.Active,
                    Mandatory = ei.Mandatory,
                    Updated = DateTime.UtcNow
                };

                _em.SaveEvidenceItem(nei);
                foundEvidenceObjectives = true;

                // Need to know if we are the child of a topic with Objectives
            }

            // A competency with no items of its own takes them from its nearest ancestor that has
            // some, through ParentEvidence. If no ancestor has any, it takes every item of every
            // competency directly under the source template, which can add items from several
            // competencies at once. A top-level competency with no items gets none.
            if (!foundEvidenceObjectives)
            {
                // If the current competency has a parent - check to see if any of the parent tiers have Evidence Items for Objectives - and use the highest if so

                if (c.ParentId != null)
                {
                    var res = ParentEvidence(c.ParentId.Value, sc.Id.Value, c.Framework, new Guid(newFrameworkId));
                    if (!res)
                    {
                        var compList = Db.GetCompetenciesByParentIdAsList(c.Framework);
                        if (compList.Count > 0)
                        {
                            foreach (Competency comp1 in compList)
                            {
                                var eis1 = _em.GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId(comp1.Id.Value, comp1.Framework, true).ToList();

                                foreach (var ei in eis1)
                                {
                                    var nei = new EvidenceItem
                                    {
                                        PrimaryObjectId = sc.Id.Value,
                                        SecondaryObjectId = new Guid(newFrameworkId),
                                        EvidenceType = ei.EvidenceType,
                                        Active = ei.Active,
                                        Mandatory = ei.Mandatory,
                                        Updated = DateTime.UtcNow
                                    };

                                    _em.SaveEvidenceItem(nei);
                                }
                            }
                        }
                    }

                }

            }

            // Save only the highest tier target criteria

            var foundTarget = false;

            // Target criteria follow the same pattern: the competency's own criteria, then the
            // nearest ancestor's through ParentTarget, then every criterion of the source
            // template's top-level competencies.
            var tcs = Db.GetTargetCriteriaByCompetencyAndObjectAsList(c, c.Framework);

            foreach (var tc in tcs)
            {
                var ntc = new TargetCriteria
                {
                    CompetencyId = sc.Id.Value,
                    Target = tc.Target,
                    ObjectId = new Guid(newFrameworkId),
                    Updated = DateTime.UtcNow
                };
                Db.SaveTargetCriteria(ntc);
                foundTarget = true;
            }

            if (!foundTarget)
            {
                if (c.ParentId != null)
                {
                    var TargRes = ParentTarget(c.ParentId.Value, sc.Id.Value, c.Framework, new Guid(newFrameworkId));
                    if (!TargRes)
                    {
                        var compList = Db.GetCompetenciesByParentIdAsList(c.Framework);
                        if (compList.Count > 0)
                        {
                            foreach (Competency comp1 in compList)
                            {
                                var tcs1 = Db.GetTargetCriteriaByCompetencyAndObjectAsList(comp1, comp1.Framework);

                                foreach (var tc in tcs1)
                                {
                                    var ntc = new TargetCriteria
                                    {
                                        CompetencyId = sc.Id.Value,
                                        Target = tc.Target,
                                        ObjectId = new Guid(newFrameworkId),
                                        Updated = DateTime.UtcNow
                                    };
                                    Db.SaveTargetCriteria(ntc);
                                }
                            }
                        }
                    }

                }

            }

            // Each child of c is copied with nc as its parent, which preserves the tree's shape.
            // This relies on nc having its id after SaveCompetency, and the recursion goes as deep
            // as the tree.
            var compList2 = Db.GetCompetenciesByParentIdAsList(c.Id.Value);
            foreach (Competency comp1 in compList2)
            {
                Save(comp1, comp1.Id.ToString(), newFrameworkId, nc.Id.ToString());
            }
        }

        /// <summary>
        /// Quick routine to find the first parent tier for the given framework which has Target Criteria linked to a competency
        /// </summary>
        public bool ParentTarget(Guid comptency, Guid curComp, Guid framework, Guid newFramework )
        {
            // Returns true at the first tier that has target criteria, after copying all of that
            // tier's criteria onto curComp in newFramework. Otherwise it moves up through
            // ParentId, and it returns false when the chain ends or a competency id is not found.
            // For example, if the parent has no criteria and the grandparent has 2, both of the
            // grandparent's are copied and the result is true.
            var ret = false;

            var comp = Db.GetCompetencyById(comptency);

            if(comp!=null)
            { 
                var tcs = Db.GetTargetCriteriaByCompetencyAndObjectAsList(comp, framework);

                if (tcs.Count > 0)
                {
                    foreach (var tc in tcs)
                    {
                        var ntc = new TargetCriteria
                        {
                            CompetencyId = curComp,
                            Target = tc.Target,
                            ObjectId = newFramework,
                            Updated = DateTime.UtcNow
                        };
                        Db.SaveTargetCriteria(ntc);
                    }
                   
                    return true;
                }

                if (comp.ParentId != null)
                {
                    ret = ParentTarget(comp.ParentId.Value, curComp, framework, newFramework);
                }

            }

            return ret;
        }

        public bool ParentEvidence(Guid comptency, Guid curComp, Guid framework, Guid newFramework)
        {
            // The same upward search as ParentTarget, applied to evidence items. It also stops
            // with false when the loaded competency has no id. Only the nearest tier that has
            // items contributes; tiers higher up are never read.
            var ret = false;

            var comp = Db.GetCompetencyById(comptency);

            if (comp != null && comp.Id != null)
            {
                var evidenceItems = _em.GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId(comp.Id.Value, framework, true).ToList();

                if (evidenceItems.Count > 0)
                {
                    foreach (var e in evidenceItems.ToList())
                    {
                        var nei = new EvidenceItem
                        {
                            PrimaryObjectId = curComp,
                            SecondaryObjectId = newFramework,
                            EvidenceType = e.EvidenceType,
                            Active = e.Active,
                            Mandatory = e.Mandatory,
                            Updated = DateTime.UtcNow
                        };
                        _em.SaveEvidenceItem(nei);
                    }

                    return true;
                }

                if (comp.ParentId != null)
                {
                    ret = ParentEvidence(comp.ParentId.Value, curComp, framework, newFramework);
                }
            }
            
            return ret;
        }
    }
}
