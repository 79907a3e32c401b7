/*
 * Handles a post from a framework's competency task page and picks one action from the text of the
 * clicked submit button. It edits evidence items through _em. Through Db it creates, renames or
 * deletes competencies, changes the framework's status, edits level texts, and replaces target
 * criteria and thresholds. Every path ends in a redirect back to the IndexTask view, with deleted
 * always "false" and success or missing flags. Several branches set the session entry keyed "Fw"
 * plus the framework id to null, so later reads of it must cope with its absence.
 */
using FrameworkManager.Models;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using SYNEMEX.PDL.EvidenceManager.Dao;
using SYNEMEX.PDL.EvidenceManager.Domain;
using SYNEMEX.PDL.FrameworkManager.Domain;
using SYNEMEX.PDL.Versioning.Dao;
using SYNEMEX.PDL.Versioning.Domain;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Web.Mvc;

namespace FrameworkManager.Controllers.Manager
{
    public partial class CompetencyController : BaseController
    {
        /// <summary>
        /// Request validation is turned off, so markup typed into the text fields reaches the
        /// action unchanged, and a valid anti-forgery token is required.
        /// </summary>
        [ValidateInput(false)]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult IndexTask(FormCollection collection, Guid id, List<string> deCb)
        {

            // The submit button is named btn1 and its caption is its value. Each branch below
            // compares that value to an exact caption, so renaming a button in the view silently
            // sends the post to the final fallback redirect.
            var postAction = Request.Params["btn1"];
            var competencyId = Request.Params["competencyId"];
            var evidencecompetencyId = Request.Params["evidencecompetencyId"];
            var category = Request.Params["Category"];
            var isCompetence = Request.Params["isCompetence"];
            var name = Request.Params["txtName"];
            // The framework template is loaded on every post, though only the publish and archive
            // branches read it.
            var framework = Db.GetFrameworkTemplateById(id);
            var description = "";
            // Only "\n" is removed, so a Windows line break survives in part: "a\r\nb" is stored
            // as "a\rb".
            var descript = Request.Params["description"];
            if (!string.IsNullOrEmpty(descript))
            {
                description = Request.Params["description"].Replace("\n", "");
            }

            // When the model state is invalid, this branch is skipped and no later caption
            // matches, so the post reaches the final redirect with success "false".
            if (postAction == "Save evidence" && ViewData.ModelState.IsValid)
            {
                // The dropdown value is read as an int and later turned into a bool. "0" gives
                // false and any other number gives true, and a missing field converts to 0, so it
                // gives false.
                var mandatory = Convert.ToInt32(collection.Get("ddMandatory"));
                // Throws if evidencecompetencyId is absent or is not a Guid.
                var ecId = new Guid(evidencecompetencyId);
                var evidenceItem = _em.GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId(ecId,id,true).ToList();
                if (evidenceItem.Count > 0)
                {
                    // Existing rows for this pair are kept but marked inactive, not deleted,
                    // before the replacement rows are written.
                    foreach (var item in evidenceItem)
                    {
                        item.Active = false;
                        _em.UpdateEvidenceItem(item);
                    }
                }

                if (deCb != null)
                {

                    // Each ticked checkbox value must be an exact EvidenceObjectType name or a
                    // number, since Enum.Parse throws on anything else. Every new row shares the
                    // single mandatory flag.
                    foreach (var evitems in deCb)
                    {
                        var ev = new SYNEMEX.PDL.EvidenceManager.Domain.EvidenceItem
                        {
                            Active = true,
                            EvidenceType = (SYNEMEX.PDL.EvidenceManager.Domain.EvidenceItem.EvidenceObjectType)Enum.Parse(typeof(SYNEMEX.PDL.EvidenceManager.Domain.EvidenceItem.EvidenceObjectType), evitems),
                            PrimaryObjectId = ecId,
                            SecondaryObjectId = id,
                            Mandatory = Convert.ToBoolean(mandatory),
                            Updated = DateTime.UtcNow
                        };
                        _em.SaveEvidenceItem(ev);
                    }
                }
                else
                {
                    // With no checkbox ticked, one active row with a null evidence type and
                    // Mandatory false is still saved, so the pair keeps an active record.
                    var ev = new SYNEMEX.PDL.EvidenceManager.Domain.EvidenceItem
                    {
                        Active = true,
                        EvidenceType = null,
                        PrimaryObjectId = ecId,
                        SecondaryObjectId = id,
                        Mandatory = false,
                        Updated = DateTime.UtcNow
                    };
                    _em.SaveEvidenceItem(ev);
                }
                return RedirectToAction("IndexTask", "Competency", new { deleted = "false", success = "true", id });
            }
            if (postAction == "Update")
            {
                // The session entry is cleared before validation, so even an invalid post drops
                // it.
                Session["Fw" + id] = null;

                if (ViewData.ModelState.IsValid)
                {
                    Guid? categoryId = null;
                    // A category is applied only when isCompetence is not exactly "true".
                    // Otherwise categoryId stays null, and an update then clears any category the
                    // competency already had.
                    if (!string.IsNullOrEmpty(category) && isCompetence != "true")
                    {
                        categoryId = new Guid(category);
                    }
                    var competencyIdGuid = new Guid(competencyId);
                    var competency = Db.GetCompetencyById(competencyIdGuid);
                    // Throws if txtName was not posted, because Trim is called on the raw value.
                    competency.Name = name.Trim();
                    competency.Description = description.Trim();
                    competency.Category = categoryId;
                    Db.UpdateCompetency(competency);
                    return RedirectToAction("IndexTask", "Competency", new { deleted = "false", success = "true", id });
                }
            }
            if (postAction == "Save")
            {
                Session["Fw" + id] = null;

                if (ViewData.ModelState.IsValid)
                {
                    Guid? categoryId = null;
                    if (!string.IsNullOrEmpty(category) && isCompetence != "true")
                    {
                        categoryId = new Guid(category);
                    }
                    var competencyIdGuid = new Guid(competencyId);
                    // Here competencyId names the parent, so the new competency is created as a
                    // child of it within framework id.
                    var competency = new Competency
                    {
                        Name = name.Trim(),
                        Description = description.Trim(),
                        ParentId = competencyIdGuid,
                        Framework = id,
                        Category = categoryId
                    };
                    Db.SaveCompetency(competency);
                    // Relies on SaveCompetency having filled in the new Id. When GetCurrentTarget
                    // returns a non-empty string for it, that string is stored as an integer
                    // target for the new child.
                    if (competency.Id!=null)
                    {
                        var currentTarget = GetCurrentTarget(id, competency.Id.Value);
                        if (!string.IsNullOrEmpty(currentTarget))
                        {
                            var targetCriteria = new TargetCriteria
                            {
                                CompetencyId = competency.Id.Value,
                                ObjectId = id,
                                Updated = DateTime.UtcNow,
                                Target = Convert.ToInt32(currentTarget)
                            };
                            Db.SaveTargetCriteria(targetCriteria);
                        }
                    }
                    return RedirectToAction("IndexTask", "Competency", new { deleted = "false", success = "true", id });
                }
            }
            if (postAction == "Publish Framework")
            {
                // Only the status and the Updated time change; the framework's competencies are
                // left as they are.
                framework.Status = FrameworkTemplate.FrameworkStatus.Published;
                framework.Updated = DateTimeOffset.UtcNow;
                Db.UpdateFrameworkTemplate(framework);
                return RedirectToAction("IndexTask", "Competency", new { deleted = "false", success = "true", id });
            }
            if (postAction == "Archive Framework")
            {
                framework.Status = FrameworkTemplate.FrameworkStatus.Archived;
                framework.Updated = DateTimeOffset.UtcNow;
                Db.UpdateFrameworkTemplate(framework);
                return RedirectToAction("IndexTask", "Competency", new { deleted = "false", success = "true", id });
            }
            // Makes no change; it only redirects with success "false".
            if (postAction == "Cancel")
            {
                return RedirectToAction("IndexTask", "Competency", new { deleted = "false", success = "false", id });
            }
            if (postAction == "Delete")
            {
                // Removes the competency through DeleteCompetency and then clears the session
                // entry. The redirect reports success "false" even after the deletion.
                var competencyIdGuid = new Guid(competencyId);
                var competency = Db.GetCompetencyById(competencyIdGuid);
                DeleteCompetency(competency);
                Session["Fw" + id] = null;
                return RedirectToAction("IndexTask", "Competency", new { deleted = "false", success = "false", id });
            }

            // The eleven level branches, 0 to 10, follow one pattern: the caption "Update Level N"
            // reads the field "levelN" and passes N to UpdateText. A new level needs both a
            // matching caption and a matching field name.
            if (postAction == "Update Level 0")
            {
                var level0 = collection.Get("level0");
                UpdateText(competencyId, level0, id, 0);
                return RedirectToAction("IndexTask", "Competency", new { deleted = "false", success = "true", id });
            }
            if (postAction == "Update Level 1")
            {
                var level1 = collection.Get("level1");
                UpdateText(competencyId, level1, id, 1);
                return RedirectToAction("IndexTask", "Competency", new { deleted = "false", success = "true", id });
            }
            if (postAction == "Update Level 2")
            {
                var level2 = collection.Get("level2");
                UpdateText(competencyId, level2, id, 2);
                return RedirectToAction("IndexTask", "Competency", new { deleted = "false", success = "true", id });
            }
            if (postAction == "Update Level 3")
            {
                var level3 = collection.Get("level3");
                UpdateText(competencyId, level3, id, 3);
                return RedirectToAction("IndexTask", "Competency", new { deleted = "false", success = "true", id });
            }
            if (postAction == "Update Level 4")
            {
                var level4 = collection.Get("level4");
                UpdateText(competencyId, level4, id, 4);
                return RedirectToAction("IndexTask", "Competency", new { deleted = "false", success = "true", id });
            }
            if (postAction == "Update Level 5")
            {
                var level5 = collection.Get("level5");
                UpdateText(competencyId, level5, id, 5);
                return RedirectToAction("IndexTask", "Competency", new { deleted = "false", success = "true", id });
            }
            if (postAction == "Update Level 6")
            {
                var level6 = collection.Get("level6");
                UpdateText(competencyId, level6, id, 6);
                return RedirectToAction("IndexTask", "Competency", new { deleted = "false", success = "true", id });
            }
            if (postAction == "Update Level 7")
            {
                var level7 = collection.Get("level7");
                UpdateText(competencyId, level7, id, 7);
                return RedirectToAction("IndexTask", "Competency", new { deleted = "false", success = "true", id });
            }
            if (postAction == "Update Level 8")
            {
                var level8 = collection.Get("level8");
                UpdateText(competencyId, level8, id, 8);
                return RedirectToAction("IndexTask", "Competency", new { deleted = "false", success = "true", id });
            }
            if (postAction == "Update Level 9")
            {
                var level9 = collection.Get("level9");
                UpdateText(competencyId, level9, id, 9);
                return RedirectToAction("IndexTask", "Competency", new { deleted = "false", success = "true", id });
            }
            if (postAction == "Update Level 10")
            {
                var level10 = collection.Get("level10");
                UpdateText(competencyId, level10, id, 10);
                return RedirectToAction("IndexTask", "Competency", new { deleted = "false", success = "true", id });
            }
            if (postAction == "Save Target")
            {
                // A missing ddTarget converts to 0 further down, so a target of 0 is stored.
                var target = collection.Get("ddTarget");
                var competency = Db.GetCompetencyById(new Guid(competencyId));
                // All target criteria for this competency and framework are deleted first, so
                // exactly one row remains afterwards, for example target 3 replacing earlier rows.
                var targetCriterias = Db.GetTargetCriteriaByCompetencyAndObjectAsList(competency, id);
                foreach (var tc in targetCriterias)
                {
                    Db.DeleteTargetCriteria(tc);
                }
                if (competency.Id != null)
                {
                    var targetCriteria = new TargetCriteria
                    {
                        CompetencyId = competency.Id.Value,
                        ObjectId = id,
                        Updated = DateTime.UtcNow,
                        Target = Convert.ToInt32(target)
                    };
                    Db.SaveTargetCriteria(targetCriteria);
                }

                // Runs even when competency.Id is null, in which case no criteria row for the
                // competency itself has been saved.
                UpdateChildTargets(competency, Convert.ToInt32(target), id);
                Session["Fw" + id] = null;
                // Called right after the session entry is cleared.
                CurrentFramework(id);
                return RedirectToAction("IndexTask", "Competency", new { deleted = "false", success = "true", id });
            }
            if (postAction == "Update threshold")
            {
                var high = collection.Get("tbHigh");
                var low = collection.Get("tbLow");
                var competency = Db.GetCompetencyById(new Guid(competencyId));
                var thresholds = Db.GetThresholdByCompetencyAsList(competency);
                // Both fields are required. An empty one redirects with missing "true" before any
                // threshold is removed.
                if (string.IsNullOrEmpty(high) || string.IsNullOrEmpty(low))
                {
                    return RedirectToAction("IndexTask", "Competency", new { deleted = "false", success = "false", missing = "true", id });
                }
                // Non-numeric text throws a FormatException here rather than redirecting.
                var highThreshold = Convert.ToInt32(high);
                var lowThreshold = Convert.ToInt32(low);
                // High must be strictly above low: high 5 with low 5 is rejected, while high 6
                // with low 5 passes.
                if (highThreshold <= lowThreshold)
                {
                    return RedirectToAction("IndexTask", "Competency", new { deleted = "false", success = "false", missing = "true", id });
                }
                // The old thresholds are found by competency alone, not by framework, and are
                // deleted only after the checks pass. Rejected input leaves them in place.
                foreach (var th in thresholds)
                {
                    Db.DeleteThreshold(th);
                }
                if (competency.Id != null)
                {
                    var threshold = new Threshold
                    {
                        CompetencyId = competency.Id.Value,
                        High = highThreshold,
                        Low = lowThreshold
                    };
                    Db.SaveThreshold(threshold);
                }
                return RedirectToAction("IndexTask", "Competency", new { deleted = "false", success = "true", id });
            }
            // Reached by any caption not matched above, and by Save evidence, Update or Save when
            // the model state is invalid.
            return RedirectToAction("IndexTask", "Competency", new { deleted = "false", success = "false", id });
        }     
    }
}
