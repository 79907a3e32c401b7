/*
 * Serves the editing page for one framework template's assessment settings: its level range, score
 * thresholds, a default target and per-level text shared by its competencies. The GET Index reads
 * the template and its competencies into ViewBag. The POST Index performs one update, chosen by
 * the btn1 value, then redirects back to GET with query-string flags such as Success or Invalid,
 * which GET turns into ViewBag booleans. Both actions lock edits when the template is past Draft,
 * or when a non-admin edits a copy of a Master template. LevelText answers per-level text lookups,
 * and UpdateChildTargets pushes a default target down the competency tree.
 */
namespace FrameworkManager.Controllers.Manager
{
    #region Namespaces

    using log4net;
    using SYNEMEX.Database.DAO;
    using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
    using SYNEMEX.PDL.FrameworkManager.Dao;
    using SYNEMEX.PDL.Users.Domain;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Web;
    using System.Web.Mvc;

    #endregion Namespaces

    /// <summary>
    /// The assessment criteria controller.
    /// </summary>
    [Authorize]
    [ValidateInput(false)]
    public class AssessmentCriteriaController : BaseController
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AssessmentCriteriaController" /> class.
        /// </summary>
        public AssessmentCriteriaController()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AssessmentCriteriaController" /> class.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="logger">The logger.</param>
        /// <param name="db">The db.</param>
        public AssessmentCriteriaController(SYNEMEXContext context, ILog logger, FrameworkManagerDao db)
            : base(context, logger, db)
        {
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Indexes the specified id.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <returns>The assessment criteria page</returns>
        public ActionResult Index(Guid id)
        {
            // The template's nullable MinLevel and MaxLevel set the level range shown. Null values
            // fall back to 0 and 4 below, so a template with MinLevel null and MaxLevel 3 displays
            // levels 0 to 3.
            var framework = Db.GetFrameworkTemplateById(id);

            var lowLevel = framework.MinLevel ?? 0;
            ViewBag.Min = lowLevel;
            ViewBag.Id = id;

            var maxLevel = framework.MaxLevel ?? 4;
            ViewBag.Max = maxLevel;
            ViewBag.Name = framework.Name;
            ViewBag.Status = framework.Status;
            ViewBag.New = false;

            // New marks a template whose range has never been saved; setting only one bound is
            // enough to clear it.
            if (framework.MinLevel == null && framework.MaxLevel == null)
            {
                ViewBag.New = true;
            }

            ViewBag.ThHigh = 0;
            ViewBag.ThLow = 0;

            // A user holding either SystemAdmin or BR_SystemAdmin counts as an admin. The POST
            // action repeats the same check, so both lists of role names must change together.
            var userName = HttpContext.Profile.UserName;
            var roles = Roles.GetRolesForUser(userName);

            var isAdmin = false;
            foreach (var role in roles)
            {
                if (role == "SystemAdmin")
                {
                    isAdmin = true;
                }

                if (role == "BR_SystemAdmin")
                {
                    isAdmin = true;
                }
            }

            // Editing is locked for any status other than Draft. A Draft copy is also locked for
            // non-admins when its original template is flagged Master. The view receives the
            // string "disabled" or an empty string, ready to drop into an HTML attribute.
            var disable = framework.Status != FrameworkTemplate.FrameworkStatus.Draft;

            if (!disable && !isAdmin)
            {
                if (framework.OriginalFramework != null)
                {
                    var original = Db.GetFrameworkTemplateById((Guid)framework.OriginalFramework);
                    if (original.Master)
                    {
                        disable = true;
                    }
                }
            }

            ViewBag.disabled = disable ? "disabled" : "";

            // The message flags start false and are only switched on by the query-string values
            // read further down.
            ViewBag.Success = false;
            ViewBag.Saved = false;
            ViewBag.Invalid = false;
            ViewBag.TargetInvalid = false;
            ViewBag.ThresholdInvalid = false;

            var competencies = Db.GetCompetenciesByParentIdAsList(id);

            // cTargets always offers levels 0 to 10 whatever the template says, while fTargets and
            // lvl cover only the template's own range. For MinLevel 1 and MaxLevel 3, fTargets
            // holds 1, 2, 3 and lvl holds "1", "2", "3". If max is below min, both stay empty.
            var cTargets = new Dictionary<int, int>();
            var fTargets = new Dictionary<int, int>();
            var lvl = new List<string>();

            for (var i = 0; i <= 10; i++)
            {
                cTargets.Add(i, i);
            }

            for (int j = lowLevel; j <= maxLevel; j++)
            {
                fTargets.Add(j, j);
                lvl.Add(j.ToString(CultureInfo.InvariantCulture));
            }

            ViewBag.Levels = cTargets;
            ViewBag.LevelSingle = lvl.ToArray();

            ViewBag.Targets = fTargets;
            ViewBag.DefaultTarget = 0;

            // Each target and threshold record overwrites the ViewBag value, so the page shows
            // whichever record is read last across all competencies. This works because the POST
            // handlers write the same value to every listed competency. With no records, the zeros
            // set above remain.
            if (competencies.Count > 0)
            {
                foreach (var competency in competencies)
                {
                    if (framework.Id != null)
                    {
                        var targets = Db.GetTargetCriteriaByCompetencyAndObjectAsList(competency, (Guid)framework.Id);
                        foreach (var criteria in targets)
                        {
                            ViewBag.DefaultTarget = criteria.Target;
                        }

                        var thresholds = Db.GetThresholdByCompetencyAsList(competency);
                        foreach (var threshold in thresholds)
                        {
                            ViewBag.ThHigh = threshold.High;
                            ViewBag.ThLow = threshold.Low;
                        }
                    }
                }
            }

            // Only the exact lowercase string "true" sets a flag; "True" or "1" leave it false.
            // The keys "targetinvalid" and "thresholdinvalid" still match the TargetInvalid and
            // ThresholdInvalid names that the POST redirects use, because the query-string
            // collection compares keys without regard to case.
            var success = Request.QueryString["Success"];
            if (!String.IsNullOrEmpty(success))
            {
                if (success == "true")
                {
                    ViewBag.Success = true;
                }
            }

            var saved = Request.QueryString["Saved"];
            if (!String.IsNullOrEmpty(saved))
            {
                if (saved == "true")
                {
                    ViewBag.Saved = true;
                }
            }

            var invalid = Request.QueryString["Invalid"];
            if (!String.IsNullOrEmpty(invalid))
            {
                if (invalid == "true")
                {
                    ViewBag.Invalid = true;
                }
            }

            var targetInvalid = Request.QueryString["targetinvalid"];
            if (!String.IsNullOrEmpty(targetInvalid))
            {
                if (targetInvalid == "true")
                {
                    ViewBag.TargetInvalid = true;
                }
            }

            var thresholdInvalid = Request.QueryString["thresholdinvalid"];
            if (!String.IsNullOrEmpty(thresholdInvalid))
            {
                if (thresholdInvalid == "true")
                {
                    ViewBag.ThresholdInvalid = true;
                }
            }

            return View();
        }

        /// <summary>
        /// Indexes the specified collection.
        /// </summary>
        /// <param name="collection">The collection.</param>
        /// <param name="id">The id.</param>
        /// <returns>Updated result.</returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [ValidateInput(false)]
        public ActionResult Index(FormCollection collection, Guid id)
        {
            // The post is locked as the page is: past Draft, or for non-admins when copied from a Master.
            var current = Db.GetFrameworkTemplateById(id);
            var isAdmin = Roles.GetRolesForUser(HttpContext.Profile.UserName).Any(role => role == "SystemAdmin" || role == "BR_SystemAdmin");
            if (current.Status != FrameworkTemplate.FrameworkStatus.Draft || (!isAdmin && current.OriginalFramework != null && Db.GetFrameworkTemplateById((Guid)current.OriginalFramework).Master))
            {
                // A locked post redirects with no error flag set, so the page simply reloads
                // without any message and nothing is written.
                return RedirectToAction("Index", "AssessmentCriteria", new { Success = "false", Invalid = "false", id });
            }

            // btn1 carries the caption of the submit button that was pressed, so these string
            // literals must match the button text in the view exactly. Any other value falls
            // through to the final redirect, and nothing is saved.
            var btn = Request.Params["btn1"];
            if (btn == "Update level criteria")
            {
                // Convert.ToInt32 turns a missing field into 0 and throws FormatException for
                // non-numeric text. The range must span at least two levels: min 2 with max 2 is
                // rejected with Invalid, while min 1 with max 4 is saved.
                var min = Convert.ToInt32(collection.Get("ddMinLevel"));
                var max = Convert.ToInt32(collection.Get("ddMaxLevel"));
                if (max <= min)
                {
                    return RedirectToAction("Index", "AssessmentCriteria", new { Success = "false", Saved = "false", Invalid = "true", id });
                }

                var framework = Db.GetFrameworkTemplateById(id);
                framework.MinLevel = min;
                framework.MaxLevel = max;
                framework.Updated = DateTimeOffset.UtcNow;
                Db.UpdateFrameworkTemplate(framework, null);

                return RedirectToAction("Index", "AssessmentCriteria", new { Success = "true", Saved = "false", Invalid = "false", id });
            }
            else if (btn == "Update threshold")
            {
                var high = collection.Get("tbHigh");
                var low = collection.Get("tbLow");

                // A blank bound is rejected before conversion, so that Convert.ToInt32 never
                // silently turns it into 0. Low must be strictly below high: low 3 with high 3 is
                // refused with ThresholdInvalid.
                if (String.IsNullOrEmpty(high) || String.IsNullOrEmpty(low))
                {
                    return RedirectToAction("Index", "AssessmentCriteria", new { Success = "false", Saved = "false", Invalid = "false", ThresholdInvalid = "true", TargetInvalid = "false", id });
                }

                var intHigh = Convert.ToInt32(high);
                var intLow = Convert.ToInt32(low);

                if (intLow >= intHigh)
                {
                    return RedirectToAction("Index", "AssessmentCriteria", new { Success = "false", Saved = "false", Invalid = "false", ThresholdInvalid = "true", TargetInvalid = "false", id });
                }

                // Each competency's existing thresholds are deleted first and exactly one new
                // threshold is saved. This keeps a single threshold per competency and lets the
                // GET page read any one of them. A competency with no Id loses its thresholds and
                // gets no replacement.
                var competencies = Db.GetCompetenciesByParentIdAsList(id);
                foreach (var competency in competencies)
                {
                    var thresholds = Db.GetThresholdByCompetencyAsList(competency);
                    foreach (var threshold in thresholds)
                    {
                        Db.DeleteThreshold(threshold);
                    }

                    if (competency.Id != null)
                    {
                        var ts = new Threshold
                        {
                            CompetencyId = (Guid)competency.Id,
                            High = intHigh,
                            Low = intLow
                        };

                        Db.SaveThreshold(ts);
                    }
                }

                return RedirectToAction("Index", "AssessmentCriteria", new { Success = "true", Saved = "false", Invalid = "false", id });
            }
            else if (btn == "Update default target")
            {
                var framework = Db.GetFrameworkTemplateById(id);
                // The target is checked against the stored range. In C#, a comparison with a null
                // MinLevel or MaxLevel is false, so an unset bound accepts any target. With a
                // range of 1 to 4, a target of 5 or 0 is refused with TargetInvalid.
                var target = Convert.ToInt32(collection.Get("ddTarget"));
                if (target > framework.MaxLevel || target < framework.MinLevel)
                {
                    return RedirectToAction("Index", "AssessmentCriteria", new { Success = "false", Saved = "false", Invalid = "false", TargetInvalid = "true", id });
                }

                // Target criteria for each competency are replaced under this template's id as
                // ObjectId, so targets for the same competency under other objects stay untouched.
                var competencies = Db.GetCompetenciesByParentIdAsList(id);
                foreach (var competency in competencies)
                {
                    var targets = Db.GetTargetCriteriaByCompetencyAndObjectAsList(competency, id);
                    foreach (var criteria in targets)
                    {
                        Db.DeleteTargetCriteria(criteria);
                    }

                    if (competency.Id != null)
                    {
                        var t = new TargetCriteria
                        {
                            CompetencyId = (Guid)competency.Id,
                            ObjectId = id,
                            Target = Convert.ToInt32(collection.Get("ddTarget")),
                            Updated = DateTimeOffset.UtcNow
                        };

                        Db.SaveTargetCriteria(t);

                        // After a competency's own target is replaced, its descendants receive the
                        // same target only where they have none yet for this template.
                        UpdateChildTargets(competency, Convert.ToInt32(collection.Get("ddTarget")), id);
                    }
                }

                return RedirectToAction("Index", "AssessmentCriteria", new { Success = "true", Saved = "false", Invalid = "false", id });
            }
            else if (btn == "Save Text")
            {
                // The text applies to every competency alike: all of each competency's criteria
                // are deleted, then one row is saved for each non-empty field from level0 to
                // level10. A level left blank therefore loses its text rather than keeping the old
                // one.
                var competenciesAll = Db.GetCompetenciesByParentIdAsList(id);
                if (competenciesAll.Count > 0)
                {
                    foreach (var competency in competenciesAll.ToList())
                    {
                        var criteria = Db.GetAssessmentCriteriaByCompetencyAsList(competency);
                        foreach (var c in criteria)
                        {
                            Db.DeleteAssessmentCriteria(c);
                        }

                        var level0 = collection.Get("level0");
                        if (!String.IsNullOrEmpty(level0))
                        {
                            // Only "\n" is removed, and Trim strips whitespace only at the two
                            // ends, so "Good\r\nwork " is stored as "Good\rwork".
                            var ac = new AssessmentCriteria
                            {
                                Level = 0,
                                Text = level0.Replace("\n", "").Trim(),
                                Updated = DateTimeOffset.UtcNow,
                                CompetencyId = (Guid)competency.Id,
                            };

                            Db.SaveAssessmentCriteria(ac);
                        }

                        var level1 = collection.Get("level1");
                        if (!String.IsNullOrEmpty(level1))
                        {
                            var ac = new AssessmentCriteria
                            {
                                Level = 1,
                                Text = level1.Replace("\n", "").Trim(),
                                Updated = DateTimeOffset.UtcNow,
                                CompetencyId = (Guid)competency.Id
                            };

                            Db.SaveAssessmentCriteria(ac);
                        }

                        var level2 = collection.Get("level2");
                        if (!String.IsNullOrEmpty(level2))
                        {
                            var ac = new AssessmentCriteria
                            {
                                Level = 2,
                                Text = level2.Replace("\n", "").Trim(),
                                Updated = DateTimeOffset.UtcNow,
                                CompetencyId = (Guid)competency.Id
                            };

                            Db.SaveAssessmentCriteria(ac);
                        }

                        var level3 = collection.Get("level3");
                        if (!String.IsNullOrEmpty(level3))
                        {
                            var ac = new AssessmentCriteria
                            {
                                Level = 3,
                                Text = level3.Replace("\n", "").Trim(),
                                Updated = DateTimeOffset.UtcNow,
                                CompetencyId = (Guid)competency.Id
                            };

                            Db.SaveAssessmentCriteria(ac);
                        }

                        var level4 = collection.Get("level4");
                        if (!String.IsNullOrEmpty(level4))
                        {
                            var ac = new AssessmentCriteria
                            {
                                Level = 4,
                                Text = level4.Replace("\n", "").Trim(),
                                Updated = DateTimeOffset.UtcNow,
                                CompetencyId = (Guid)competency.Id
                            };

                            Db.SaveAssessmentCriteria(ac);
                        }

                        var level5 = collection.Get("level5");
                        if (!String.IsNullOrEmpty(level5))
                        {
                            var ac = new AssessmentCriteria
                            {
                                Level = 5,
                                Text = level5.Replace("\n", "").Trim(),
                                Updated = DateTimeOffset.UtcNow,
                                CompetencyId = (Guid)competency.Id
                            };

                            Db.SaveAssessmentCriteria(ac);
                        }

                        var level6 = collection.Get("level6");
                        if (!String.IsNullOrEmpty(level6))
                        {
                            var ac = new AssessmentCriteria
                            {
                                Level = 6,
                                Text = level6.Replace("\n", "").Trim(),
                                Updated = DateTimeOffset.UtcNow,
                                CompetencyId = (Guid)competency.Id
                            };

                            Db.SaveAssessmentCriteria(ac);
                        }

                        var level7 = collection.Get("level7");
                        if (!String.IsNullOrEmpty(level7))
                        {
                            var ac = new AssessmentCriteria
                            {
                                Level = 7,
                                Text = level7.Replace("\n", "").Trim(),
                                Updated = DateTimeOffset.UtcNow,
                                CompetencyId = (Guid)competency.Id
                            };

                            Db.SaveAssessmentCriteria(ac);
                        }

                        var level8 = collection.Get("level8");
                        if (!String.IsNullOrEmpty(level8))
                        {
                            var ac = new AssessmentCriteria
                            {
                                Level = 8,
                                Text = level8.Replace("\n", "").Trim(),
                                Updated = DateTimeOffset.UtcNow,
                                CompetencyId = (Guid)competency.Id
                            };

                            Db.SaveAssessmentCriteria(ac);
                        }

                        var level9 = collection.Get("level9");
                        if (!String.IsNullOrEmpty(level9))
                        {
                            var ac = new AssessmentCriteria
                            {
                                Level = 9,
                                Text = level9.Replace("\n", "").Trim(),
                                Updated = DateTimeOffset.UtcNow,
                                CompetencyId = (Guid)competency.Id
                            };

                            Db.SaveAssessmentCriteria(ac);
                        }

                        var level10 = collection.Get("level10");
                        if (!String.IsNullOrEmpty(level10))
                        {
                            var ac = new AssessmentCriteria
                            {
                                Level = 10,
                                Text = level10.Replace("\n", "").Trim(),
                                Updated = DateTimeOffset.UtcNow,
                                CompetencyId = (Guid)competency.Id
                            };

                            Db.SaveAssessmentCriteria(ac);
                        }
                    }
                }

                // This branch signals Saved rather than Success. With no competencies nothing is
                // written, but Saved is still reported.
                return RedirectToAction("Index", "AssessmentCriteria", new { Success = "false", Saved = "true", Invalid = "false", id });
            }
            else
            {
                // A missing or unrecognised btn1 value reloads the page with no message flags.
                return RedirectToAction("Index", "AssessmentCriteria", new { Success = "false", Invalid = "false", id });
            }
        }

        /// <summary>
        /// Level text.
        /// </summary>
        /// <param name="frameworkId">The framework id.</param>
        /// <param name="level">The level.</param>
        /// <returns>The level text.</returns>
        [HttpPost]
        public string LevelText(string frameworkId, int level)
        {
            // new Guid throws FormatException when frameworkId is not a valid GUID. The text comes
            // from the first competency, in list order, that has a criterion at this level.
            // Failing that, it comes from the first framework default for the level, and otherwise
            // it is an empty string. Because Save Text writes identical text to every competency,
            // the first match stands for all of them.
            var competencies = Db.GetCompetenciesByParentIdAsList(new Guid(frameworkId));

            if (competencies.Count > 0)
            {
                foreach (var competency in competencies.ToList())
                {
                    var criterias = Db.GetAssessmentCriteriaByCompetencylevelAsList(competency, level);

                    foreach (var criteria in criterias)
                    {
                        return criteria.Text;
                    }
                }
            }

            var defaults = Db.GetFrameworkDefaultByLevelAsList(level);
            foreach (var defaulted in defaults)
            {
                return defaulted.Text;
            }

            return "";
        }

        /// <summary>
        /// Update targets
        /// </summary>
        /// <param name="comp">the competency</param>
        /// <param name="target">the target</param>
        /// <param name="frw">the framework id</param>
        public void UpdateChildTargets(Competency comp, int target, Guid frw)
        {
            // Walks the competency tree depth-first below comp, reading each child's targets for
            // the object frw. A child with no target there gets one with the given value. A child
            // that already has one keeps it, so child targets set by hand survive a default-target
            // update. Recursion continues into every child either way and stops at competencies
            // with no children. For example, a grandchild without a target is still filled even
            // when its parent already had one.
            if (comp.Id != null)
            {
                var children = Db.GetCompetenciesByParentIdAsList((Guid)comp.Id);
                foreach (var competency in children)
                {
                    var targets = Db.GetTargetCriteriaByCompetencyAndObjectAsList(competency, frw);
                    if (targets.Count == 0)
                    {
                        var t = new TargetCriteria
                        {
                            CompetencyId = (Guid)competency.Id,
                            ObjectId = frw,
                            Updated = DateTimeOffset.Now,
                            Target = target
                        };

                        Db.SaveTargetCriteria(t);
                    }

                    UpdateChildTargets(competency, target, frw);
                }
            }
        }

        #endregion Methods
    }
}
