/*
 * Handles the competency editor's form posts and a few Ajax calls for one framework template. The
 * POST Index action reads the label of the pressed button from the request and dispatches on it.
 * It can save evidence criteria, create or edit a competency, publish or archive the framework,
 * delete, rewrite per-level assessment text, set targets or set thresholds. Each branch then
 * redirects back to Index, and several clear the session entry keyed "Fw" plus the framework id
 * first. UpdateText, UpdateChildTargets and GetCurrentTarget serve those branches, while Delete,
 * IsEditable and Update answer Ajax requests.
 */
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using SYNEMEX.PDL.EvidenceManager.Dao;
using SYNEMEX.PDL.EvidenceManager.Domain;
using SYNEMEX.Web.Framework.CourseStructure;
using SYNEMEX.PDL.FrameworkManager.Domain;
using SYNEMEX.PDL.Organisations.Domain;
using SYNEMEX.PDL.Users.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace FrameworkManager.Controllers.Manager
{
    public partial class CompetencyController : BaseController
    {
        #region Methods

        /// <summary>
        /// Builds the assessment choices: templates without a package path are dropped, each kept
        /// one becomes a SelectType whose Value is the Id as text and whose Text is the Name, and
        /// an empty list results when none qualify.
        /// </summary>
        private IOrderedEnumerable<SelectType> GetAssessmentTemplates(Organisation primaryOrg)
        {
            // Default assessment types
            const string sortField = "date";
            var assessmentTypeNames = new List<SelectType>();
            // An empty filter is passed and the results are sorted by date, but that order only
            // survives as the tie-break of the alphabetical sort below.
            var assessmentItems = AssessmentTemplate.GetAllAssessmentTemplatesByFilter(string.Empty, sortField, true);
            foreach (var assessmentItem in assessmentItems)
            {
                if (!string.IsNullOrEmpty(assessmentItem.PackagePath))
                {
                    var value = assessmentItem.Name;
                    var key = assessmentItem.Id;

                    var selectItem = new SelectType();

                    selectItem.Value = key.ToString();
                    selectItem.Text = value;
                    assessmentTypeNames.Add(selectItem);
                }
            }

            // OrderBy is deferred and stable, so two templates with the same Name stay in the date
            // order returned above; nothing is sorted until the caller enumerates.
            return assessmentTypeNames.OrderBy(a => a.Text);
        }

        /// <summary>
        /// Request validation is switched off for this action, so fields such as description reach
        /// the code with any markup they contain; the anti-forgery token is still required.
        /// </summary>
        [ValidateAntiForgeryToken]
        [ValidateInput(false)]
        [HttpPost]
        public ActionResult Index(FormCollection collection, Guid id, List<string> deCb)
        {
            // btn1 carries the submit button's label, and the switch below compares it as an
            // exact, case-sensitive string, so a label changed in the form must be changed here
            // too.
            var buttonPressed = Request.Params["btn1"];
            var compId = Request.Params["competencyId"];
            var evidencecompId = Request.Params["evidencecompetencyId"];
            var categoryId = Request.Params["Category"];
            var isComp = Request.Params["isCompetence"];
            var txtName = Request.Params["txtName"];
            // Loaded before the switch because Save evidence, Publish Framework and Archive
            // Framework all need the template.
            var fwt = Db.GetFrameworkTemplateById(id);
            var description = "";

            // Only "\n" is stripped, so a Windows line break keeps its "\r": "a\r\nb" becomes
            // "a\rb".
            if (!string.IsNullOrEmpty(Request.Params["description"]))

                description = Request.Params["description"].Replace("\n", "");

            switch (buttonPressed)
            {
                // Replaces the evidence rules for the pair of competency (evidencecompetencyId)
                // and framework (id). With invalid model state it falls through to the final
                // redirect with updateTree false.
                case "Save evidence":
                    if (ViewData.ModelState.IsValid)
                    {
                        // ddMandatory is read as a number then turned into a bool, so "1" gives
                        // true and "0" gives false; a missing field converts to 0, hence false.
                        var mandatory = Convert.ToInt32(collection.Get("ddMandatory"));
                        var ccId = new Guid(evidencecompId);
                        // Earlier items are not deleted: each is flagged inactive and written back
                        // before the new set is saved.
                        var oldEvidence = _em.GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId(ccId, id, true).ToList();
                        if (oldEvidence.Count > 0)
                        {
                            foreach (var evidenceItem in oldEvidence)
                            {
                                evidenceItem.Active = false;
                                _em.UpdateEvidenceItem(evidenceItem);
                            }
                        }
                        if (deCb != null)
                        {
                            // Each checked value must be a name of EvidenceObjectType or
                            // Enum.Parse throws; all items created in one post share the same
                            // Mandatory flag.
                            foreach (var cb in deCb)
                            {
                                var newEvidenceCriteria = new EvidenceItem
                                {
                                    Active = true,
                                    EvidenceType = (EvidenceItem.EvidenceObjectType)Enum.Parse(typeof(EvidenceItem.EvidenceObjectType), cb),
                                    PrimaryObjectId = ccId,
                                    SecondaryObjectId = id,
                                    Mandatory = Convert.ToBoolean(mandatory),
                                    Updated = DateTime.UtcNow
                                };

                                _em.SaveEvidenceItem(newEvidenceCriteria);
                            }
                        }
                        else
                        {
                            // With no box checked, one active item with a null evidence type and
                            // Mandatory false is still stored for the pair.
                            var newEvidenceCriteria = new EvidenceItem
                            {
                                Active = true,
                                EvidenceType = null,
                                PrimaryObjectId = ccId,
                                SecondaryObjectId = id,
                                Mandatory = false,
                                Updated = DateTime.UtcNow
                            };

                            _em.SaveEvidenceItem(newEvidenceCriteria);
                        }
                        // Individual frameworks return to IndexIndividual with Success "false" and
                        // updated "true"; every other type returns to the tree view with
                        // updateTree "true".
                        if (fwt.Type == FrameworkTemplate.FrameworkType.Individual)
                            return RedirectToAction("IndexIndividual", "Competency", new { Success = "false", updated = "true", id });

                        return RedirectToAction("Index", "Competency", new { hasChanged = "false", updateTree = "true", frameId = id });
                    }
                    break;

                // Edits the existing competency named by competencyId in place.
                case "Update":
                    {
                        // The session entry is cleared before the model state check, so it is
                        // cleared even when the post is then ignored.
                        Session["Fw" + id] = null;

                        if (ViewData.ModelState.IsValid)
                        {
                            // A category is set only when Category is non-empty and isCompetence
                            // is not "true"; for example isCompetence "true" with a Category value
                            // still leaves category null.
                            Guid? category = null;
                            if (!string.IsNullOrEmpty(categoryId))
                            {
                                if (isComp != "true")
                                {
                                    category = new Guid(categoryId);
                                }
                            }

                            // Stays NotSet unless the item is a competence and CompType is posted;
                            // an unknown CompType name makes Enum.Parse throw.
                            Competency.CompetencyType compType = Competency.CompetencyType.NotSet;

                            if (isComp == "true")
                            {
                                var ct = Request.Params["CompType"];
                                if (!string.IsNullOrEmpty(ct))
                                {
                                    compType =
                                        (Competency.CompetencyType)Enum.Parse(
                                            typeof(Competency.CompetencyType), ct);
                                }
                            }


                            var cid = new Guid(compId);
                            var comp = Db.GetCompetencyById(cid);
                            // The type held before the edit is kept so the later step can tell
                            // whether the type actually changed.
                            var oldType = comp.CompType;
                            comp.Name = txtName.Trim();
                            comp.Description = description.Trim();
                            comp.Category = category;
                            // Items with a category keep whatever CompType they already had; only
                            // uncategorised items take the posted type.
                            if (!category.HasValue)
                            {
                                comp.CompType = compType;
                            }
                            Db.UpdateCompetency(comp);

                            // Runs after the first save and only for uncategorised items with a
                            // real type. If the type is unchanged the list is empty and the
                            // criteria stay; if it changed, for example from NotSet to Assessment,
                            // every assessment criterion of the competency is deleted.
                            if (!category.HasValue)
                            {
                                if (compType != Competency.CompetencyType.NotSet)
                                {
                                    // The competency is read back after the update, and that copy
                                    // is what the criteria lookup is given.
                                    var comp2 = Db.GetCompetencyById(cid);

                                    var ac = compType == oldType ? new List<AssessmentCriteria>() : Db.GetAssessmentCriteriaByCompetencyAsList(comp2).ToList();
                                    foreach (var assessmentCriterion in ac)
                                    {
                                        Db.DeleteAssessmentCriteria(assessmentCriterion);
                                    }

                                    if (compType == Competency.CompetencyType.Assessment)
                                    {
                                        // For the Assessment type the chosen template id is stored
                                        // with a second update; an empty AssessmentList leaves
                                        // AssessmentId as it was, and a non-numeric one makes
                                        // Convert.ToInt32 throw.
                                        var assessmentId = Request.Params["AssessmentList"];
                                        if (!string.IsNullOrEmpty(assessmentId))
                                        {
                                            comp.AssessmentId = Convert.ToInt32(assessmentId);
                                            Db.UpdateCompetency(comp);
                                        }
                                    }
                                }
                            }
                            return RedirectToAction("Index", "Competency", new { hasChanged = "false", updateTree = "true", frameId = id });
                        }
                        break;
                    }
                // Creates a new competency whose parent is competencyId, using the same category
                // and type rules as Update, with the framework id as its Framework.
                case "Save":
                    {
                        Session["Fw" + id] = null;

                        if (ViewData.ModelState.IsValid)
                        {
                            Guid? category = null;
                            if (!string.IsNullOrEmpty(categoryId))
                            {
                                if (isComp != "true")
                                {
                                    category = new Guid(categoryId);
                                }
                            }

                            Competency.CompetencyType compType = Competency.CompetencyType.NotSet;

                            if (isComp == "true")
                            {
                                var ct = Request.Params["CompType"];
                                if (!string.IsNullOrEmpty(ct))
                                {
                                    compType =
                                        (Competency.CompetencyType)Enum.Parse(
                                            typeof(Competency.CompetencyType), ct);
                                }
                            }

                            var cid = new Guid(compId);
                            var comp = new Competency
                            {
                                Name = txtName.Trim(),
                                Description = description.Trim(),
                                ParentId = cid,
                                Framework = id,
                                Category = category
                            };
                            if (!category.HasValue)
                            {
                                comp.CompType = compType;
                                if (compType == Competency.CompetencyType.Assessment)
                                {
                                    var assessmentId = Request.Params["AssessmentList"];
                                    if (!string.IsNullOrEmpty(assessmentId))
                                    {
                                        comp.AssessmentId = Convert.ToInt32(assessmentId);
                                    }
                                }
                            }

                            // After the save comp.Id is checked. When set, GetCurrentTarget is
                            // asked for the new competency's target in the framework tree, and a
                            // non-empty answer is stored as its TargetCriteria; that text must be
                            // numeric for Convert.ToInt32.
                            Db.SaveCompetency(comp);
                            if (comp.Id != null)
                            {
                                var target = GetCurrentTarget(id, comp.Id.Value);

                                if (!string.IsNullOrEmpty(target))
                                {
                                    var targetCriteria = new TargetCriteria
                                    {
                                        CompetencyId = comp.Id.Value,
                                        ObjectId = id,
                                        Updated = DateTime.UtcNow,
                                        Target = Convert.ToInt32(target)
                                    };
                                    Db.SaveTargetCriteria(targetCriteria);
                                }
                            }
                            return RedirectToAction("Index", "Competency", new { hasChanged = "false", updateTree = "true", frameId = id });
                        }
                    }
                    // Reached only when the model state is invalid, leading to the fallback
                    // redirect.
                    break;

                // Publishing and archiving skip the model state check; they set the status, stamp
                // Updated in UTC and save the template.
                case "Publish Framework":

                    fwt.Status = FrameworkTemplate.FrameworkStatus.Published;

                    fwt.Updated = DateTime.UtcNow;

                    Db.UpdateFrameworkTemplate(fwt);

                    return RedirectToAction("Index", "Competency", new { hasChanged = "false", updateTree = "true", frameId = id });

                case "Archive Framework":

                    fwt.Status = FrameworkTemplate.FrameworkStatus.Archived;

                    fwt.Updated = DateTime.UtcNow;

                    Db.UpdateFrameworkTemplate(fwt);

                    return RedirectToAction("Index", "Competency", new { hasChanged = "false", updateTree = "true", frameId = id });

                // Nothing is written; the tree view is shown again with updateTree "false".
                case "Cancel":
                    return RedirectToAction("Index", "Competency", new { hasChanged = "false", updateTree = "false", frameId = id });

                // The competency is removed through DeleteCompetency, and the session entry is
                // cleared after the deletion, not before.
                case "Delete":
                    {
                        var competencyGuid = new Guid(compId);
                        var compToDel = Db.GetCompetencyById(competencyGuid);

                        DeleteCompetency(compToDel);
                        Session["Fw" + id] = null;

                        return RedirectToAction("Index", "Competency", new { hasChanged = "false", updateTree = "false", frameId = id });
                    }

                // Labels not matched above are tried here; anything still unmatched breaks to the
                // fallback redirect.
                default:
                    {
                        switch (buttonPressed)
                        {
                            // Each "Update Level N" button, for N from 0 to 10, reads field
                            // "levelN" and passes N to UpdateText. For example "Update Level 3"
                            // reads level3 and rewrites the level 3 criterion, while an unlisted
                            // label such as "Update Level 11" changes nothing.
                            case "Update Level 0":
                                {
                                    var txt0 = collection.Get("level0");
                                    UpdateText(compId, txt0, id, 0, collection);
                                    return RedirectToAction("Index", "Competency", new { hasChanged = "false", updateTree = "true", frameId = id });
                                }
                            case "Update Level 1":
                                {
                                    var txt1 = collection.Get("level1");
                                    UpdateText(compId, txt1, id, 1, collection);
                                    return RedirectToAction("Index", "Competency", new { hasChanged = "false", updateTree = "true", frameId = id });
                                }
                            case "Update Level 2":
                                {
                                    var txt2 = collection.Get("level2");
                                    UpdateText(compId, txt2, id, 2, collection);
                                    return RedirectToAction("Index", "Competency", new { hasChanged = "false", updateTree = "true", frameId = id });
                                }
                            case "Update Level 3":
                                {
                                    var txt3 = collection.Get("level3");
                                    UpdateText(compId, txt3, id, 3, collection);
                                    return RedirectToAction("Index", "Competency", new { hasChanged = "false", updateTree = "true", frameId = id });
                                }
                            case "Update Level 4":
                                {
                                    var txt4 = collection.Get("level4");
                                    UpdateText(compId, txt4, id, 4, collection);
                                    return RedirectToAction("Index", "Competency", new { hasChanged = "false", updateTree = "true", frameId = id });
                                }
                            case "Update Level 5":
                                {
                                    var txt5 = collection.Get("level5");
                                    UpdateText(compId, txt5, id, 5, collection);
                                    return RedirectToAction("Index", "Competency", new { hasChanged = "false", updateTree = "true", frameId = id });
                                }
                            case "Update Level 6":
                                {
                                    var txt6 = collection.Get("level6");
                                    UpdateText(compId, txt6, id, 6, collection);
                                    return RedirectToAction("Index", "Competency", new { hasChanged = "false", updateTree = "true", frameId = id });
                                }
                            case "Update Level 7":
                                {
                                    var txt7 = collection.Get("level7");
                                    UpdateText(compId, txt7, id, 7, collection);
                                    return RedirectToAction("Index", "Competency", new { hasChanged = "false", updateTree = "true", frameId = id });
                                }
                            case "Update Level 8":
                                {
                                    var txt8 = collection.Get("level8");
                                    UpdateText(compId, txt8, id, 8, collection);
                                    return RedirectToAction("Index", "Competency", new { hasChanged = "false", updateTree = "true", frameId = id });
                                }
                            case "Update Level 9":
                                {
                                    var txt9 = collection.Get("level9");
                                    UpdateText(compId, txt9, id, 9, collection);
                                    return RedirectToAction("Index", "Competency", new { hasChanged = "false", updateTree = "true", frameId = id });
                                }
                            case "Update Level 10":
                                {
                                    var txt10 = collection.Get("level10");
                                    UpdateText(compId, txt10, id, 10, collection);
                                    return RedirectToAction("Index", "Competency", new { hasChanged = "false", updateTree = "true", frameId = id });
                                }
                            // Sets a competency's target for this framework: every existing target
                            // row for the competency and framework is deleted, one new row holds
                            // ddTarget, and the same value is pushed to the direct children.
                            case "Save Target":
                                {
                                    var target = collection.Get("ddTarget");
                                    var comp = Db.GetCompetencyById(new Guid(compId));

                                    var tcs = Db.GetTargetCriteriaByCompetencyAndObjectAsList(comp, id);
                                    foreach (var targetCriterion in tcs)
                                    {
                                        Db.DeleteTargetCriteria(targetCriterion);
                                    }

                                    if (comp.Id != null)
                                    {
                                        var targetCriteria = new TargetCriteria
                                        {
                                            CompetencyId = comp.Id.Value,
                                            ObjectId = id,
                                            Updated = DateTime.UtcNow,
                                            Target = Convert.ToInt32(target)
                                        };
                                        Db.SaveTargetCriteria(targetCriteria);
                                    }

                                    // ddTarget is converted a second time here; if the field is
                                    // missing both conversions give 0.
                                    UpdateChildTargets(comp, Convert.ToInt32(target), id);

                                    Session["Fw" + id] = null;

                                    // CurrentFramework runs after the session entry has been
                                    // cleared, so it does not see the earlier entry.
                                    CurrentFramework(id);
                                    return RedirectToAction("Index", "Competency", new { hasChanged = "false", updateTree = "true", frameId = id });
                                }
                            // Both bounds are required and high must be strictly greater than low:
                            // 5 and 5 redirect with tresholdError "true", while 6 and 5 are
                            // accepted. Existing thresholds are read first but deleted only after
                            // validation, so rejected input leaves them in place.
                            case "Update threshold":
                                {
                                    var high = collection.Get("tbHigh");
                                    var low = collection.Get("tbLow");
                                    var comp = Db.GetCompetencyById(new Guid(compId));

                                    var thresholds = Db.GetThresholdByCompetencyAsList(comp).ToList();

                                    if (string.IsNullOrEmpty(high) || string.IsNullOrEmpty(low))
                                    {
                                        return RedirectToAction("Index", "Competency", new { hasChanged = "false", updateTree = "false", frameId = id, tresholdError = "true" });
                                    }

                                    // Non-numeric input makes Convert.ToInt32 throw here, because
                                    // only empty values are caught by the check above.
                                    var highThreshold = Convert.ToInt32(high);
                                    var lowThreshold = Convert.ToInt32(low);

                                    if (highThreshold <= lowThreshold)
                                    {
                                        return RedirectToAction("Index", "Competency", new { hasChanged = "false", updateTree = "false", frameId = id, tresholdError = "true" });
                                    }


                                    foreach (var threshold in thresholds)
                                    {
                                        Db.DeleteThreshold(threshold);
                                    }

                                    if (comp.Id != null)
                                    {
                                        var threshold = new Threshold
                                        {
                                            CompetencyId = comp.Id.Value,
                                            High = highThreshold,
                                            Low = lowThreshold
                                        };
                                        Db.SaveThreshold(threshold);
                                    }
                                    return RedirectToAction("Index", "Competency", new { hasChanged = "false", updateTree = "true", frameId = id });
                                }
                        }
                        break;
                    }
            }

            // Fallback for an unmatched button label or invalid model state: nothing further is
            // saved and the tree is not refreshed.
            return RedirectToAction("Index", "Competency", new { hasChanged = "false", updateTree = "false", frameId = id });
        }

        /// <summary>
        /// Builds the framework as a list with CurrentFrameworkAsList and asks
        /// FrameworkContent.Target for the entry matching the competency id as text. The Save
        /// branch treats a null or empty result as meaning there is no target.
        /// </summary>
        public string GetCurrentTarget(Guid frameworkId, Guid competencyId)
        {
            var comptree = CurrentFrameworkAsList(frameworkId);
            return SYNEMEX.PDL.FrameworkManager.Domain.FrameworkContent.Target(competencyId.ToString(), comptree);
        }

        /// <summary>
        /// Replaces the criterion for one level. Every existing criterion of the competency at that
        /// level is deleted first, then a new one is saved unless there is neither text nor a
        /// colour request.
        /// </summary>
        public void UpdateText(string compId, string levelText, Guid frameworkId, int level, FormCollection fm = null)
        {
            var comp = Db.GetCompetencyById(new Guid(compId));

            var ac = Db.GetAssessmentCriteriaByCompetencylevelAsList(comp, level).ToList();

            foreach (var g in ac)
            {
                Db.DeleteAssessmentCriteria(g);
            }
            var useLevelColour = false;
            if (fm != null)
            {
                // A checked MVC checkbox helper posts "true,false", which is why Contains is used
                // rather than an equality test; an absent key leaves the flag false.
                if (fm["UseLevel" + level + "Colour"] != null)
                {
                    useLevelColour = fm["UseLevel" + level + "Colour"].Contains("true");
                }
            }

            // Empty text without a colour request ends here after the deletions, which clears the
            // level. With fm null the flag is already false, so only the text decides.
            if (string.IsNullOrEmpty(levelText) && (fm == null || useLevelColour == false))
            {
                return;
            }

            // Example: level 2 with empty text and UseLevel2Colour "true,false" still saves a
            // criterion with empty Text and the colour from field "2levelColour".
            var crit = new AssessmentCriteria
            {
                Level = level,
                Text = levelText,
                Updated = DateTime.UtcNow,
                CompetencyId = new Guid(compId)
            };

            if (useLevelColour)
            {
                // The colour key puts the level first, as in "3levelColour", unlike the checkbox
                // key "UseLevel3Colour".
                crit.HexColour = fm[$"{level}levelColour"];
            }

            Db.SaveAssessmentCriteria(crit);
        }

        /// <summary>
        /// Copies a target to the direct children of comp only; grandchildren are not visited. Each
        /// child's first target row is overwritten if one exists, otherwise a row is created with
        /// ObjectId frw, and the existing-row lookup is not filtered by framework.
        /// </summary>
        public void UpdateChildTargets(Competency comp, int target, Guid frw)
        {
            // A competency without an Id has no children to look up, so nothing is changed.
            if (comp.Id == null) return;
            var comps = Db.GetCompetenciesByParentIdAsList(comp.Id.Value).ToList();

            foreach (var competency in comps)
            {
                var tc = Db.GetTargetCriteriaByCompetency(competency).FirstOrDefault();
                if (tc == null)
                {
                    var targetCriteria = new TargetCriteria
                    {
                        CompetencyId = competency.Id.Value,
                        ObjectId = frw,
                        Updated = DateTime.UtcNow,
                        Target = target
                    };
                    Db.SaveTargetCriteria(targetCriteria);
                }
                else
                {
                    tc.Target = target;
                    Db.UpdateTargetCriteria(tc);
                }
            }
        }
        #endregion

        #region Ajax

        /// <summary>
        /// Ajax delete: removes the competency, puts the framework's HTML in ViewBag and calls
        /// CurrentFramework. The redirect passes the framework id under the route key "id", whereas
        /// the Index POST branches use "frameId".
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Delete(string compId, string id)
        {
            var competencyGuid = new Guid(compId);
            var compToDel = Db.GetCompetencyById(competencyGuid);
            DeleteCompetency(compToDel);

            ViewBag.Framework = Db.CompetencyHtml(new Guid(id));

            CurrentFramework(new Guid(id));

            return RedirectToAction("Index", "Competency", new { hasChanged = "false", updateTree = "false", id });
        }

        /// <summary>
        /// Returns "true" or "false" as text for the editor script.
        /// </summary>
        [HttpPost]
        public string IsEditable(string compId, string frameworkId)
        {
            string editable = "true";

            var ft = Db.GetFrameworkTemplateById(new Guid(frameworkId));

            // Published, Archived and Individual templates return "false" at once, before roles
            // are checked, so even administrators get "false" for them.
            if (ft .Status ==FrameworkTemplate.FrameworkStatus.Published || ft.Status == FrameworkTemplate.FrameworkStatus.Archived || ft.Status == FrameworkTemplate.FrameworkStatus.Individual)

                return "false";
            var comp = Db.GetCompetencyById(new Guid(compId));

            if (comp != null)
            {
                // A competency linked through RelationshipId to a competency in a Master template
                // becomes read-only; a link whose target no longer exists leaves it editable.
                if (comp.RelationshipId != null)
                {
                    var comp2 = Db.GetCompetencyById(comp.RelationshipId.Value);

                    if (comp2 != null)
                    {
                        var comptemplate = Db.GetFrameworkTemplateById(comp2.Framework);

                        editable = comptemplate.Master ? "false" : "true";
                    }
                }
            }

            // Either the SystemAdmin or the BR_SystemAdmin role overrides the Master-link result;
            // for example a linked competency gives "false" for other users but "true" for a
            // SystemAdmin.
            var userName = HttpContext.Profile.UserName;
            string[] roles = Roles.GetRolesForUser(userName);
            foreach (var role in roles)
            {
                if (role == "SystemAdmin")
                {
                    editable = "true";
                }

                if (role == "BR_SystemAdmin")
                {
                    editable = "true";
                }
            }

            return editable;
        }

        /// <summary>
        /// Moves a competency under parentId only if it matches its new siblings. Children with a
        /// Category set the hasIsCompetant flag and children without one set hasNoIsCompetant; the
        /// reply is "true" when the move was saved and "false" when it was refused.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public string Update(string compId, string parentId, bool competency)
        {
            string str = "true";
            var comps = Db.GetCompetenciesByParentIdAsList(new Guid(parentId)).ToList();
            var hasIsCompetant = false;
            var hasNoIsCompetant = false;

            // If the competency already sits under this parent, it is counted among these children
            // as well.
            foreach (var child in comps)
            {
                if (child.Category != null)
                    hasIsCompetant = true;

                if (child.Category == null)
                    hasNoIsCompetant = true;
            }

            // A competency (competency true) is refused when any sibling has a category; a
            // non-competency is refused when any sibling lacks one. A parent with both kinds
            // refuses both, and a parent with no children accepts either.
            if (hasIsCompetant)
            {
                if (competency)
                    str = "false";
            }

            if (competency == false)
            {
                if (hasNoIsCompetant)
                {
                    str = "false";
                }
            }

            if (str == "true")
            {
                // Only ParentId is changed; the moved item's Category, type and targets are left
                // as they were.
                var comp = Db.GetCompetencyById(new Guid(compId));

                comp.ParentId = new Guid(parentId);

                Db.UpdateCompetency(comp);
            }

            return str;
        }

        #endregion
    }
}
