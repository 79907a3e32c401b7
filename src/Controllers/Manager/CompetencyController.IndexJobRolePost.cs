/*
 * Handles the job-role competency page's form post by reading which submit button was pressed
 * (btn1) and running one matching branch for the framework template given by id. The branches
 * replace evidence items, create or edit competencies, publish or archive the framework, edit the
 * text of levels 0 to 10, or replace targets and thresholds. Each branch ends with a redirect back
 * to IndexJobRole carrying e, r and sometimes t flags: r is "true" after most successful saves and
 * "false" for Cancel, Delete, rejected thresholds and unmatched buttons. Branches that change
 * competency data mostly set Session["Fw"+id] to null so the page's stored framework data is not
 * reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using SYNEMEX.PDL.EvidenceManager.Dao;
using SYNEMEX.PDL.EvidenceManager.Domain;
using SYNEMEX.PDL.FrameworkManager.Dao;
using SYNEMEX.PDL.FrameworkManager.Domain;
using SYNEMEX.PDL.JobRoles;


namespace FrameworkManager.Controllers.Manager
{
    public partial class CompetencyController : BaseController
    {
        /// <summary>
        /// ValidateInput(false) turns off request validation, so fields may contain markup, while
        /// ValidateAntiForgeryToken rejects posts that lack a matching anti-forgery token.
        /// </summary>
        [HttpPost, ValidateAntiForgeryToken, ValidateInput(false)]
        public ActionResult IndexJobRole(FormCollection collection, Guid id, List<string> deCb)
        {
            // Branches match this value by exact, case-sensitive string comparison; any value with
            // no matching branch, including null, reaches the final redirect.
            string buttonPressed = Request.Params["btn1"];
            string competencyIdValue = Request.Params["competencyId"];
            string evidencecompetencyIdValue = Request.Params["evidencecompetencyId"];
            string category = Request.Params["Category"];
            string isCompetence = Request.Params["isCompetence"];
            string name = Request.Params["txtName"];
            // Loaded before any branch runs, though only the Publish and Archive branches read it.
            FrameworkTemplate framework = Db.GetFrameworkTemplateById(id);

            string description = "";
            if (!String.IsNullOrEmpty(Request.Params["description"]))
            {
                // Only "\n" is removed and "\r" stays, so "a\r\nb" becomes "a\rb"; the result is
                // trimmed later by the Update and Save branches.
                description = Request.Params["description"].Replace("\n", "");
            }

            // If the model state is invalid this branch is skipped, no other button text matches,
            // and the post ends in the final redirect with r "false".
            if (buttonPressed == "Save evidence" && ViewData.ModelState.IsValid)
            {
                // Convert.ToInt32 turns a missing field (null) into 0, and a non-numeric value
                // throws FormatException; the integer later becomes Mandatory through
                // Convert.ToBoolean, so 0 gives false and any other number gives true.
                var mandatory = Convert.ToInt32(collection.Get("ddMandatory"));
                // A missing or malformed evidencecompetencyId throws here, before any evidence
                // item is changed.
                var evidenceCompetencyId = new Guid(evidencecompetencyIdValue);
                //get old ones deactivate
                var oldEvidence = _em.GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId(evidenceCompetencyId, id, true).ToList();
                // Previous items are marked inactive and updated one at a time rather than
                // deleted, so only the items saved below remain active for this pair of ids.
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
                    // Each checked name is parsed case-sensitively into an EvidenceObjectType, and
                    // an unknown name throws ArgumentException after the old items were already
                    // deactivated; duplicate names give duplicate items, all sharing one Mandatory
                    // value.
                    foreach (string item in deCb)
                    {
                        var newItem = new EvidenceItem
                            {
                                Active = true,
                                EvidenceType = (EvidenceItem.EvidenceObjectType)Enum.Parse(typeof(EvidenceItem.EvidenceObjectType), item),
                                PrimaryObjectId = evidenceCompetencyId,
                                SecondaryObjectId = id,
                                Mandatory = Convert.ToBoolean(mandatory),
                                Updated = DateTime.UtcNow
                            };
                        _em.SaveEvidenceItem(newItem);
                    }
                }
                else
                {
                    // With no boxes checked, a single active item with a null EvidenceType and
                    // Mandatory false is saved, so the empty selection is still stored as an item.
                    var newItem = new EvidenceItem
                        {
                            Active = true,
                            EvidenceType = null,
                            PrimaryObjectId = evidenceCompetencyId,
                            SecondaryObjectId = id,
                            Mandatory = false,
                            Updated = DateTime.UtcNow
                        };
                    _em.SaveEvidenceItem(newItem);
                }
               

                return RedirectToAction("IndexJobRole", "Competency", new { e = "false", r = "true", id });
            }

            if (buttonPressed == "Update")
            {
                // The session entry is cleared even when the model state is invalid; in that case
                // no branch matches and the final redirect follows.
                Session["Fw"+id] = null;

                if (ViewData.ModelState.IsValid)
                {
                    Guid? categoryId = null;
                    // A category is applied only for non-competences, so updating an item posted
                    // with isCompetence "true" sets its Category to null.
                    if (!String.IsNullOrEmpty(category) && isCompetence != "true")
                    {
                        categoryId = new Guid(category);
                    }

                    var guid = new Guid(competencyIdValue);

                    var comp = Db.GetCompetencyById(guid);
                    // A missing txtName makes name null, and Trim then throws.
                    comp.Name = name.Trim();
                    comp.Description = description.Trim();
                    comp.Category = categoryId;

                    Db.UpdateCompetency(comp);

                    return RedirectToAction("IndexJobRole", "Competency", new { e = "false", r = "true", id });
                }
            }
            // Unlike Update, Save builds a new competency, and the posted competencyId becomes its
            // ParentId, not its own id.
            if (buttonPressed == "Save")
            {
                Session["Fw" + id] = null;

                if (ViewData.ModelState.IsValid)
                {
                    Guid? categoryId = null;
                    if (!String.IsNullOrEmpty(category) && isCompetence != "true")
                    {
                        categoryId = new Guid(category);
                    }
                    var guid = new Guid(competencyIdValue);

                    var comp = new Competency
                        {
                            Name = name.Trim(),
                            Description = description.Trim(),
                            ParentId = guid,
                            Framework = id,
                            Category = categoryId,
                        };

                    Db.SaveCompetency(comp);

                    // Id is read after SaveCompetency; when it is set and GetCurrentTarget returns
                    // a non-empty string such as "3", a TargetCriteria with Target 3 is saved for
                    // the new competency and this framework.
                    if (comp.Id != null)
                    {

                        var target = GetCurrentTarget(id, (Guid)comp.Id);
                        if (!String.IsNullOrEmpty(target))
                        {
                            var targetCriteria = new TargetCriteria
                            {
                                CompetencyId = (Guid)comp.Id,
                                ObjectId = id,
                                Updated = DateTime.UtcNow,
                                Target = Convert.ToInt32(target)
                            };

                            Db.SaveTargetCriteria(targetCriteria);
                        }
                    }
                    return RedirectToAction("IndexJobRole", "Competency", new { e = "false", r = "true", id });
                }
            }

            // Publish and Archive change only the status and Updated time, with no model state
            // check and without clearing the session entry.
            if (buttonPressed == "Publish Framework")
            {
                framework.Status = FrameworkTemplate.FrameworkStatus.Published;
                framework.Updated = DateTime.UtcNow;
                Db.UpdateFrameworkTemplate(framework);

                return RedirectToAction("IndexJobRole", "Competency", new { e = "false", r = "true", id });
            }
            if (buttonPressed == "Archive Framework")
            {
                framework.Status = FrameworkTemplate.FrameworkStatus.Archived;
                framework.Updated = DateTime.UtcNow;
                Db.UpdateFrameworkTemplate(framework);

                return RedirectToAction("IndexJobRole", "Competency", new { e = "false", r = "true", id });
            }
            // Cancel saves nothing and redirects with r "false".
            if (buttonPressed == "Cancel")
            {
                return RedirectToAction("IndexJobRole", "Competency", new { e = "false", r = "false", id });
            }

            // The competency is loaded and passed to DeleteCompetency before the session entry is
            // cleared, and the redirect uses r "false".
            if (buttonPressed == "Delete")
            {
                var guid = new Guid(competencyIdValue);
                var comp = Db.GetCompetencyById(guid);
                DeleteCompetency(comp);
                Session["Fw" + id] = null;
                return RedirectToAction("IndexJobRole", "Competency", new { e = "false", r = "false", id });
            }

            // Levels 0 to 10 each follow this pattern: the text of form field "levelN" and the
            // number N go to UpdateText with the posted competency id; a level above 10 has no
            // branch.
            if (buttonPressed == "Update Level 0")
            {
                Session["Fw" + id] = null;
                var text = collection.Get("level0");
                UpdateText(competencyIdValue, text, id, 0);
                return RedirectToAction("IndexJobRole", "Competency", new { e = "false", r = "true", id });
            }
            if (buttonPressed == "Update Level 1")
            {
                Session["Fw" + id] = null;
                var text = collection.Get("level1");
                UpdateText(competencyIdValue, text, id, 1);
                return RedirectToAction("IndexJobRole", "Competency", new { e = "false", r = "true", id });
            }

            if (buttonPressed == "Update Level 2")
            {
                Session["Fw" + id] = null;
                var text = collection.Get("level2");
                UpdateText(competencyIdValue, text, id, 2);
                return RedirectToAction("IndexJobRole", "Competency", new { e = "false", r = "true", id });
            }

            if (buttonPressed == "Update Level 3")
            {
                Session["Fw" + id] = null;
                var text = collection.Get("level3");
                UpdateText(competencyIdValue, text, id, 3);
                return RedirectToAction("IndexJobRole", "Competency", new { e = "false", r = "true", id });
            }

            if (buttonPressed == "Update Level 4")
            {
                Session["Fw" + id] = null;
                var text = collection.Get("level4");
                UpdateText(competencyIdValue, text, id, 4);
                return RedirectToAction("IndexJobRole", "Competency", new { e = "false", r = "true", id });
            }

            if (buttonPressed == "Update Level 5")
            {
                Session["Fw" + id] = null;
                var text = collection.Get("level5");
                UpdateText(competencyIdValue, text, id, 5);
                return RedirectToAction("IndexJobRole", "Competency", new { e = "false", r = "true", id });
            }

            if (buttonPressed == "Update Level 6")
            {
                Session["Fw" + id] = null;
                var text = collection.Get("level6");
                UpdateText(competencyIdValue, text, id, 6);
                return RedirectToAction("IndexJobRole", "Competency", new { e = "false", r = "true", id });
            }

            if (buttonPressed == "Update Level 7")
            {
                Session["Fw" + id] = null;
                var text = collection.Get("level7");
                UpdateText(competencyIdValue, text, id, 7);
                return RedirectToAction("IndexJobRole", "Competency", new { e = "false", r = "true", id });
            }

            if (buttonPressed == "Update Level 8")
            {
                Session["Fw" + id] = null;
                var text = collection.Get("level8");
                UpdateText(competencyIdValue, text, id, 8);
                return RedirectToAction("IndexJobRole", "Competency", new { e = "false", r = "true", id });
            }

            if (buttonPressed == "Update Level 9")
            {
                Session["Fw" + id] = null;
                var text = collection.Get("level9");
                UpdateText(competencyIdValue, text, id, 9);
                return RedirectToAction("IndexJobRole", "Competency", new { e = "false", r = "true", id });
            }

            // Level 10 is the highest level handled.
            if (buttonPressed == "Update Level 10")
            {
                Session["Fw" + id] = null;
                var text = collection.Get("level10");
                UpdateText(competencyIdValue, text, id, 10);
                return RedirectToAction("IndexJobRole", "Competency", new { e = "false", r = "true", id });
            }
      
            if (buttonPressed == "Save Target")
            {
                // A missing ddTarget gives null, which Convert.ToInt32 turns into target 0 below.
                var target = collection.Get("ddTarget");

                //note that this is for a COMPETENCY, as only COMPETENCIES can have targets
                var comp = Db.GetCompetencyById(new Guid(competencyIdValue));

                // Every criterion for this competency and framework is deleted, so at most one new
                // criterion remains afterwards.
                var targetCriteriaList = Db.GetTargetCriteriaByCompetencyAndObjectAsList(comp, id);

                foreach (var t in targetCriteriaList)
                {
                    Db.DeleteTargetCriteria(t);
                }

                if (comp.Id != null)
                {
                    var targetCriteria = new SYNEMEX.Database.DAO.Components.FrameworkManager.Models.TargetCriteria()
                        {
                            CompetencyId = (Guid)comp.Id,
                            ObjectId = id,
                            Updated = DateTime.UtcNow,
                            Target = Convert.ToInt32(target)
                        };

                    Db.SaveTargetCriteria(targetCriteria);
                }

                // UpdateChildTargets is called with the same integer target even when comp.Id is
                // null and no criterion was saved.
                UpdateChildTargets(comp, Convert.ToInt32(target), id);

                Session["Fw" + id] = null;

                // CurrentFramework runs only after the session entry has been cleared.
                CurrentFramework(id);

               



                return RedirectToAction("IndexJobRole", "Competency", new { e = "false", r = "true", id });
            }

            // Existing thresholds are deleted only after the input is checked, so an empty or invalid
            // entry leaves the competency's threshold as it was.
            if (buttonPressed == "Update threshold")
            {
                var tbHigh = collection.Get("tbHigh");
                var tbLow = collection.Get("tbLow");

                //note that this is for a COMPETENCY, as only COMPETENCIES can have targets
                var comp = Db.GetCompetencyById(new Guid(competencyIdValue));

                var thresholdList = Db.GetThresholdByCompetencyAsList(comp);

                // A blank high or low value redirects with t "true" and r "false", and nothing is
                // deleted.
                if (String.IsNullOrEmpty(tbHigh) || String.IsNullOrEmpty(tbLow))
                {
                    return RedirectToAction("IndexJobRole", "Competency", new { e = "false", r = "false", t= "true", id });
                }
                // Non-numeric input throws FormatException here, still before any threshold is
                // deleted.
                int intHigh = Convert.ToInt32(tbHigh);
                int intLow = Convert.ToInt32(tbLow);

                // High must be strictly greater than Low: high 5 with low 5 is rejected, while
                // high 6 with low 5 is accepted.
                if (intHigh <= intLow)
                {
                    return RedirectToAction("IndexJobRole", "Competency", new { e = "false", r = "false", t = "true", id });
                }
                foreach (var t in thresholdList)
                {
                    Db.DeleteThreshold(t);
                }

                // After the old thresholds are removed, a single new threshold holding both bounds
                // is saved when the competency has an id.
                if (comp.Id != null)
                {
                    var threshold = new SYNEMEX.Database.DAO.Components.FrameworkManager.Models.Threshold()
                    {
                        CompetencyId = (Guid)comp.Id,
                        High = intHigh,
                        Low = intLow
                    };
                    Db.SaveThreshold(threshold);
                }


                return RedirectToAction("IndexJobRole", "Competency", new { e = "false", r = "true", id });
            }

            // Reached for unknown buttons and for Save evidence, Update or Save when the model
            // state is invalid.
            return RedirectToAction("IndexJobRole", "Competency", new { e = "false", r = "false", id });
        }
    }
}
