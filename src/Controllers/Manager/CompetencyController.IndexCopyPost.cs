/*
 * Handles the one POST endpoint of the competency copy editor by choosing a branch from the exact
 * caption of the pressed btn1 button. The branches save evidence links, create or update a
 * competency, publish or archive the framework template, delete a competency, edit level text, set
 * targets or set thresholds. Each branch reads Request.Params or the form collection, writes
 * through Db or _em, and redirects back to IndexCopy for the same framework id. Update, Save,
 * Delete and Save Target also clear the Session entry keyed "Fw" plus the id.
 */
using SYNEMEX.Database.DAO;
using SYNEMEX.Database.DAO.Components.FrameworkManager;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using SYNEMEX.PDL.EvidenceManager.Dao;
using SYNEMEX.PDL.EvidenceManager.Domain;
using SYNEMEX.PDL.FrameworkManager.Domain;
using SYNEMEX.PDL.Organisations.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace FrameworkManager.Controllers.Manager
{
    public partial class CompetencyController : BaseController
    {
        /// <summary>
        /// Request validation is off, so the name, description and level text may contain markup,
        /// while an anti-forgery token is still required.
        /// </summary>
        [ValidateInput(false)]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult IndexCopy(FormCollection collection, Guid id, List<string> deCb)
        {
            // btn1 holds the caption of the submit button that was pressed, and each if below
            // compares it to one exact string, so a caption changed in the view makes the post
            // fall through to the final redirect.
            var btn1 = Request.Params["btn1"];
            var competencyId = Request.Params["competencyId"];
            var evidencecompetencyId = Request.Params["evidencecompetencyId"];
            var category = Request.Params["Category"];
            var isCompetence = Request.Params["isCompetence"];
            var title = Request.Params["txtName"];
            // The template is loaded for every button, and the publish and archive branches are
            // the ones that change and save it.
            var template = Db.GetFrameworkTemplateById(id);
            var description = "";

            if (!string.IsNullOrEmpty(Request.Params["description"]))
            {
                // Line feeds are stripped, so "a\nb" becomes "ab", while carriage returns are
                // kept.
                description = Request.Params["description"].Replace("\n", "");
            }

            // The model-state check is part of this condition, so an invalid state skips the
            // branch and ends at the final redirect with edit false.
            if (btn1 == "Save evidence" && ViewData.ModelState.IsValid)
            {
                // Convert.ToInt32 returns 0 for a missing ddMandatory, and that 0 becomes
                // Mandatory false; any nonzero value becomes true.
                var mandatory = Convert.ToInt32(collection.Get("ddMandatory"));
                
                // new Guid throws if evidencecompetencyId is missing or is not GUID text.
                Guid cId = new Guid(evidencecompetencyId);                
                var evidence = _em.GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId(cId, id, true).ToList();

                // Existing items for this competency and framework pair are deactivated rather
                // than deleted, so the boxes checked now replace the earlier selection.
                if (evidence.Count > 0)
                {
                    foreach(var evidenceItem in evidence)
                    {
                        evidenceItem.Active = false;
                        _em.UpdateEvidenceItem(evidenceItem);
                    }
                }
                
                // deCb holds the names of the checked evidence types, and each name is parsed by
                // Enum.Parse, which throws on a name that is not a member. Each type is then saved
                // as its own active item, and all of them share one mandatory flag.
                if (deCb != null)
                {
                    foreach (var item in deCb)
                    {
                        var newEvidence = new EvidenceItem
                        {
                            Active = true,
                            EvidenceType = (EvidenceItem.EvidenceObjectType)Enum.Parse(typeof(EvidenceItem.EvidenceObjectType), item),
                            PrimaryObjectId = cId,
                            SecondaryObjectId = id,
                            Mandatory = Convert.ToBoolean(mandatory),
                            Updated = DateTime.UtcNow
                        };
                        _em.SaveEvidenceItem(newEvidence);
                    }
                }
                else
                {
                    // When no box is checked, one active item is still saved, with a null type and
                    // Mandatory false whatever ddMandatory held.
                    var newEvidence = new EvidenceItem
                    {
                        Active = true,
                        EvidenceType = null,
                        PrimaryObjectId = cId,
                        SecondaryObjectId = id,
                        Mandatory = false,
                        Updated = DateTime.UtcNow
                    };
                    _em.SaveEvidenceItem(newEvidence);
                }
              
                // Each completed edit redirects with edit true, so the page reopens in edit mode,
                // and redirecting after the post means a browser refresh does not send the form
                // again.
                return RedirectToAction("IndexCopy", "Competency",
                            new { read = "false", edit = "true", id });
            }

            if (btn1 == "Update" )
            {
                // The session entry is cleared before the model-state check, so it is cleared even
                // when the update is then skipped.
                Session["Fw" + id] = null;
                if (ViewData.ModelState.IsValid)
                {
                    Guid? cat = null;

                    // A category is kept only when isCompetence is not "true" and category text is
                    // present; otherwise cat stays null and any category already on the competency
                    // is cleared.
                    if (!string.IsNullOrEmpty(category) && isCompetence != "true")
                    {
                        cat = new Guid(category);
                    }

                    // Here competencyId names the competency being edited, and title must be
                    // present because Trim on null throws.
                    var cId = new Guid(competencyId);
                    var competency = Db.GetCompetencyById(cId);
                    competency.Name = title.Trim();
                    competency.Description = description.Trim();
                    competency.Category = cat;
                    Db.UpdateCompetency(competency);
                    return RedirectToAction("IndexCopy", "Competency",
                            new { read = "false", edit = "true", id });
                }
            }

            // In this branch competencyId is used as the ParentId of the new competency, not as
            // the id of the one being saved.
            if (btn1 == "Save")
            {
                Session["Fw" + id] = null;
                if (ViewData.ModelState.IsValid)
                {
                    Guid? cat = null;

                    if (!string.IsNullOrEmpty(category) && isCompetence != "true")
                    {
                        cat = new Guid(category);
                    }
                    
                    var cId = new Guid(competencyId);
                    var competency = new Competency()
                        {
                            Name = title.Trim(),
                            Description = description.Trim(),
                            ParentId = cId,
                            Framework = id,
                            Category = cat
                        };
                    Db.SaveCompetency(competency);

                    // A starting target is stored only when the saved competency has an Id and
                    // GetCurrentTarget returns non-empty text, which Convert.ToInt32 must be able
                    // to parse.
                    if (competency.Id.HasValue)
                    {
                        var currentValue = GetCurrentTarget(id, competency.Id.Value);
                        if (!string.IsNullOrEmpty(currentValue))
                        {
                            var criteria = new TargetCriteria()
                            {
                                CompetencyId = competency.Id.Value,
                                ObjectId = id,
                                Updated = DateTime.UtcNow,
                                Target = Convert.ToInt32(currentValue)
                            };
                            Db.SaveTargetCriteria(criteria);
                        }
                    }
                    
                    return RedirectToAction("IndexCopy", "Competency",
                            new { read = "false", edit = "true", id });
                }
            }
            
            // Publish and archive change only the template's status and UTC timestamp before
            // saving it through UpdateFrameworkTemplate.
            if (btn1 == "Publish Framework")
            {
                template.Status = FrameworkTemplate.FrameworkStatus.Published;
                template.Updated = DateTimeOffset.UtcNow;
                Db.UpdateFrameworkTemplate(template, null);

                return RedirectToAction("IndexCopy", "Competency",
                            new { read = "false", edit = "true", id });
            }

            if (btn1 == "Archive Framework")
            {
                template.Status = FrameworkTemplate.FrameworkStatus.Archived;
                template.Updated = DateTimeOffset.UtcNow;
                Db.UpdateFrameworkTemplate(template, null);

                return RedirectToAction("IndexCopy", "Competency",
                            new { read = "false", edit = "true", id });
            }

            // Cancel writes nothing and redirects with edit set to false.
            if (btn1 == "Cancel")
            {
                return RedirectToAction("IndexCopy", "Competency",
                new { read = "false", edit = "false", id });
            }

            // The competency is loaded by id and passed to DeleteCompetency, then the session
            // entry is cleared and the redirect sets edit to false.
            if (btn1 == "Delete")
            {
                Guid cId = new Guid(competencyId);
                var competency = Db.GetCompetencyById(cId);
                DeleteCompetency(competency);
                Session["Fw" + id] = null;
                return RedirectToAction("IndexCopy", "Competency",
                new { read = "false", edit = "false", id });
            }

            // The eleven level buttons, 0 through 10, differ only in the levelN form field they
            // read and the number they pass to UpdateText. For example, "Update Level 3" sends the
            // level3 text together with 3.
            if (btn1 == "Update Level 0")
            {
                string item = collection.Get("level0");
                UpdateText(competencyId, item, id, 0);
                return RedirectToAction("IndexCopy", "Competency",
                    new { read = "false", edit = "true", id });
            }

            if (btn1 == "Update Level 1")
            {
                string item = collection.Get("level1");
                UpdateText(competencyId, item, id, 1);
                return RedirectToAction("IndexCopy", "Competency",
                    new { read = "false", edit = "true", id });
            }
            if (btn1 == "Update Level 2")
            {
                string item = collection.Get("level2");
                UpdateText(competencyId, item, id, 2);
                return RedirectToAction("IndexCopy", "Competency",
                    new { read = "false", edit = "true", id });
            }
            if (btn1 == "Update Level 3")
            {
                string item = collection.Get("level3");
                UpdateText(competencyId, item, id, 3);
                return RedirectToAction("IndexCopy", "Competency",
                    new { read = "false", edit = "true", id });
            }
            if (btn1 == "Update Level 4")
            {
                string item = collection.Get("level4");
                UpdateText(competencyId, item, id, 4);
                return RedirectToAction("IndexCopy", "Competency",
                    new { read = "false", edit = "true", id });
            }
            if (btn1 == "Update Level 5")
            {
                string item = collection.Get("level5");
                UpdateText(competencyId, item, id, 5);
                return RedirectToAction("IndexCopy", "Competency",
                    new { read = "false", edit = "true", id });
            }
            if (btn1 == "Update Level 6")
            {
                string item = collection.Get("level6");
                UpdateText(competencyId, item, id, 6);
                return RedirectToAction("IndexCopy", "Competency",
                    new { read = "false", edit = "true", id });
            }
            if (btn1 == "Update Level 7")
            {
                string item = collection.Get("level7");
                UpdateText(competencyId, item, id, 7);
                return RedirectToAction("IndexCopy", "Competency",
                    new { read = "false", edit = "true", id });
            }
            if (btn1 == "Update Level 8")
            {
                string item = collection.Get("level8");
                UpdateText(competencyId, item, id, 8);
                return RedirectToAction("IndexCopy", "Competency",
                    new { read = "false", edit = "true", id });
            }
            if (btn1 == "Update Level 9")
            {
                string item = collection.Get("level9");
                UpdateText(competencyId, item, id, 9);
                return RedirectToAction("IndexCopy", "Competency",
                    new { read = "false", edit = "true", id });
            }
            if (btn1 == "Update Level 10")
            {
                string item = collection.Get("level10");
                UpdateText(competencyId, item, id, 10);
                return RedirectToAction("IndexCopy", "Competency",
                    new { read = "false", edit = "true", id });
            }
            // Target criteria for this competency and framework are replaced: every existing row
            // is deleted, then one new row holding the ddTarget value is saved. A missing ddTarget
            // becomes 0 through Convert.ToInt32.
            if (btn1 == "Save Target")
            {
                var ddTarget = collection.Get("ddTarget");
                var competency = Db.GetCompetencyById(new Guid(competencyId));
                var criteria = Db.GetTargetCriteriaByCompetencyAndObjectAsList(competency, id);
                foreach (var item in criteria)
                {
                    Db.DeleteTargetCriteria(item);
                }

                if (competency.Id.HasValue)
                {
                    var newCriteria = new TargetCriteria()
                    {
                        CompetencyId = competency.Id.Value,
                        ObjectId = id,
                        Updated = DateTime.UtcNow,
                        Target = Convert.ToInt32(ddTarget)
                    };
                    Db.SaveTargetCriteria(newCriteria);

                }

                // UpdateChildTargets gets the same value even when no criteria row was saved, and
                // after that the session entry is cleared and CurrentFramework is called with the
                // framework id.
                UpdateChildTargets(competency, Convert.ToInt32(ddTarget), id);

                Session["Fw" + id] = null;
                CurrentFramework(id);

                return RedirectToAction("IndexCopy", "Competency",
                    new { read = "false", edit = "true", id });
            }
            // Both bounds are required and high must be greater than low, so high 5 with low 5 is
            // rejected. A rejected post redirects with showError true before any stored threshold
            // is touched.
            if (btn1 == "Update threshold")
            {
                var tbHigh = collection.Get("tbHigh");
                var tbLow = collection.Get("tbLow");
                var competency = Db.GetCompetencyById(new Guid(competencyId));
                var thresholds = Db.GetThresholdByCompetencyAsList(competency);

                if(string.IsNullOrEmpty(tbHigh) || string.IsNullOrEmpty(tbLow))
                {
                    return RedirectToAction("IndexCopy", "Competency",
                    new { read = "false", edit = "false", showError = "true", id });
                }

                // Non-numeric text in either box makes Convert.ToInt32 throw a FormatException
                // here.
                var high = Convert.ToInt32(tbHigh);
                var low = Convert.ToInt32(tbLow);
                if(high <= low)
                {
                    return RedirectToAction("IndexCopy", "Competency",
                    new { read = "false", edit = "false", showError = "true", id });
                }
                // Thresholds are replaced rather than edited: every stored one for the competency
                // is deleted, then a single new one is saved when the competency has an Id.
                foreach (var item in thresholds)
                {
                    Db.DeleteThreshold(item);
                }

                if (competency.Id.HasValue)
                {
                    var newThreshold = new Threshold()
                    {
                        CompetencyId = competency.Id.Value,
                        High = high,
                        Low = low
                    };
                    Db.SaveThreshold(newThreshold);
                }
                return RedirectToAction("IndexCopy", "Competency",
                    new { read = "false", edit = "true", id });
            }

            // This redirect is reached when btn1 matches no caption, or when Save evidence, Update
            // or Save is skipped because the model state is invalid.
            return RedirectToAction("IndexCopy", "Competency",
                    new { read = "false", edit = "false", id });
        }
    }
}
