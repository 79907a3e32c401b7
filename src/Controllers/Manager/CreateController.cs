/*
 * Handles creation of a framework template: the GET action fills the ViewBag with target counts,
 * role flags, ordering choices and the organisations the signed-in user may pick, and the POST
 * action reads the posted form, checks the dates and the chosen organisation, and saves a draft
 * template. After the save, the POST links the template to its organisation, adds a journal and an
 * evidence item for each competency found under the new template, and records version 1 as
 * current. The organisation list shown by the GET and the check made by the POST both use the
 * user's organisation, its children and their descendants found by GetOrg.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using SYNEMEX.PDL.EvidenceManager.Dao;
using SYNEMEX.PDL.EvidenceManager.Domain;
using SYNEMEX.PDL.FrameworkManager.Dao;
using SYNEMEX.PDL.Users.Domain;
using SYNEMEX.PDL.Organisations.Domain; 
using System.Data.Entity;
using EntityFramework.Extensions;
using log4net;
using SYNEMEX.Database.DAO;
using SYNEMEX.PDL.Versioning.Dao;


namespace FrameworkManager.Controllers.Manager
{
    [Authorize]
    public class CreateController : BaseController
    {
        /// <summary>
        /// One context per controller, so per request.
        /// </summary>
        private readonly VersioningContext Vs = new VersioningContext();
        /// <summary>
        /// Evidence context used only by the POST action to store the two evidence items made per
        /// competency; like Vs, it lives as long as this controller instance.
        /// </summary>
        readonly EvidenceManagerContext _em = new EvidenceManagerContext();

        /// <summary>
        /// Parameterless constructor; the base class receives no context, logger or DAO from here.
        /// </summary>
        public CreateController(){}

        /// <summary>
        /// Hands the database context, logger and framework DAO to the base class, which exposes
        /// them to this controller as Context and Db.
        /// </summary>
        public CreateController(SYNEMEXContext context, ILog logger, FrameworkManagerDao db) : base(context, logger, db)
        {
           
        }

        /// <summary>
        /// Returns the given list as it is; no filtering or walk down the hierarchy happens here.
        /// </summary>
        protected List<Organisation> GetChildOrganisations(List<Organisation> org)
        {
            return org;
        }
                
        public ActionResult Index()
        {
            // Keys and values are the same, so the view gets 11 entries, 0 through 10 inclusive.
            var targets = new Dictionary<int, int>();

            for (var i = 0; i <= 10; i++)
            {
                targets.Add(i, i);
            }

            ViewBag.Targets = targets;

            var username = HttpContext.Profile.UserName;

            // With no signed-in user name the action returns null and no ViewBag entries beyond
            // Targets are set.
            if (!string.IsNullOrEmpty(username))
            {
                var userIsAdmin = false;
                var employerAdmin = false;
                var user = SYNEMEX.PDL.Users.Domain.User.GetByUserName(username);
                var roleName = user.Roles;

                // The role string is split on commas only, and each part is compared by exact,
                // case-sensitive equality, so a part with a leading space, such as " Framework
                // Admin", sets no flag.
                var userRoles = roleName.Split(',');

                // Any one of the listed roles sets the flag.
                foreach (var userRole in userRoles)
                {
                    if (userRole == "Framework Admin") { userIsAdmin = true; }
                    if (userRole == "Sys Administrator") { userIsAdmin = true; }
                    if (userRole == "Course admin") { userIsAdmin = true; }
                    if (userRole == "BR_SystemAdmin") { userIsAdmin = true; }

                    if (userRole == "EmployerAdmin") { employerAdmin = true; }
                    if (userRole == "BR_EmployerAdmin") { employerAdmin = true; }
                }

                ViewBag.norviliaAdmin = userIsAdmin;
                ViewBag.employerAdmin = employerAdmin;

                // A fresh Guid on every request.
                ViewBag.Organisation = Guid.NewGuid();

                var levelOrderBy = new Dictionary<string, string>();

                // Both key and value are the enum member's name, so the posted LevelOrderBy value
                // can be turned back into the enum with Enum.Parse in the POST action.
                foreach (FrameworkTemplate.OrderBy enumVal in System.Enum.GetValues(typeof(FrameworkTemplate.OrderBy)))
                {
                    levelOrderBy.Add(enumVal.ToString(), enumVal.ToString());
                }

                ViewBag.LevelOrderBy = levelOrderBy;

                var dic = new Dictionary<string, string>();
                                
                var organisation = user.GetOrganisation();

                if (organisation != null)
                {
                    var children = organisation.Children;

                    // The organisation's own entry comes first, then each direct child, each
                    // followed at once by all of its descendants in the depth-first order GetOrg
                    // returns. Dictionary.Add throws on a repeated key, so one organisation id
                    // reached twice would stop the action.
                    if (organisation.Id != null)
                    {
                        // Organisation2 is given a new Guid before every entry is added; the view
                        // sees only the last one.
                        ViewBag.Organisation2 = Guid.NewGuid();
                        dic.Add(organisation.Id.ToString(), organisation.Name);

                        foreach (var orgChild in children)
                        {
                            ViewBag.Organisation2 = Guid.NewGuid();
                            dic.Add(orgChild.Id.ToString(), orgChild.Name);

                            if (orgChild.Children.Count > 0)
                            {
                                var child = GetOrg(orgChild);

                                foreach (var orgChild1 in child)
                                {
                                    ViewBag.Organisation2 = Guid.NewGuid();
                                    dic.Add(orgChild1.Id.ToString(), orgChild1.Name);
                                }
                            }
                        }
                    }
                }
                ViewBag.Orgs= dic;

                var level1OrderBy = new Dictionary<string, string>();

                foreach (FrameworkDefault.OrderBy enumVal in Enum.GetValues(typeof(FrameworkDefault.OrderBy)))
                {
                    level1OrderBy.Add(enumVal.ToString(), enumVal.ToString());
                }

                ViewBag.Level1OrderBy = level1OrderBy;

                // The error flags are passed to the view as the raw query-string text; a missing
                // parameter yields null.
                ViewBag.Error = Request.QueryString["error"];
                if (!string.IsNullOrEmpty(ViewBag.Error))
                {
                    if (ViewBag.Error == "true")
                    {
                        ViewBag.Error = "true";
                    }
                }

                ViewBag.DateError = Request.QueryString["DateError"];
                if (!string.IsNullOrEmpty(ViewBag.DateError))
                {
                    if (ViewBag.DateError == "true")
                    {
                        ViewBag.DateError = "true";
                    }
                }
                ViewBag.TargetError = Request.QueryString["TargetError"];
                if (!string.IsNullOrEmpty(ViewBag.TargetError))
                {
                    if (ViewBag.TargetError == "true")
                    {
                        ViewBag.TargetError = "true";
                    }
                }

                return View();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Walks the tree depth-first: each child is added before its own descendants. For a root
        /// with children A and B where A has child A1, the result is A, A1, B. The root itself is
        /// not included, and a leaf gives an empty list.
        /// </summary>
        public List<Organisation> GetOrg(Organisation org)
        {
            var child = new List<Organisation>();

            foreach (var orgChild in org.Children)
            {
                child.Add(orgChild);
                if (orgChild.Children.Count > 0)
                {
                    child.AddRange(GetOrg(orgChild));
                }
            }

            return child;
        }

        /// <summary>
        /// Accepts exactly the organisations listed by the GET action: the user's own organisation,
        /// its direct children and every descendant. A user with no organisation, or one without an
        /// id, can select none.
        /// </summary>
        private bool IsSelectableOrganisation(SYNEMEX.PDL.Users.Domain.User user, Guid organisation)
        {
            var org = user.GetOrganisation();
            if (org == null || org.Id == null)
            {
                return false;
            }
            if (org.Id == organisation)
            {
                return true;
            }
            return org.Children.Any(child => child.Id == organisation || GetOrg(child).Any(o => o.Id == organisation));
        }
        
        /// <summary>
        /// Request validation is turned off for this action, so the posted name, description and
        /// meta fields reach the template as entered.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [ValidateInput(false)]
        public ActionResult Index(FormCollection collection)
        {
            var tmpExpiryDate = collection.Get("ExpiryDate");
            DateTime? expiryDate=null;
            if (!string.IsNullOrEmpty(tmpExpiryDate))
            {
                // Convert.ToDateTime parses with the current culture and throws a FormatException
                // on text it cannot read.
                expiryDate = Convert.ToDateTime(tmpExpiryDate);
            }

            var tmpAvailability = collection.Get("Availability");
            // With no Availability posted, the template becomes available from the moment of the
            // request.
            var availability = DateTime.Now;
            if (!string.IsNullOrEmpty(tmpAvailability))
            {
                availability = Convert.ToDateTime(tmpAvailability);
            }

            // The date check runs only when both dates were posted; for example, an availability
            // one day after the expiry sends the user back with DateError=true and nothing is
            // saved.
            if (!string.IsNullOrEmpty(tmpAvailability) && !string.IsNullOrEmpty(tmpExpiryDate))
            {
                if (availability > expiryDate)
                {
                    return RedirectToAction("Index", "Create", new { error = "false", error1 = "false", error2 = "false", DateError = "true" });
                }
            }

            // The Guid constructor throws if Organisation is missing or not a valid Guid.
            var organisation = new Guid(collection.Get("Organisation"));
           
            var def = false;
            if (collection.Get("Default") != null)
            {
                // A checkbox value counts as ticked whenever the text contains "true", so both
                // "true" and "true,false" give true.
                def = collection.Get("Default").Contains("true");
            }

            var cpd = false;
            if (collection.Get("Cpd") != null)
            {
                cpd = collection.Get("Cpd").Contains("true");
            }

            var order = FrameworkTemplate.OrderBy.Name;
            if (collection.Get("LevelOrderBy") != null)
            {
                // Enum.Parse is case-sensitive here and throws on a name that is not a member of
                // the enum.
                order = (FrameworkTemplate.OrderBy)Enum.Parse(typeof(FrameworkTemplate.OrderBy), collection.Get("LevelOrderBy"));

            }

            var master = false;
            if (collection.Get("Master") != null)
            {
                master = collection.Get("Master").Contains("true");
            }
          
            // Defaults used when there are no level defaults at all.
            var min = 0;
            var max = 4;

            var levelDefaults = Db.GetAllLevelDefaultsAsList();

            // Each pass overwrites min and max, so the last level default in the list wins; with
            // rows (1,3) then (0,5) the template gets MinLevel 0 and MaxLevel 5.
            foreach (var levelDefault in levelDefaults)
            {
                min = levelDefault.MinLevel;
                max = levelDefault.MaxLevel;
            }

            var username = HttpContext.Profile.UserName;

            var user = SYNEMEX.PDL.Users.Domain.User.GetByUserName(username);

            var userId = user.Id;
            
            // Without a user id the action returns null and nothing is saved.
            if (userId != null)
            {
                if (!IsSelectableOrganisation(user, organisation))
                {
                    // The posted organisation must pass the same hierarchy test that built the
                    // dropdown; any other id gets 403 Forbidden.
                    return new HttpStatusCodeResult(HttpStatusCode.Forbidden);
                }

                // Every new template starts as a manual draft at version 1 and not visualised;
                // Created uses local time while Updated uses UTC. Only "\n" is removed from the
                // description, so "a\r\nb" is stored as "a\rb".
                var frameworkTemplate = new FrameworkTemplate
                {
                    Created = DateTime.Now,
                    Name = collection.Get("Name").Trim(),
                    Description = collection.Get("Description").Replace("\n", "").Trim(),
                    ExpiryDate = expiryDate,
                    Author = userId.Value,
                    Master = master,
                    Organisation = organisation,
                    Status = FrameworkTemplate.FrameworkStatus.Draft,
                    Availability =  availability,
                    Updated = DateTime.UtcNow,
                    Version = 1,
                    Visualise = false,
                    MetaLabel1 = collection.Get("MetaLabel1"),
                    MetaValue1 = collection.Get("MetaValue1"),
                    MetaLabel2 = collection.Get("MetaLabel2"),
                    MetaValue2 = collection.Get("MetaValue2"),
                    MetaLabel3 = collection.Get("MetaLabel3"),
                    MetaValue3 = collection.Get("MetaValue3"),
                    MetaLabel4 = collection.Get("MetaLabel4"),
                    MetaValue4 = collection.Get("MetaValue4"),
                    MetaLabel5 = collection.Get("MetaLabel5"),
                    MetaValue5 = collection.Get("MetaValue5"),
                    Type = FrameworkTemplate.FrameworkType.Manual,
                    TypeId = null,
                    MinLevel = min,
                    MaxLevel = max,
                    Default = def,
                    Cpd = cpd,
                    LevelOrderBy = order
                };

                try
                {
                    // Blank first and last names are filled from the signed-in user; any exception
                    // raised here is caught and the save still goes on.
                    if (string.IsNullOrEmpty(frameworkTemplate.FirstName))
                    {
                        frameworkTemplate.FirstName = user.FirstName;
                    }
                    if (string.IsNullOrEmpty(frameworkTemplate.LastName))
                    {
                        frameworkTemplate.LastName = user.LastName;
                    }
                }catch (Exception){}



                // Saves the framework and redirects to the framework selection page.
                {
                    // The new framework's id used below is read from both savedFramework and
                    // frameworkTemplate.
                    var savedFramework = Db.SaveFrameworkTemplate(frameworkTemplate);
                    // This batch delete runs straight against the database and clears every
                    // existing link for this framework and organisation pair, so after the Add
                    // below the pair has one link.
                    Context.OrganisationFrameworks.Where(a => a.FrameworkId == frameworkTemplate.Id.Value && a.OrganisationId == organisation).Delete();
                    try
                    {
                        var org = new SYNEMEX.Database.DAO.Components.Organisations.Models.OrganisationFramework();
                        org.FrameworkId = frameworkTemplate.Id.Value;
                        org.OrganisationId = frameworkTemplate.Organisation;
                        if (userId != null) org.CreatedBy = userId.Value;
                        org.CreatedOn = DateTime.Now;
                        Context.OrganisationFrameworks.Add(org);
                        // If building or saving the link throws, the exception is caught and the
                        // template stays saved without the link.
                        Context.SaveChanges();
                    }
                    catch (Exception){}
                    

                    ViewBag.Error = "false";

                    // Each level's framework defaults, levels 0 to 4, are loaded and read in turn;
                    // nothing read here is stored or sent to the view.
                    var frameworkDefaultsLevel0 = Db.GetFrameworkDefaultByLevelAsList(0);
                    foreach (var framework in frameworkDefaultsLevel0)
                    {
                        var text = framework.Text;
                    }

                    var frameworkDefaultsLevel1 = Db.GetFrameworkDefaultByLevelAsList(1);
                    foreach (var framework in frameworkDefaultsLevel1)
                    {
                        var text = framework.Text;
                    }

                    var frameworkDefaultsLevel2 = Db.GetFrameworkDefaultByLevelAsList(2);
                    foreach (var framework in frameworkDefaultsLevel2)
                    {
                        var text = framework.Text;
                    }

                    var frameworkDefaultsLevel3 = Db.GetFrameworkDefaultByLevelAsList(3);
                    foreach (var framework in frameworkDefaultsLevel3)
                    {
                        var text = framework.Text;
                    }

                    var frameworkDefaultsLevel4 = Db.GetFrameworkDefaultByLevelAsList(4);
                    foreach (var framework in frameworkDefaultsLevel4)
                    {
                        var text = framework.Text;
                    }

                    // Adds a journal and an evidence item for each competency of the new framework.
                    if (savedFramework.Id != null)
                    {
                        // Competencies whose parent is the new framework; with none, no evidence
                        // items are made.
                        var competencies = Db.GetCompetenciesByParentIdAsList(savedFramework.Id.Value);


                        if (competencies.Count > 0)
                        {
                            foreach (var competency in competencies)
                            {
                                // Competencies without an id are skipped. Each other one gets two
                                // active, optional items, a Journal and an Evidence, both pointing
                                // at the competency and the framework, so three competencies give
                                // six items.
                                if (competency.Id != null)
                                {
                                    var compId = competency.Id.Value;
                                    var evidenceItem = new EvidenceItem
                                    {
                                        Active = true,
                                        EvidenceType = EvidenceItem.EvidenceObjectType.Journal,
                                        PrimaryObjectId = compId,
                                        SecondaryObjectId = savedFramework.Id,
                                        Mandatory = false,
                                        Updated = DateTime.UtcNow
                                    };

                                    _em.SaveEvidenceItem(evidenceItem);

                                    var evidenceItem1 = new EvidenceItem
                                    {
                                        Active = true,
                                        EvidenceType = EvidenceItem.EvidenceObjectType.Evidence,
                                        PrimaryObjectId = compId,
                                        SecondaryObjectId = savedFramework.Id,
                                        Mandatory = false,
                                        Updated = DateTime.UtcNow
                                    };

                                    _em.SaveEvidenceItem(evidenceItem1);
                                }

                            }
                        }
                    }
                    
                    // This is to update the version table.
                    if (savedFramework.Id != null)
                    {
                        // Object and source are both the new framework, marking it as the first
                        // version and the current one.
                        var version = new SYNEMEX.PDL.Versioning.Domain.Versioning
                        {
                            Created = DateTime.Now,
                            CreatedBy = userId.Value,
                            ObjectId = savedFramework.Id.Value,
                            SourceObjectId = savedFramework.Id.Value,
                            Version = 1,
                            Status = SYNEMEX.PDL.Versioning.Domain.Versioning.VersionStatus.Current
                        };

                        Vs.SaveVersion(version);
                    }
                    // On success the user goes to the framework selection page with the new
                    // framework's id in the query string.
                    return RedirectToAction("Index", "FrameworkSelect",
                    new
                    {
                        error = "true",
                        idx = "false",
                        id = savedFramework.Id
                    });
                }
            }                
            // Reached only when the user has no id.
            return null;
        }
    }
}
