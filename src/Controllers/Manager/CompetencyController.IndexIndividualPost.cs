/*
 * Handles the posted framework-editing form and branches on the exact text of the clicked button,
 * read from the btn1 request parameter. Each branch writes through the Db or _em data objects and
 * then redirects back to the IndexIndividual action with a FrameworkViewModel for the same
 * framework id. The branches cover evidence requirements, editing or adding competencies,
 * publishing, archiving, cancelling, deleting, level text, targets and thresholds. Some branches
 * clear the Session entry keyed "Fw" plus the framework id before redirecting. CheckDeleteChild
 * walks a competency's descendants recursively, removing each one together with its evidence
 * items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using FrameworkManager.Models.Framework;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using SYNEMEX.PDL.EvidenceManager.Dao;
using SYNEMEX.PDL.EvidenceManager.Domain;
using EntityFramework.Extensions;

namespace FrameworkManager.Controllers.Manager
{
    /// <summary>
    /// Manages the framework side of the application
    /// Add/Updates/Deletes of Frameworks, sections and criteria 
    /// </summary>
    /// 
    public partial class CompetencyController : BaseController
    {

        /// <summary>
        /// Handles the buttons of the framework editing form
        /// <param name="collection"></param> - holds the details of the form that was filled in
        /// <param name="id"></param> - the id of the framework being edited
        /// <param name="deCb"></param> - the evidence types chosen for a competency
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [ValidateInput(false)]
        public ActionResult IndexIndividual(FormCollection collection, Guid id, List<string> deCb)
        {
            // Only one branch runs, the first whose button text matches exactly. A value that
            // matches no branch falls to the final redirect at the end. The other parameters are
            // read here but are parsed only by the branches that need them, so an unused parameter
            // may be absent.
            string result = Request.Params["btn1"];
            string competencyId = Request.Params["competencyId"];
            string evidencecompetencyId = Request.Params["evidencecompetencyId"];
            string category = Request.Params["Category"];
            string isCompetence = Request.Params["isCompetence"];

            //Incoming form collection
            string name = Request.Params["txtName"];
            // The template is loaded before dispatch because the evidence, publish and archive
            // branches all read or modify it.
            var frameworktemplate = Db.GetFrameworkTemplateById(id);
            string description = "";
            // ReSharper disable once UseMethodIsNullOrEmpty
            if (!String.IsNullOrEmpty(Request.Params["description"]))
            {
                // Only line feeds are stripped, so a Windows line break keeps its carriage return:
                // "a\r\nb" becomes "a\rb". Leading and trailing whitespace is removed later by
                // Trim in the competency branches.
                description = Request.Params["description"].Replace("\n", "");
            }
            // If the user is saving evidence items
            // to an already existing competency
            if (result == "Save evidence" && ViewData.ModelState.IsValid)
            {

                // The dropdown value becomes a bool through an int. "0" gives false, and any other
                // number, such as "1", gives true. A missing field gives null, which
                // Convert.ToInt32 turns into 0, so it reads as not mandatory.
                int mandatory = Convert.ToInt32(collection.Get("ddMandatory"));
                // The competency that receives the evidence becomes the PrimaryObjectId and the
                // framework id becomes the SecondaryObjectId, on both the lookup and the new
                // items.
                var compId = new Guid(evidencecompetencyId);
                //First deactivate any past associations to this entity type -
                // this will leave us free to save the newer criteria:
                var evidenceList =
                    _em.GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId(compId, id, true).ToList();
                // Existing items are deactivated and kept rather than deleted. After this branch
                // only the items saved below are active for this competency and framework pair.
                if (evidenceList.Count > 0)
                {
                    foreach (var evidenceItem in evidenceList)
                    {
                        // Each item is updated one by one, so the number of update calls equals
                        // the number of items found.
                        evidenceItem.Active = false;
                        _em.UpdateEvidenceItem(evidenceItem);

                    }

                }
                //need to loop through and save all these items

                if (deCb != null)
                {

                    // One active item is saved for each ticked evidence type, and all of them
                    // share the single Mandatory value from the dropdown. Enum.Parse throws
                    // ArgumentException when a posted value does not match an EvidenceObjectType
                    // member name.
                    foreach (var item in deCb)
                    {

                        var ev = new EvidenceItem
                        {
                            Active =
                                true,
                            EvidenceType =
                                (EvidenceItem.
                                    EvidenceObjectType)
                                    Enum.Parse(
                                        typeof(
                                            EvidenceItem.
                                            EvidenceObjectType),
                                        item),
                            PrimaryObjectId =
                                compId,
                            SecondaryObjectId =
                                id,
                            Mandatory =
                                Convert.ToBoolean(
                                    mandatory),
                            Updated =
                                DateTime.UtcNow
                        };
                        // Each new item is saved immediately. If the loop throws part way through,
                        // the earlier items stay saved and the old ones stay deactivated.
                        _em.SaveEvidenceItem(ev);
                    }


                }
                else
                {
                    //here we save an empty item, to say that there is no needed evidence
                    var ev =
                        new EvidenceItem
                        {
                            Active =
                                true,
                            EvidenceType = null,
                            PrimaryObjectId =
                                compId,
                            SecondaryObjectId =
                                id,
                            Mandatory =
                                false,
                            Updated =
                                DateTime.UtcNow
                        };
                    // The placeholder always has Mandatory set to false, whatever the dropdown
                    // held, and its EvidenceType is null. Code that reads these items has to
                    // accept a null type.
                    _em.SaveEvidenceItem(ev);




                }
                // Both the Skills case and the fall-through return the same redirect arguments.
                if (frameworktemplate.Type == FrameworkTemplate.FrameworkType.Skills)

                {
                    return
                        RedirectToAction(
                            "IndexIndividual",
                            "Competency",
                            new FrameworkViewModel("false", "true",
                                id));

                }

                return
                    RedirectToAction(
                        "IndexIndividual",
                        "Competency",
                        new FrameworkViewModel("false", "true",
                            id));

            }

            //updating a competency
            if (result == "Update")
            {
                //clear session
                Session["Fw" + id] = null;

                if (ViewData.ModelState.IsValid)
                {
                    // The category is applied only when one was posted and isCompetence is not
                    // "true". Otherwise it stays null, and assigning it clears any category the
                    // competency had. For example, isCompetence "true" together with a chosen
                    // category still saves null.
                    Guid? tempCategory = null;
                    //If we have chosen a category then select that as the Id
                    if (!String.IsNullOrEmpty(category) && isCompetence != "true")
                    {

                        // new Guid throws FormatException when the posted category is not a valid
                        // GUID string.
                        tempCategory = (new Guid(category));
                    }
                    // The competency to edit is identified by competencyId, which has to be a
                    // valid GUID string or the constructor throws.
                    var tempCompetencyId =
                   new Guid(competencyId);

                    var comp =
                        Db.GetCompetencyById(
                            tempCompetencyId);
                    // txtName has to be posted, because Trim on a null name throws
                    // NullReferenceException.
                    comp.Name = name.Trim();
                    comp.Description = description.Trim();
                    // Category is overwritten unconditionally, so an update with no category
                    // selected removes the existing one.
                    comp.Category = tempCategory;
                    // If ModelState is invalid, the branch skips this save and the method falls
                    // through to the final redirect with "false" as the second flag.
                    Db.UpdateCompetency(comp);
                    return
                        RedirectToAction(
                            "IndexIndividual",
                            "Competency",
                            new FrameworkViewModel("false", "true",
                                id));
                }
            }
            // we are saving a NEW competency
            if (result == "Save")
            {
                //clear session
                Session["Fw" + id] = null;
                if (ViewData.ModelState.IsValid)
                {
                    // Category selection follows the same rule as the Update branch.
                    Guid? tempCategory = null;
                    //if we have chosen a category then select that as the Id
                    if (!String.IsNullOrEmpty(category) && isCompetence != "true")
                    {

                        tempCategory = (new Guid(category));
                    }
                    //the new competency is added as a child of the chosen competency
                    var tempCompetencyId =
                   new Guid(competencyId);
                    // competencyId here names the parent competency, not the one being created,
                    // and the framework id becomes its Framework.
                    var newcomp = new Competency
                    {
                        Name = name.Trim(),
                        Description = description.Trim(),
                        ParentId = tempCompetencyId,
                        Framework = id,
                        Category = tempCategory
                    };
                    // Id is read after this call, and the target step below runs only when the
                    // saved competency's Id is non-null.
                    Db.SaveCompetency(
                        newcomp);
                    if (newcomp.Id != null)
                    {
                        // GetCurrentTarget returns a string. When it is non-empty it is converted
                        // with Convert.ToInt32, so it has to be numeric or a FormatException is
                        // thrown after the competency is already saved.
                        var target = GetCurrentTarget(id, (Guid)newcomp.Id);
                        if (!String.IsNullOrEmpty(target))
                        {
                            // A new competency gets a TargetCriteria row for this framework,
                            // holding the target value returned for it.
                            var targetcriteria =
                                new TargetCriteria
                                {
                                    CompetencyId = (Guid)newcomp.Id,
                                    ObjectId= id,
                                    Updated = DateTime.UtcNow,
                                    Target = Convert.ToInt32(target)
                                };
                            Db.SaveTargetCriteria(targetcriteria);
                        }
                    }

                    return
                        RedirectToAction(
                            "IndexIndividual",
                            "Competency",
                            new FrameworkViewModel("false", "true",
                                id));
                }
            }
            //update the status of the framework to published
            if (result == "Publish Framework")
            {
                // Publishing changes only the status and stamps Updated in UTC. The second
                // argument to UpdateFrameworkTemplate is passed as null.
                frameworktemplate.Status = FrameworkTemplate.FrameworkStatus.Published;
                frameworktemplate.Updated = DateTime.UtcNow;

                Db.UpdateFrameworkTemplate(frameworktemplate, null);
                return
                    RedirectToAction(
                        "IndexIndividual",
                        "Competency",
                        new FrameworkViewModel("false", "true",
                            id));

            }
            //update the status of the framework to archived
            if (result == "Archive Framework")
            {
                // Archiving mirrors publishing, with only the status value differing.
                frameworktemplate.Status = FrameworkTemplate.FrameworkStatus.Archived;
                frameworktemplate.Updated = DateTime.UtcNow;
                Db.UpdateFrameworkTemplate(frameworktemplate, null);
                return
                    RedirectToAction(
                        "IndexIndividual",
                        "Competency",
                        new FrameworkViewModel("false", "true",
                            id));

            }
            //cancel editing of framework
            if (result == "Cancel")
            {
                // Cancel writes nothing and redirects with "false" as the second flag, unlike the
                // editing branches, which pass "true".
                return
                    RedirectToAction(
                        "IndexIndividual",
                        "Competency",
                        new FrameworkViewModel("false", "false",
                            id));
            }

            // Deleting a section or subsection
            if (result == "Delete")
            {
                // The competency to delete has to exist, since it is loaded by id and handed
                // straight to DeleteCompetency.
                var tempCompetencyId =
               new Guid(competencyId);
                var comp =
                  Db.GetCompetencyById(
                      tempCompetencyId);
                DeleteCompetency(comp);
                // The session entry is cleared only after the delete returns, so an exception in
                // DeleteCompetency leaves it as it was.
                Session["Fw" + id] = null;
                return
                    RedirectToAction(
                        "IndexIndividual",
                        "Competency",
                        new FrameworkViewModel("false", "false",
                            id));
            }

            // Updating level descriptions


            if (result == "Update Level 0")
            {
                // Each "Update Level N" branch reads the form field "levelN" and passes the same N
                // to UpdateText, along with the raw competencyId string and the framework id. For
                // example, "Update Level 3" reads level3 and passes 3.
                Session["Fw" + id] = null;
                string level0 = collection.Get("level0");

                UpdateText(competencyId, level0, id, 0);
                return
                    RedirectToAction(
                        "IndexIndividual",
                        "Competency",
                        new FrameworkViewModel("false", "true",
                            id));
            }
            if (result == "Update Level 1")
            {
                Session["Fw" + id] = null;
                // A missing field gives null, which is passed to UpdateText unchanged.
                string level = collection.Get("level1");

                UpdateText(competencyId, level, id, 1);
                return
                    RedirectToAction(
                        "IndexIndividual",
                        "Competency",
                        new FrameworkViewModel("false", "true",
                            id));

            }
            if (result == "Update Level 2")
            {
                Session["Fw" + id] = null;
                string level = collection.Get("level2");

                UpdateText(competencyId, level, id, 2);
                return
                    RedirectToAction(
                        "IndexIndividual",
                        "Competency",
                        new FrameworkViewModel("false", "true",
                            id));
            }
            if (result == "Update Level 3")
            {
                Session["Fw" + id] = null;
                string level = collection.Get("level3");

                UpdateText(competencyId, level, id, 3);
                return
                    RedirectToAction(
                        "IndexIndividual",
                        "Competency",
                        new FrameworkViewModel("false", "true",
                            id));
            }
            if (result == "Update Level 4")
            {
                Session["Fw" + id] = null;
                string level = collection.Get("level4");

                UpdateText(competencyId, level, id, 4);
                return
                    RedirectToAction(
                        "IndexIndividual",
                        "Competency",
                        new FrameworkViewModel("false", "true",
                            id));
            }
            if (result == "Update Level 5")
            {
                Session["Fw" + id] = null;
                string level = collection.Get("level5");

                UpdateText(competencyId, level, id, 5);
                return
                    RedirectToAction(
                        "IndexIndividual",
                        "Competency",
                        new FrameworkViewModel("false", "true",
                            id));
            }
            // Levels 6 to 10 follow the same pattern as 0 to 5, but they do not clear the Session
            // entry before calling UpdateText.
            if (result == "Update Level 6")
            {
                string level = collection.Get("level6");

                UpdateText(competencyId, level, id, 6);
                return
                    RedirectToAction(
                        "IndexIndividual",
                        "Competency",
                        new FrameworkViewModel("false", "true",
                            id));
            }
            if (result == "Update Level 7")
            {
                string level = collection.Get("level7");

                UpdateText(competencyId, level, id, 7);
                return
                    RedirectToAction(
                        "IndexIndividual",
                        "Competency",
                        new FrameworkViewModel("false", "true",
                            id));
            }
            if (result == "Update Level 8")
            {
                string level = collection.Get("level8");

                UpdateText(competencyId, level, id, 8);
                return
                    RedirectToAction(
                        "IndexIndividual",
                        "Competency",
                        new FrameworkViewModel("false", "true",
                            id));
            }
            if (result == "Update Level 9")
            {
                string level = collection.Get("level9");

                UpdateText(competencyId, level, id, 9);
                return
                    RedirectToAction(
                        "IndexIndividual",
                        "Competency",
                        new FrameworkViewModel("false", "true",
                            id));
            }
            if (result == "Update Level 10")
            {
                string level = collection.Get("level10");

                UpdateText(competencyId, level, id, 10);
                return
                    RedirectToAction(
                        "IndexIndividual",
                        "Competency",
                        new FrameworkViewModel("false", "true",
                            id));
            }
            if (result == "Save Target")
            {
                // Convert.ToInt32 turns this value into the target. "3" gives 3, a missing value
                // gives 0, and non-numeric text throws FormatException once the old targets have
                // already been deleted.
                string target = collection.Get("ddTarget");
                //gets the competency
                var competency = Db.GetCompetencyById(new Guid(competencyId));
                //gets whether the competency already has targets associated
                var targets = Db.GetTargetCriteriaByCompetencyAndObjectAsList(competency, id);
                //deletes targets
                foreach (var target1 in targets)
                {
                    // All existing target rows for this competency and framework are removed
                    // first. After the save below, exactly one row remains when the competency has
                    // an Id.
                    Db.DeleteTargetCriteria(target1);
                }
                //if competency has an id save the new target
                if (competency.Id != null)
                {
                    // The new row takes the competency's Id, the framework id and a UTC timestamp.
                    var targetItem = new TargetCriteria
                    {
                        CompetencyId = (Guid)competency.Id,
                        ObjectId = id,
                        Updated = DateTime.UtcNow,
                        Target = Convert.ToInt32(target)
                    };
                    Db.SaveTargetCriteria(targetItem);
                }
                //checks whether competency has any child competencies, all of which
                //will need their targets updating if they exist
                UpdateChildTargets(competency, Convert.ToInt32(target), id);
                // CurrentFramework is called with the framework id, and its return value is not
                // used.
                CurrentFramework(id);

                return
                    RedirectToAction(
                        "IndexIndividual",
                        "Competency",
                        new FrameworkViewModel("false", "true",
                            id));
            }
            if (result == "Update threshold")
            {
                // Both threshold boxes are required. If either is empty, the branch redirects
                // using the four-argument view model without touching the stored thresholds.
                string high = collection.Get("tbHigh");
                string low = collection.Get("tbLow");
                var competency = Db.GetCompetencyById(new Guid(competencyId));
                // Existing thresholds are fetched before validation but deleted only after both
                // checks pass, so a rejected post leaves them in place.
                var thresholds = Db.GetThresholdByCompetencyAsList(competency);
                //as the thresholds are nullable make sure they have a value
                if (String.IsNullOrEmpty(high) || String.IsNullOrEmpty(low))
                {
                    return
                    RedirectToAction(
                        "IndexIndividual",
                        "Competency",
                        new FrameworkViewModel("false", "false", "true", id));
                }
                //the high threshold should never be lower than the low so need to check that
                var highthreshold = Convert.ToInt32(high);
                // Non-numeric text in either box throws FormatException at these conversions,
                // because only emptiness is checked beforehand.
                var lowthreshold = Convert.ToInt32(low);

                // Equal values are rejected as well. For example, high 50 with low 50 redirects
                // unchanged, while high 60 with low 40 continues.
                if (highthreshold <= lowthreshold)
                {
                    return
                    RedirectToAction(
                        "IndexIndividual",
                        "Competency",
                        new FrameworkViewModel("false", "false", "true", id));
                }
                //deletes the current thresholds for this competency
                foreach (var threshold in thresholds)
                {
                    // Every existing threshold for the competency is deleted so that the single
                    // new one replaces them.
                    Db.DeleteThreshold(threshold);
                }
                //make sure the competency has an id
                if (competency.Id != null)
                {
                    // The new threshold stores the validated integers. Low is always strictly
                    // below High here.
                    var newthreshold = new Threshold
                    {
                        CompetencyId = (Guid)competency.Id,
                        High = highthreshold,
                        Low = lowthreshold


                    };
                    Db.SaveThreshold(newthreshold);
                }
                return
                    RedirectToAction(
                        "IndexIndividual",
                        "Competency",
                        new FrameworkViewModel("false", "true",
                            id));
            }

            // This redirect is reached when no button text matched, or when an Update or Save
            // branch failed the ModelState check.
            return
                    RedirectToAction(
                        "IndexIndividual",
                        "Competency",
                        new FrameworkViewModel("false", "false",
                            id));
        }

        /// <summary>
        /// Removes every descendant of the given competency but not the competency itself. For each
        /// direct child it deletes that child's evidence items, deletes the child, and then
        /// recurses into the child's own children, so the whole subtree is removed depth first. A
        /// competency with a null Id is skipped. Each child's Id is cast to Guid, which throws if a
        /// child's Id is null.
        /// </summary>
        public void CheckDeleteChild(Competency comp)
        {
            if (comp.Id != null)
            {
                var childComp = Db.GetCompetenciesByParentIdAsList((Guid)comp.Id);
                foreach (var competency in childComp)
                {
                    // The lookup uses the child's Id as the primary object id. Evidence that
                    // refers to the child only as a secondary object is not matched.
                    var evidenceItem = _em.GetAllEvidenceItemsByPrimaryObjectId((Guid)competency.Id, true);
                    // The Delete call removes the evidence items returned by the lookup before the
                    // child itself is deleted.
                    evidenceItem.Delete();
                    Db.DeleteCompetency(competency);
                    // The recursion uses the deleted child's Id to look up the next level of
                    // children, which are visited in the same order: evidence first, then the
                    // competency, then its own descendants.
                    CheckDeleteChild(competency);

                }
            }

        }
    }
}
