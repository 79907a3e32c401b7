/*
 * Lets users edit a framework template, publish or archive it, and create a new version of it. The
 * GET action builds view flags, the user's admin roles, the organisations the user can see and a
 * list of level-ordering options. It also turns non-admin users away from templates owned by
 * organisations outside that set. The POST action first repeats that GET check and then acts on
 * the submitted "btn1" caption. Creating a version copies the template, its ownership row and its
 * version record, then copies its competency tree through the recursive Save. Save uses the four
 * Parent* helpers to inherit criteria, evidence, targets and thresholds from ancestor competencies
 * when the source competency has none of its own.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web.Mvc;
using FrameworkManager.Utilities;
using SYNEMEX.Categories;
using SYNEMEX.Database.DAO;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using SYNEMEX.Database.DAO.Components.Organisations.Models;
using SYNEMEX.PDL.EvidenceManager.Dao;
using SYNEMEX.PDL.EvidenceManager.Domain;
using SYNEMEX.PDL.FrameworkManager.Dao;
using SYNEMEX.PDL.Organisations.Domain;
using SYNEMEX.PDL.Users.Domain;
using SYNEMEX.PDL.Versioning.Dao;
using SYNEMEX.PDL.Versioning.Domain;
using log4net;
using EntityFramework.Extensions;

namespace FrameworkManager.Controllers.Manager
{
    /// <summary>
    /// ValidateInput(false) turns off ASP.NET request validation for every action here, so posted
    /// fields such as Name, Description and the meta values may contain markup-like text without
    /// the request being rejected; Authorize requires a signed-in user.
    /// </summary>
    [ValidateInput(false)]
    [Authorize]
    public class EditController : BaseController
    {
        /// <summary>
        /// Evidence store used only when creating versions, to read evidence items of source
        /// competencies and save copies for the new framework; one instance lives as long as the
        /// controller.
        /// </summary>
        private readonly EvidenceManagerContext _em = new EvidenceManagerContext();
        /// <summary>
        /// Versioning store: each record ties a framework object to a source object, a version
        /// number and a Live, Archived or Native status, and publishing and version creation both
        /// read and rewrite these records.
        /// </summary>
        private readonly VersioningContext Vs = new VersioningContext();

        /// <summary>
        /// Used when MVC builds the controller without arguments, leaving BaseController to supply
        /// its own context, logger and DAO.
        /// </summary>
        public EditController()
        {
        }

        /// <summary>
        /// Passes an explicit context, logger and DAO to BaseController, whose Db and Context
        /// members every action below reads and writes through.
        /// </summary>
        public EditController(SYNEMEXContext context, ILog logger, FrameworkManagerDao db)
        : base(context, logger, db)
        {
        }
        /// <summary>
        /// Shows the edit page, and doubles as the access check for the POST action, which treats
        /// any redirect returned here as a refusal. It redirects to Index/Index when the template
        /// doesn't exist, or when a non-admin's visible organisations don't include the template's
        /// owner.
        /// </summary>
        public ActionResult Index(Guid id)
        {
            
            ViewBag.Success = "false";
            ViewBag.Updated = "false";
            ViewBag.Error = "false";
            ViewBag.DateError = "false";
            ViewBag.TargetError = "false";
            // Maps each value from 0 through 10 to itself, giving the view eleven key/value pairs
            // of target values.
            var Targets = new Dictionary<int, int>();
            for (var i = 0; i <= 10; i++)
            {
                Targets.Add(i, i);
            }
            ViewBag.Targets = Targets;

            // Each flag becomes "true" only for the exact lowercase text "true"; "True" or "1"
            // leaves it "false". The POST action's redirects are what put these values on the
            // query string.
            var success = Request.QueryString["Success"];
            if (!string.IsNullOrEmpty(success) && success == "true")
            {
                ViewBag.Success = "true";
            }

            var updated = Request.QueryString["updated"];
            if (!string.IsNullOrEmpty(updated) && updated == "true")
            {
                ViewBag.Updated = "true";
            }

            var error = Request.QueryString["Error"];
            if (!string.IsNullOrEmpty(error) && error == "true")
            {
                ViewBag.Error = "true";
            }

            var DateError = Request.QueryString["DateError"];
            if (!string.IsNullOrEmpty(DateError) && DateError == "true")
            {
                ViewBag.DateError = "true";
            }

            var TargetError = Request.QueryString["TargetError"];
            if (!string.IsNullOrEmpty(TargetError) && TargetError == "true")
            {
                ViewBag.TargetError = "true";
            }


            var username = HttpContext.Profile.UserName;
            // Roles come from the configured role provider for the profile's user name; an empty
            // role list leaves both flags false.
            var roles = Roles.GetRolesForUser(username);

            var isAdmin = false;
            var employerAdmin = false;

            // Four exact, case-sensitive role names set isAdmin and two set employerAdmin, so a
            // role spelled "systemadmin" grants nothing. Only isAdmin affects access below;
            // employerAdmin is only handed to the view.
            foreach (var role in roles)
            {
                if (role == "Sys Administrator")
                {
                    isAdmin = true;
                }

                if (role == "Course admin")
                {
                    isAdmin = true;
                }

                if (role == "SystemAdmin")
                {
                    isAdmin = true;
                }

                if (role == "BR_SystemAdmin")
                {
                    isAdmin = true;
                }

                if (role == "EmployerAdmin")
                {
                    employerAdmin = true;
                }

                if (role == "BR_EmployerAdmin")
                {
                    employerAdmin = true;
                }
            }

            ViewBag.norviliaAdmin = isAdmin;
            ViewBag.employerAdmin = employerAdmin;
            // Each app setting counts as on only when its value is exactly "true"; a missing key
            // yields false.
            ViewBag.Assessment = ConfigurationManager.AppSettings["Assessment"] == "true";
            ViewBag.Evidence = ConfigurationManager.AppSettings["Evidence"] == "true";
            ViewBag.JustFrameworks = ConfigurationManager.AppSettings["IsJustFrameworks"] == "true";
            ViewBag.JustFrameworksDebug = ConfigurationManager.AppSettings["IsJustFrameworksDebug"] == "true";

            // d maps organisation id strings to names: the user's own organisation first, then
            // each child followed by all of that child's descendants. Dictionary.Add throws
            // ArgumentException if the same id is reached twice.
            var d = new Dictionary<string, string>();
            var u = SYNEMEX.PDL.Users.Domain.User.GetByUserName(username);
            // When no organisation is found, d stays empty, so a non-admin user is redirected away
            // from every template further down.
            var org = GetOrganisation(u);
            List<Organisation> o;
            if (org != null)
            {
                o = org.Children;
                // With a null Id nothing is added, not even the children.
                if (org.Id != null)
                {
                    d.Add(org.Id.ToString(), org.Name);
                    foreach (var x in o)
                    {
                        d.Add(x.Id.ToString(), x.Name);
                        if (x.Children.Count > 0)
                        {
                            // Example: organisation A has child B, B has child C and C has child
                            // D. d gets A, then B, then GetOrg(B) returns C and D.
                            var orgList = GetOrg(x);
                            foreach (var x2 in orgList)
                            {
                                d.Add(x2.Id.ToString(), x2.Name);
                            }
                        }
                    }
                }
            }
            ViewBag.Orgs = d;

            //Level Order By
            var selectLevelList = new List<SelectType>();
            // Every member of the OrderBy enum becomes an option whose Value and Text are both the
            // member name, which is the form the POST action hands to Enum.Parse.
            foreach (FrameworkTemplate.OrderBy type in Enum.GetValues(typeof(FrameworkTemplate.OrderBy)))
            {
                selectLevelList.Add(new SelectType { Value = type.ToString(), Text = type.ToString() });
            }

            ViewBag.LevelOrderBy = selectLevelList;
            var frameworkTemplate = Db.GetFrameworkTemplateById(id);
            if (frameworkTemplate == null)
            {
                return RedirectToAction("Index", "Index");
            }

            // A second load of the same template, used only to preselect its LevelOrderBy in the
            // select list.
            var frameworkTemplateLO = Db.GetFrameworkTemplateById(id);
            ViewBag.LevelOrderBySelect = new SelectList(selectLevelList, "Value", "Text", frameworkTemplateLO.LevelOrderBy);

            // Admins may open any template. Other users pass only when the template's Organisation
            // id, as a string, is a key in d; both sides come from Guid.ToString, so their formats
            // agree.
            if (!isAdmin)
            {
                if (!d.ContainsKey(frameworkTemplate.Organisation.ToString()))
                {
                    return RedirectToAction("Index", "Index");
                }
            }

            return View(frameworkTemplate);
        }

        /// <summary>
        /// Returns every descendant of org in depth-first pre-order, without org itself. Example:
        /// org has children B and E, and B has child C; the result is B, C, E. A leaf organisation
        /// yields an empty list.
        /// </summary>
        public List<Organisation> GetOrg(Organisation org)
        {
            var list = new List<Organisation>();
            foreach (var o in org.Children)
            {
                list.Add(o);
                if (o.Children.Count > 0)
                {
                    list.AddRange(GetOrg(o));
                }
            }
            return list;
        }

        /// <summary>
        /// Plain text/value pair used to build the level-ordering select list from the enum.
        /// </summary>
        public class SelectType
        {
            public string Text { get; set; }
            public string Value { get; set; }
        }

        /// <summary>
        /// Each branch is chosen by the exact caption of the pressed button. An unknown caption, or
        /// "Create version" when the user has no Id, falls through to the last redirect with every
        /// flag "false".
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Index(FormCollection collection, Guid id)
        {
            UserUtilities.SetThreadPrincipal();
            // The GET's check: a framework the user may not open sends them back to the list.
            if (Index(id) is RedirectToRouteResult)
            {
                return RedirectToAction("Index", "Index");
            }
            // Request.Params searches the query string, form, cookies and server variables in
            // turn, so btn1 may come from any of them.
            var btn = Request.Params["btn1"];

            if (btn == "Save")
            {
                // Save branch: the form fields are written onto the loaded template, which is then
                // saved together with its ownership row. Any exception is turned into an
                // Error=true redirect by the outer catch.
                var viewModel = Db.GetFrameworkTemplateById(id);

                try
                {
                    var expiryDate = collection.Get("ExpiryDate");
                    DateTime? expiryDateDate = null;

                    var available = collection.Get("Availability");
                    // Availability defaults to the current time when blank. Convert.ToDateTime
                    // parses with the current culture and throws FormatException on unreadable
                    // text, which ends in the error redirect.
                    var availableDate = DateTime.Now;

                    if (!string.IsNullOrEmpty(available))
                    {
                        availableDate = Convert.ToDateTime(available);
                    }
                    if (!string.IsNullOrEmpty(expiryDate))
                    {
                        expiryDateDate = Convert.ToDateTime(expiryDate);

                        // Status rules: an expiry in the past makes the template Expired. A future
                        // expiry makes it Draft unless it is already Published. With no expiry, an
                        // Expired template goes back to Draft. Example: an Expired template whose
                        // expiry field is cleared is saved as Draft.
                        if (expiryDateDate < DateTime.Now)
                        {
                            viewModel.Status = FrameworkTemplate.FrameworkStatus.Expired;
                        }
                        else if (viewModel.Status != FrameworkTemplate.FrameworkStatus.Published)
                        {
                            viewModel.Status = FrameworkTemplate.FrameworkStatus.Draft;
                        }
                    }

                    if (!expiryDateDate.HasValue && viewModel.Status == FrameworkTemplate.FrameworkStatus.Expired)
                    {
                        viewModel.Status = FrameworkTemplate.FrameworkStatus.Draft;
                    }

                    // The order of the dates is checked only when both are given. If availability
                    // falls after expiry, the user is redirected with DateError=true and nothing
                    // is written, although the status above was already changed on the loaded
                    // object.
                    if (!string.IsNullOrEmpty(available) && !string.IsNullOrEmpty(expiryDate))
                    {
                        if (availableDate > expiryDateDate)
                        {
                            return RedirectToAction("Index", "Edit",
                                new { Success = "false", updated = "false", Error = "false", DateError = "true", id = viewModel.Id });
                        }
                    }

                    // The MVC CheckBox helper posts "true,false" when the box is ticked and
                    // "false" when it is not, hence the Contains("true") test; an absent field
                    // leaves the flag false.
                    var master = false;
                    if (collection.Get("Master") != null)
                    {
                        master = collection.Get("Master").Contains("true");
                    }
                    var vis = false;
                    if (collection.Get("Visualise") != null)
                    {
                        vis = collection.Get("Visualise").Contains("true");
                    }
                    var pub = false;
                    if (collection.Get("Public") != null)
                    {
                        pub = collection.Get("Public").Contains("true");
                    }
                    // Organisations must hold a Guid string; a missing or malformed value throws
                    // and leads to the error redirect.
                    var org = new Guid(collection.Get("Organisations"));
                    var def = false;
                    if (collection.Get("Default") != null)
                    {
                        def = collection.Get("Default").Contains("true");
                    }

                    var username = HttpContext.Profile.UserName;

                    var cpd = false;
                    if (collection.Get("Cpd") != null)
                    {
                        cpd = collection.Get("Cpd").Contains("true");
                    }

                    // Position is used when the field is absent. Enum.Parse is case-sensitive and
                    // throws ArgumentException for an unknown name, which the outer catch turns
                    // into Error=true.
                    var levelOrderBy = FrameworkTemplate.OrderBy.Position;
                    if (collection.Get("LevelOrderBySelect") != null)
                    {
                        levelOrderBy = (FrameworkTemplate.OrderBy)Enum.Parse(typeof(FrameworkTemplate.OrderBy), collection.Get("LevelOrderBySelect"));
                    }

                    var u = SYNEMEX.PDL.Users.Domain.User.GetByUserName(username);
                    // author is the current user's nullable Id; Author and the ownership CreatedBy
                    // are assigned only when it has a value.
                    var author = u.Id;

                    // A missing Name or Description makes Get return null, so Trim or Replace
                    // throws and the error redirect follows. Description loses every "\n", but any
                    // "\r" stays, so "a\r\nb" becomes "a\rb".
                    viewModel.Name = collection.Get("Name").Trim();
                    viewModel.Description = collection.Get("Description").Replace("\n", "").Trim();
                    viewModel.ExpiryDate = expiryDateDate;

                    if (author != null)
                    {
                        viewModel.Author = author.Value;
                    }

                    viewModel.Master = master;
                    viewModel.Organisation = org;
                    viewModel.Availability = availableDate;
                    viewModel.Updated = DateTime.UtcNow;
                    // Every save writes Version 1, whatever value the template held before.
                    viewModel.Version = 1;
                    viewModel.Visualise = vis;
                    viewModel.MetaLabel1 = collection.Get("MetaLabel1");
                    viewModel.MetaValue1 = collection.Get("MetaValue1");
                    viewModel.MetaLabel2 = collection.Get("MetaLabel2");
                    viewModel.MetaValue2 = collection.Get("MetaValue2");
                    viewModel.MetaLabel3 = collection.Get("MetaLabel3");
                    viewModel.MetaValue3 = collection.Get("MetaValue3");
                    viewModel.MetaLabel4 = collection.Get("MetaLabel4");
                    viewModel.MetaValue4 = collection.Get("MetaValue4");
                    viewModel.MetaLabel5 = collection.Get("MetaLabel5");
                    viewModel.MetaValue5 = collection.Get("MetaValue5");
                    viewModel.Public = pub;
                    viewModel.Default = def;
                    viewModel.Cpd = cpd;
                    viewModel.LevelOrderBy = levelOrderBy;

                    if (ConfigurationManager.AppSettings["IsJustFrameworksDebug"] == "true")
                    {
                        viewModel.FirstName = collection.Get("FirstName");
                        viewModel.LastName = collection.Get("LastName");
                        viewModel.Upvotes = Convert.ToInt32(collection.Get("Upvotes"));
                        viewModel.Downvotes = Convert.ToInt32(collection.Get("Downvotes"));
                        viewModel.Modifier = Convert.ToDouble(collection.Get("Modifier"));
                    }

                    // A blank first or last name is filled from the current user, so the saved
                    // template carries the user's name unless the debug form supplied one.
                    if (string.IsNullOrEmpty(viewModel.FirstName))
                    {
                        viewModel.FirstName = u.FirstName;
                    }
                    if (string.IsNullOrEmpty(viewModel.LastName))
                    {
                        viewModel.LastName = u.LastName;
                    }


                    // The template update and the ownership change share one new context. The
                    // set-based Delete from EntityFramework.Extensions runs as SQL at once,
                    // outside SaveChanges, and removes the row for this framework and the posted
                    // organisation before a fresh row is added. Saving twice therefore leaves one
                    // row for the pair, and rows for other organisations are untouched. Failures
                    // while adding are swallowed, so the redirect still reports updated=true.
                    using (var conn = new SYNEMEXContext())
                    {
                        Db.UpdateFrameworkTemplate(viewModel, conn);
                        conn.OrganisationFrameworks
                            .Where(a => a.FrameworkId == viewModel.Id.Value && a.OrganisationId == org)
                            .Delete();
                        try
                        {
                            var ownership = new OrganisationFramework();
                            ownership.FrameworkId = viewModel.Id.Value;
                            ownership.OrganisationId = org;
                            if (author != null) ownership.CreatedBy = author.Value;
                            ownership.CreatedOn = DateTime.Now;
                            conn.OrganisationFrameworks.Add(ownership);
                            conn.SaveChanges();
                        }
                        catch (Exception ex)
                        {

                        }
                    }

                    // The Default flag clears others only when this template is Published. Every
                    // other template in the default list for its organisation then gets
                    // Default=false, so this one stays the default there.
                    if (def)
                    {
                        if (viewModel.Status == FrameworkTemplate.FrameworkStatus.Published)
                        {
                            var thisDefList = Db.GetFrameworkDefaultAsList(viewModel.Organisation);
                            foreach (var aDef in thisDefList)
                            {
                                if (aDef.Id != viewModel.Id)
                                {
                                    aDef.Default = false;
                                    Db.UpdateFrameworkTemplate(aDef);
                                }
                            }
                        }
                    }
                    return RedirectToAction("Index", "Edit", new { Success = "false", updated = "true", Error = "false", id = viewModel.Id });
                }
                catch (Exception ex)
                {
                    // The ex query value carries the posted Public field followed by the exception
                    // message.
                    return RedirectToAction("Index", "Edit", new { Success = "false", updated = "false", Error = "true", DateError = "false", id = viewModel.Id, ex = collection.Get("Public") + ex.Message });
                }
            }
            // Publish branch: sets Published, clears Default on the organisation's other templates
            // when this one is Default, and fills in a missing level range before saving.
            if (btn == "Publish framework")
            {
                var viewModel = Db.GetFrameworkTemplateById(id);
                viewModel.Status = FrameworkTemplate.FrameworkStatus.Published;
                viewModel.Updated = DateTime.UtcNow;

                if (viewModel.Default)
                {
                    var thisDefList = Db.GetFrameworkDefaultAsList(viewModel.Organisation);
                    foreach (var aDef in thisDefList)
                    {
                        if (aDef.Id != viewModel.Id)
                        {
                            aDef.Default = false;
                            Db.UpdateFrameworkTemplate(aDef);
                        }
                    }
                }

                // Only missing levels are filled: MinLevel 1 with no MaxLevel becomes the range 1
                // to 4. 0 to 4 is the same default that Save uses when it copies criteria by
                // level.
                if (!viewModel.MinLevel.HasValue)
                {
                    viewModel.MinLevel = 0;
                }

                if (!viewModel.MaxLevel.HasValue)
                {
                    viewModel.MaxLevel = 4;
                }

                Db.UpdateFrameworkTemplate(viewModel);

                var username = HttpContext.Profile.UserName;

                var u = SYNEMEX.PDL.Users.Domain.User.GetByUserName(username);
                // If version records exist for this template, each one is handled in turn. Every
                // Live record that shares its source id is archived, together with the template
                // that record points at. The record is then made Live with one more than the last
                // Live version seen. With no records, a first Live record at Version 1 is created,
                // whose object and source are both this template, and only when the user has an
                // Id.
                if (viewModel.Id != null)
                {
                    var ver = Vs.GetAllVersionsByObjectId(viewModel.Id.Value).ToList();
                    if (ver.Count > 0)
                    {
                        // v is declared outside the loop, so a later record with no Live sibling
                        // takes its number from the previous record's v. Example: sibling at
                        // version 2 is Live, so this record becomes Live at version 3; with no
                        // Live sibling at all it becomes version 1.
                        var v = 0;
                        foreach (var ve in ver)
                        {

                            var sub = Vs.GetAllVersionsBySourceObjectId(ve.SourceObjectId).ToList();

                            foreach (var s in sub)
                            {
                                if (s.Status == Versioning.VersionStatus.Live)
                                {
                                    v = s.Version;
                                    var childDoc = Db.GetFrameworkTemplateById(s.ObjectId);
                                    if (childDoc != null)
                                    {
                                        childDoc.Status = FrameworkTemplate.FrameworkStatus.Archived;
                                        childDoc.Updated = DateTime.UtcNow;
                                        Db.UpdateFrameworkTemplate(childDoc);
                                    }
                                    s.Status = Versioning.VersionStatus.Archived;
                                    Vs.UpdateVersion(s);
                                }
                            }


                            ve.Status = Versioning.VersionStatus.Live;
                            ve.Version = v + 1;
                            Vs.UpdateVersion(ve);
                        }
                    }
                    else
                    {

                        if (u.Id != null)
                        {
                            var version = new Versioning();
                            version.Created = DateTime.Now;
                            version.CreatedBy = u.Id.Value;
                            version.ObjectId = viewModel.Id.Value;
                            version.SourceObjectId = viewModel.Id.Value;
                            version.Version = 1;
                            version.Status = Versioning.VersionStatus.Live;
                            Vs.SaveVersion(version);
                        }
                    }
                }
                return RedirectToAction("Index", "Edit", new { Success = "false", updated = "true", Error = "false", id });
            }
            // Archiving changes only the template's status and Updated time; version records keep
            // their status.
            if (btn == "Archive framework")
            {
                var viewModel = Db.GetFrameworkTemplateById(id);
                viewModel.Status = FrameworkTemplate.FrameworkStatus.Archived;
                viewModel.Updated = DateTime.UtcNow;
                Db.UpdateFrameworkTemplate(viewModel);
                return RedirectToAction("Index", "Edit", new { Success = "false", updated = "true", Error = "false", id });
            }
            if (btn == "Edit competencies")
            {
                // With SystemCategory missing or empty, competencies are edited in the Competency
                // controller; otherwise the FrameworkSelect controller is used.
                if (string.IsNullOrEmpty(ConfigurationManager.AppSettings["SystemCategory"]))
                {
                    return RedirectToAction("Index", "Competency", new { id });
                }
                return RedirectToAction("Index", "FrameworkSelect", new { id });
            }
            if (btn == "View competencies")
            {
                return RedirectToAction("Index", "Competency", new { id, view = "true" });
            }
            if (btn == "Manage framework criteria")
            {
                return RedirectToAction("Index", "AssessmentCriteria", new { id });
            }
            if (btn == "Manage framework evidence")
            {
                return RedirectToAction("Index", "FrameworkEvidence", new { id });
            }
            // Create-version branch: builds a Draft copy of the template, gives it an ownership
            // row and a Native version record, then copies its competency tree into the copy.
            if (btn == "Create version")
            {
                var viewModel = Db.GetFrameworkTemplateById(id);
                var vers = 0;

                if (viewModel.Id != null)
                {
                    // vers ends as the Version of the last record enumerated for this template, or
                    // 0 when there are none. Example: the last record is at version 3, so the copy
                    // is saved as Version 4.
                    var ver = Vs.GetAllVersionsByObjectId(viewModel.Id.Value);
                    if (ver != null)
                    {
                        foreach (var item in ver)
                        {
                            vers = item.Version;
                        }
                    }
                }

                var username = HttpContext.Profile.UserName;
                var u = SYNEMEX.PDL.Users.Domain.User.GetByUserName(username);
                var author = u.Id;

                if (author != null)
                {
                    // The copy keeps the source's fields but starts as Draft with Visualise off,
                    // and OriginalFramework points back at the template it was made from.
                    var frameworkTemplate = new FrameworkTemplate
                    {
                        Created = DateTime.Now,
                        Name = viewModel.Name,
                        Description = viewModel.Description,
                        ExpiryDate = viewModel.ExpiryDate,
                        Author = author.Value,
                        Master = viewModel.Master,
                        Organisation = viewModel.Organisation,
                        Status = FrameworkTemplate.FrameworkStatus.Draft,
                        Availability = viewModel.Availability,
                        Updated = DateTime.UtcNow,
                        Version = vers + 1,
                        Visualise = false,
                        MetaLabel1 = viewModel.MetaLabel1,
                        MetaValue1 = viewModel.MetaValue1,
                        MetaLabel2 = viewModel.MetaLabel2,
                        MetaValue2 = viewModel.MetaValue2,
                        MetaLabel3 = viewModel.MetaLabel3,
                        MetaValue3 = viewModel.MetaValue3,
                        MetaLabel4 = viewModel.MetaLabel4,
                        MetaValue4 = viewModel.MetaValue4,
                        MetaLabel5 = viewModel.MetaLabel5,
                        MetaValue5 = viewModel.MetaValue5,
                        MaxLevel = viewModel.MaxLevel,
                        MinLevel = viewModel.MinLevel,
                        OriginalFramework = viewModel.Id,
                        Type = viewModel.Type,
                        TypeId = viewModel.TypeId,
                        Default = viewModel.Default,
                        LevelOrderBy = viewModel.LevelOrderBy
                    };

                    var newFrameworkTemplate = Db.SaveFrameworkTemplate(frameworkTemplate);

                    // Ownership follows the same delete-then-add pattern as the Save branch, here
                    // through BaseController's Context, and failures while adding are likewise
                    // swallowed.
                    Context.OrganisationFrameworks
                        .Where(a => a.FrameworkId == frameworkTemplate.Id.Value && a.OrganisationId == viewModel.Organisation)
                        .Delete();
                    try
                    {
                        var ownership = new OrganisationFramework();
                        ownership.FrameworkId = frameworkTemplate.Id.Value;
                        ownership.OrganisationId = viewModel.Organisation;
                        if (author != null) ownership.CreatedBy = author.Value;
                        ownership.CreatedOn = DateTime.Now;
                        Context.OrganisationFrameworks.Add(ownership);
                        Context.SaveChanges();
                    }
                    catch (Exception ex)
                    {

                    }

                    // Each competency directly under the new template gets two active,
                    // non-mandatory evidence items, one Competency-type and one Framework-type,
                    // both pointing at the new template. It also receives every assessment
                    // criterion, target and threshold of every competency directly under the old
                    // template. Example: two new competencies and three old ones with two criteria
                    // each give each new competency six criteria.
                    if (newFrameworkTemplate.Id != null)
                    {
                        var competencies = Db.GetCompetenciesByParentIdAsList(newFrameworkTemplate.Id.Value);
                        if (competencies.Count > 0)
                        {
                            foreach (var competency in competencies)
                            {
                                if (competency.Id != null)
                                {
                                    var compId = competency.Id.Value;

                                    var evidenceItem1 = new EvidenceItem
                                    {
                                        Active = true,
                                        EvidenceType = EvidenceItem.EvidenceObjectType.Competency,
                                        PrimaryObjectId = compId,
                                        SecondaryObjectId = newFrameworkTemplate.Id.Value,
                                        Mandatory = false,
                                        Updated = DateTime.UtcNow
                                    };
                                    _em.SaveEvidenceItem(evidenceItem1);

                                    var evidenceItem2 = new EvidenceItem
                                    {
                                        Active = true,
                                        EvidenceType = EvidenceItem.EvidenceObjectType.Framework,
                                        PrimaryObjectId = compId,
                                        SecondaryObjectId = newFrameworkTemplate.Id.Value,
                                        Mandatory = false,
                                        Updated = DateTime.UtcNow
                                    };
                                    _em.SaveEvidenceItem(evidenceItem2);

                                    if (viewModel.Id != null)
                                    {
                                        var oldCompetencies = Db.GetCompetenciesByParentIdAsList(viewModel.Id.Value);
                                        foreach (var oldComp in oldCompetencies)
                                        {
                                            var assessmentCrit = Db.GetAssessmentCriteriaByCompetencyAsList(oldComp);
                                            foreach (var aCrit in assessmentCrit)
                                            {
                                                var nacrit = new AssessmentCriteria
                                                {
                                                    Level = aCrit.Level,
                                                    Text = aCrit.Text,
                                                    Updated = DateTime.UtcNow,
                                                    CompetencyId = compId,
                                                    HexColour = aCrit.HexColour
                                                };
                                                Db.SaveAssessmentCriteria(nacrit);
                                            }

                                            // Targets are read for the old template's id but saved
                                            // against the new template's id.
                                            var targetCrit = Db.GetTargetCriteriaByCompetencyAndObjectAsList(oldComp, viewModel.Id.Value);
                                            foreach (var tCrit in targetCrit)
                                            {
                                                var ntcrit = new TargetCriteria
                                                {
                                                    CompetencyId = compId,
                                                    Target = tCrit.Target,
                                                    ObjectId = newFrameworkTemplate.Id.Value,
                                                    Updated = DateTime.UtcNow
                                                };
                                                Db.SaveTargetCriteria(ntcrit);
                                            }

                                            var threshold = Db.GetThresholdByCompetencyAsList(oldComp);
                                            foreach (var thresh in threshold)
                                            {
                                                var ntThresh = new Threshold
                                                {
                                                    CompetencyId = compId,
                                                    High = thresh.High,
                                                    Low = thresh.Low
                                                };
                                                Db.SaveThreshold(ntThresh);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (viewModel.Id != null)
                    {
                        // sourceObjectId becomes the SourceObjectId of the last record found for
                        // the old template, or the old template's own id, so every version in a
                        // chain points at the same root. The new record is Native and uses the
                        // copy's Version number.
                        var sourceObjectId = viewModel.Id.Value;
                        var ver = Vs.GetAllVersionsByObjectId(viewModel.Id.Value);
                        if (ver != null)
                        {
                            foreach (var item in ver)
                            {
                                sourceObjectId = item.SourceObjectId;
                            }
                        }
                        if (newFrameworkTemplate.Id != null)
                        {
                            var version = new Versioning
                            {
                                Created = DateTime.Now,
                                CreatedBy = author.Value,
                                ObjectId = newFrameworkTemplate.Id.Value,
                                SourceObjectId = sourceObjectId,
                                Version = newFrameworkTemplate.Version,
                                Status = Versioning.VersionStatus.Native
                            };
                            Vs.SaveVersion(version);
                        }
                    }

                    // The tree copy starts one level down: each direct child of the old template's
                    // top-level competencies goes to Save with an empty parentId, and Save
                    // recurses through the deeper levels. The top-level competencies themselves
                    // are never passed to Save.
                    if (viewModel.Id != null)
                    {
                        var competencies = Db.GetCompetenciesByParentIdAsList(viewModel.Id.Value);

                        if (competencies.Count > 0)
                        {
                            foreach (var comp in competencies)
                            {
                                if (comp.Id != null)
                                {
                                    var subComp = Db.GetCompetenciesByParentIdAsList(comp.Id.Value);
                                    if (subComp.Count > 0)
                                    {
                                        foreach (var sub in subComp)
                                        {
                                            if (sub.Id != null)
                                            {
                                                Save(sub.Id.ToString(), newFrameworkTemplate.Id.ToString(), "");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The new template opens with no flags in the query string, so the view shows
                    // every status as "false".
                    return RedirectToAction("Index", "Edit", new { id = newFrameworkTemplate.Id });
                }
            }
            return RedirectToAction("Index", "Edit", new { Success = "false", updated = "false", Error = "false", id });
        }

        /// <summary>
        /// Copies one competency into newFrameworkId, then its assessment criteria level by level,
        /// its evidence, targets and thresholds, and then recurses into its children with the new
        /// copy as their parent. With an empty parentId the parent is the last competency directly
        /// under the new framework. If that framework has none, ParentId comes from the freshly
        /// constructed, unsaved Competency.
        /// </summary>
        public void Save(string compId, string newFrameworkId, string parentId)
        {
            var newParent = new Competency();
            var competency = Db.GetCompetencyById(new Guid(compId));
            // This is the source competency's own framework, not the new one; its level range and
            // top-level competencies drive the copying and fallbacks below.
            var frameworkTemplate = Db.GetFrameworkTemplateById(competency.Framework);
            if (string.IsNullOrEmpty(parentId))
            {
                var parent = Db.GetCompetenciesByParentIdAsList(new Guid(newFrameworkId));
                foreach (var p in parent)
                {
                    newParent = p;
                }
            }
            else
            {
                newParent = Db.GetCompetencyById(new Guid(parentId));
            }

            Guid? rel;
            // RelationshipId ties every copy to the first competency of its chain: a first copy of
            // X gets X's Id, and a copy of that copy keeps the same RelationshipId.
            if (competency.RelationshipId != null) rel = competency.RelationshipId;
            else rel = competency.Id;

            var nc = new Competency
            {
                Name = competency.Name,
                Description = competency.Description,
                Framework = new Guid(newFrameworkId),
                Category = competency.Category,
                ParentId = newParent.Id,
                RelationshipId = rel,
                AssessmentId = competency.AssessmentId,
                CompType = competency.CompType
            };

            var ncSave = Db.SaveCompetency(nc);
            // Levels run from MinLevel to MaxLevel inclusive, defaulting to 0 and 4. Example:
            // MinLevel 1 and MaxLevel 3 copy levels 1, 2 and 3; a level whose criteria are stored
            // outside that range is never copied.
            var minLevel = 0;
            var maxLevel = 4;
            if (frameworkTemplate.MinLevel != null) minLevel = (frameworkTemplate.MinLevel.HasValue) ? frameworkTemplate.MinLevel.Value : 0;
            if (frameworkTemplate.MaxLevel != null) maxLevel = (frameworkTemplate.MaxLevel.HasValue) ? frameworkTemplate.MaxLevel.Value : 4;
            for (var i = minLevel; i <= maxLevel; i++)
            {
                var crit = Db.GetAssessmentCriteriaByCompetencylevelAsList(competency, i);
                var exists = (crit.Count > 0);
                foreach (var assCrit in crit)
                {
                    if (ncSave.Id != null)
                    {
                        var ac = new AssessmentCriteria
                        {
                            CompetencyId = ncSave.Id.Value,
                            Level = assCrit.Level,
                            Text = assCrit.Text,
                            Updated = DateTime.UtcNow,
                            AssessmentTemplateId = null,
                            HexColour = assCrit.HexColour
                        };
                        Db.SaveAssessmentCriteria(ac);
                    }
                }
                // if not exist then work backwards
                if (!exists)
                {
                    // When the source has no criteria at level i, ParentText copies those of the
                    // nearest ancestor that has some at that level. If no ancestor does, criteria
                    // at that level from every competency directly under the source framework are
                    // copied, without HexColour. A source competency with no ParentId gets nothing
                    // for that level.
                    if (competency.ParentId != null)
                    {
                        if (ncSave.Id != null)
                        {
                            var hasParentText = ParentText(competency.ParentId.Value, ncSave.Id.Value, i);
                            if (!hasParentText)
                            {
                                var competencies = Db.GetCompetenciesByParentIdAsList(frameworkTemplate.Id.Value);
                                if (competencies.Count > 0)
                                {
                                    foreach (var subCompetency in competencies)
                                    {
                                        var crita = Db.GetAssessmentCriteriaByCompetencylevelAsList(subCompetency, i);
                                        foreach (var assCrit in crita)
                                        {
                                            var ac = new AssessmentCriteria
                                            {
                                                CompetencyId = ncSave.Id.Value,
                                                Level = assCrit.Level,
                                                Text = assCrit.Text,
                                                Updated = DateTime.UtcNow,
                                                AssessmentTemplateId = null
                                            };
                                            Db.SaveAssessmentCriteria(ac);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }


            #region Evidence

            // Evidence items linking the source competency to its framework are cloned for the
            // copy, with the new framework as the secondary object and EvidenceType, Active and
            // Mandatory kept. If there are none, the nearest ancestor's items are used. Failing
            // that, the items of every top-level competency in the source framework are used.
            var hasEvidence = false;
            var evids = _em.GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId(competency.Id.Value, competency.Framework, true).ToList();
            foreach (var evid in evids)
            {
                hasEvidence = true;
                var ei = new EvidenceItem
                {
                    PrimaryObjectId = ncSave.Id.Value,
                    SecondaryObjectId = new Guid(newFrameworkId),
                    EvidenceType = evid.EvidenceType,
                    Active = evid.Active,
                    Mandatory = evid.Mandatory,
                    Updated = DateTime.UtcNow
                };
                _em.SaveEvidenceItem(ei);
            }
            if (!hasEvidence)
            {
                if (competency.ParentId != null)
                {
                    var hasParentEvidence = ParentEvidence(competency.ParentId.Value, ncSave.Id.Value, competency.Framework, new Guid(newFrameworkId));
                    if (!hasParentEvidence)
                    {
                        var competencies = Db.GetCompetenciesByParentIdAsList(competency.Framework);
                        if (competencies.Count > 0)
                        {
                            foreach (var comp in competencies)
                            {
                                var evids2 = _em.GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId(comp.Id.Value, comp.Framework, true).ToList();
                                foreach (var evid in evids2)
                                {
                                    var ei = new EvidenceItem
                                    {
                                        PrimaryObjectId = ncSave.Id.Value,
                                        SecondaryObjectId = new Guid(newFrameworkId),
                                        EvidenceType = evid.EvidenceType,
                                        Active = evid.Active,
                                        Mandatory = evid.Mandatory,
                                        Updated = DateTime.UtcNow
                                    };
                                    _em.SaveEvidenceItem(ei);
                                }
                            }
                        }
                    }
                }
            }

            #endregion

            #region Targets

            // Targets follow the same three-step order: the source's own targets for its
            // framework, then the nearest ancestor's, then those of every top-level competency in
            // the source framework. Each copy is saved against the new framework.
            var hasTarget = false;
            var target = Db.GetTargetCriteriaByCompetencyAndObjectAsList(competency, competency.Framework);
            foreach (var targ in target)
            {
                var tc = new TargetCriteria
                {
                    CompetencyId = ncSave.Id.Value,
                    Target = targ.Target,
                    ObjectId = new Guid(newFrameworkId),
                    Updated = DateTime.UtcNow
                };
                Db.SaveTargetCriteria(tc);
                hasTarget = true;
            }
            if (!hasTarget)
            {
                if (competency.ParentId != null)
                {
                    var hasParentTarget = ParentTarget(competency.ParentId.Value, ncSave.Id.Value, competency.Framework, new Guid(newFrameworkId));
                    if (!hasParentTarget)
                    {
                        var competencies = Db.GetCompetenciesByParentIdAsList(competency.Framework);
                        if (competencies.Count > 0)
                        {
                            foreach (var comp in competencies)
                            {
                                var targs = Db.GetTargetCriteriaByCompetencyAndObjectAsList(comp, comp.Framework);
                                foreach (var targ in targs)
                                {
                                    var tc = new TargetCriteria
                                    {
                                        CompetencyId = ncSave.Id.Value,
                                        Target = targ.Target,
                                        ObjectId = new Guid(newFrameworkId),
                                        Updated = DateTime.UtcNow
                                    };
                                    Db.SaveTargetCriteria(tc);
                                }
                            }
                        }
                    }
                }
            }

            #endregion

            #region Threshold

            // Thresholds depend only on the competency, not on a framework, and copy just High and
            // Low through the same three-step order.
            var hasThres = false;
            var thres = Db.GetThresholdByCompetencyAsList(competency);
            foreach (var th in thres)
            {
                var tc = new Threshold
                {
                    CompetencyId = ncSave.Id.Value,
                    High = th.High,
                    Low = th.Low
                };
                Db.SaveThreshold(tc);
                hasThres = true;
            }

            if (!hasThres)
            {
                if (competency.ParentId != null)
                {
                    var hasParentThres = ParentThreshold(competency.ParentId.Value, ncSave.Id.Value);
                    if (!hasParentThres)
                    {
                        var competencies = Db.GetCompetenciesByParentIdAsList(competency.Framework);
                        if (competencies.Count > 0)
                        {
                            foreach (var comp in competencies)
                            {
                                var thrs = Db.GetThresholdByCompetencyAsList(comp);
                                foreach (var th in thrs)
                                {
                                    var tc = new Threshold
                                    {
                                        CompetencyId = ncSave.Id.Value,
                                        High = th.High,
                                        Low = th.Low
                                    };
                                    Db.SaveThreshold(tc);
                                }
                            }
                        }
                    }
                }
            }

            #endregion


            // Depth-first recursion: for a chain A, B, C under the copied A', B is copied under A'
            // and C under the copy of B. Each child is copied in full before its next sibling is
            // started.
            var com = Db.GetCompetenciesByParentIdAsList(competency.Id.Value);
            foreach (var comp in com)
            {
                Save(comp.Id.ToString(), newFrameworkId, nc.Id.ToString());
            }
        }

        /// <summary>
        /// Starting with the given competency itself, finds the nearest one in the ParentId chain
        /// that has target criteria for framework. It copies them onto curComp against newFramework
        /// and returns true. Example: the parent has none and the grandparent has two, so two
        /// targets are copied and true is returned. It returns false when the chain ends or an id
        /// isn't found.
        /// </summary>
        public bool ParentTarget(Guid comptency, Guid curComp, Guid framework, Guid newFramework)
        {
            var ret = false;

            var competency = Db.GetCompetencyById(comptency);
            if (competency != null)
            {
                var target = Db.GetTargetCriteriaByCompetencyAndObjectAsList(competency, framework);
                if (target.Count > 0)
                {
                    foreach (var targ in target)
                    {
                        var tc = new TargetCriteria
                        {
                            CompetencyId = curComp,
                            Target = targ.Target,
                            ObjectId = newFramework,
                            Updated = DateTime.UtcNow
                        };
                        Db.SaveTargetCriteria(tc);
                    }
                    return true;
                }
                if (competency.ParentId != null)
                {
                    ret = ParentTarget(competency.ParentId.Value, curComp, framework, newFramework);
                }
            }
            return ret;
        }


        /// <summary>
        /// Same upward search as ParentTarget, but for thresholds, which are not filtered by
        /// framework; the first competency with any thresholds supplies all of them to curComp.
        /// </summary>
        public bool ParentThreshold(Guid comptency, Guid curComp)
        {
            var ret = false;

            var competency = Db.GetCompetencyById(comptency);
            if (competency != null)
            {
                var thres = Db.GetThresholdByCompetencyAsList(competency);
                if (thres.Count > 0)
                {
                    foreach (var th in thres)
                    {
                        var tc = new Threshold
                        {
                            CompetencyId = curComp,
                            High = th.High,
                            Low = th.Low
                        };
                        Db.SaveThreshold(tc);
                    }
                    return true;
                }
                if (competency.ParentId != null)
                {
                    ret = ParentThreshold(competency.ParentId.Value, curComp);
                }
            }
            return ret;
        }


        /// <summary>
        /// Searches one level only: the nearest competency up the chain with criteria at this level
        /// supplies them, HexColour included. Save calls this separately for each level, so
        /// different levels may come from different ancestors.
        /// </summary>
        public bool ParentText(Guid comptency, Guid curComp, int level)
        {
            var ret = false;

            var competency = Db.GetCompetencyById(comptency);
            if (competency != null)
            {
                var crita = Db.GetAssessmentCriteriaByCompetencylevelAsList(competency, level);
                if (crita.Count > 0)
                {
                    foreach (var assCrit in crita)
                    {
                        var ac = new AssessmentCriteria
                        {
                            CompetencyId = curComp,
                            Level = assCrit.Level,
                            Text = assCrit.Text,
                            Updated = DateTime.UtcNow,
                            AssessmentTemplateId = null,
                            HexColour = assCrit.HexColour
                        };
                        Db.SaveAssessmentCriteria(ac);
                    }
                    return true;
                }
                if (competency.ParentId != null)
                {
                    ret = ParentText(competency.ParentId.Value, curComp, level);
                }
            }
            return ret;
        }

        /// <summary>
        /// Same upward search for evidence items tied to framework, copied onto curComp against
        /// newFramework. A competency with a null Id stops the climb, and the method returns false.
        /// </summary>
        public bool ParentEvidence(Guid comptency, Guid curComp, Guid framework, Guid newFramework)
        {
            bool ret = false;

            var competency = Db.GetCompetencyById(comptency);
            if (competency != null)
            {
                if (competency.Id != null)
                {
                    var evids = _em.GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId(competency.Id.Value, framework, true).ToList();
                    if (evids.Count > 0)
                    {
                        foreach (var evid in evids.ToList())
                        {
                            var ei = new EvidenceItem
                            {
                                PrimaryObjectId = curComp,
                                SecondaryObjectId = newFramework,
                                EvidenceType = evid.EvidenceType,
                                Active = evid.Active,
                                Mandatory = evid.Mandatory,
                                Updated = DateTime.UtcNow
                            };
                            _em.SaveEvidenceItem(ei);
                        }
                        return true;
                    }
                    if (competency.ParentId != null)
                    {
                        ret = ParentEvidence(competency.ParentId.Value, curComp, framework, newFramework);
                    }
                }
            }
            return ret;
        }
    }
}
