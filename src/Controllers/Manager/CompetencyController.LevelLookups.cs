/*
 * Answers per-competency lookups for a framework: level text, colour, evidence types, mandatory
 * flag, target, thresholds and category colour. Most lookups check the competency's own records
 * first and, if nothing is found, follow the ParentId chain recursively until an ancestor supplies
 * a value or the chain ends. LevelText and GetLevels assign a fresh FrameworkManagerDao to Db
 * before reading. The other actions and the parent helpers use whatever Db already holds. Results
 * go back as plain strings, except GetLevels, which returns a JSON list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using System.Web.Mvc;

using SYNEMEX.PDL.FrameworkManager.Dao;
using SYNEMEX.PDL.EvidenceManager.Dao;
using System.Diagnostics.Eventing.Reader;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using SYNEMEX.PDL.FrameworkManager.Domain;
using PagedList;
using System.Globalization;
using SYNEMEX.PDL.EvidenceManager.Domain;

namespace FrameworkManager.Controllers.Manager
{
    public partial class CompetencyController : BaseController
    {
        public class SelectType
        {
            public string Text { get; set; }
            public string Value { get; set; }
        }

        public class Colours
        {
            public string Value { get; set; }
            public int Level { get; set; }
        }

        /// <summary>
        /// One entry in the JSON array GetLevels returns, pairing the numeric level with the text
        /// resolved for it.
        /// </summary>
        public class LevelTextModel
        {
            public int Level { get; set; }
            public string Text { get; set; }
        }

        [HttpPost]
        public string LevelText(string frameworkId, int level, string competencyId, string isRoot)
        {
            // Db is replaced with a new DAO on Context and Logger before any lookup, and the
            // default-text fallback below reads through it.
            Db = new FrameworkManagerDao(Context, Logger);

            // Declared outside the try so the catch can return it: empty if the failure came
            // before LevelText returned.
            var text = "";

            try
            {
                // A frameworkId that is not a GUID throws here, is caught below, and the caller
                // gets an empty string.
                var allFw = CurrentFrameworkAsList(new Guid(frameworkId));

                text = FrameworkContent.LevelText(frameworkId, level, competencyId, isRoot, allFw);

                if (string.IsNullOrEmpty(text))
                {
                    // Fallback when the framework has no text for this level. The loop keeps the
                    // last default row, so two rows A then B yield B's text, and no rows leave the
                    // empty string.
                    var defaultText = Db.GetFrameworkDefaultByLevelAsList(level);

                    foreach (var def in defaultText)
                    {
                        text = def.Text;
                    }
                }

                return text;
            }
            catch (Exception)
            {
                // Every exception is swallowed, so callers cannot tell a failure from a level with
                // no text.
                return text;
            }
        }

        [HttpPost]
        public string Colour(string frameworkId, string level, string competencyId)
        {         
            // There is no try here, so a malformed GUID or a non-numeric level throws to the
            // caller.
            var fw = new Guid(frameworkId);
            var compId = new Guid(competencyId);
            // Returned when neither this competency nor any ancestor has a criterion with a
            // non-empty colour at this level.
            var colour = "NoneAllocated";
            var levelAsInt = Convert.ToInt32(level);

            // Takes the first assessment criterion that matches this framework, this competency
            // and exactly this level.
            var assessmentCriteria = Db.GetAllAssessmentCriteria()
                .Include(a => a.Competency)
                .FirstOrDefault(a => a.Competency.Framework == fw && a.CompetencyId == compId && a.Level == levelAsInt);

            if (assessmentCriteria != null)
            {
                // A matching criterion with an empty HexColour does not end the search; control
                // falls through to the parent lookup.
                if (!string.IsNullOrEmpty(assessmentCriteria.HexColour))
                {
                    return assessmentCriteria.HexColour;
                }
            }

            var child = Db.GetCompetencyById(compId);

            if (child != null)
            {
                if (child.ParentId != null)
                {
                    return ParentColour(frameworkId, level, (Guid)child.ParentId);
                }
           
            }

            return colour;
        }

        /// <summary>
        /// Same lookup as Colour, but it takes the competency id directly and recurses through
        /// ParentId. It stops at the first non-empty colour, a missing competency or a root.
        /// Example: child C has no criterion and parent P has level 2 coloured "#ff0000";
        /// Colour(fw, "2", C) calls ParentColour(fw, "2", P), which returns "#ff0000".
        /// </summary>
        public string ParentColour(string frameworkId, string level, Guid competencyId)
        {
            var fw = new Guid(frameworkId);
            var colour = "NoneAllocated";
            var levelAsInt = Convert.ToInt32(level);

            var assessmentCriteria = Db.GetAllAssessmentCriteria()
                .Include(a => a.Competency)
                .FirstOrDefault(a => a.Competency.Framework == fw && a.CompetencyId == competencyId && a.Level == levelAsInt);

            if (assessmentCriteria != null)
            {
                if (!string.IsNullOrEmpty(assessmentCriteria.HexColour))
                {
                    return assessmentCriteria.HexColour;
                }
            }

            var parent = Db.GetCompetencyById(competencyId);

            if (parent != null)
            {
                if (parent.ParentId != null)
                {
                    return ParentColour(frameworkId, level, (Guid)parent.ParentId);
                }

            }
            return colour;
        }

        [HttpPost]
        public string EvidenceItems(string frameworkId, string competencyId, string isRoot)
        {
            // Becomes a comma-separated list of the EvidenceType values of items linked to this
            // competency and framework.
            var evString = "";
            var compId = new Guid(competencyId);
            var evidenceItems = _em.GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId(compId, new Guid(frameworkId), true).ToList();

            if (evidenceItems.Count > 0)
            {
                foreach (var evItem in evidenceItems)
                {
                    if (evItem.EvidenceType != null)
                    {
                        if (string.IsNullOrEmpty(evString))
                        {
                            evString = evItem.EvidenceType.ToString();
                        }
                        else
                        {
                            evString = evString + "," + evItem.EvidenceType.ToString();
                        }
                    }
                    else
                    {
                        // A null type overwrites everything gathered so far, but later items still
                        // append to it. So [Type1, null] gives "invalid", and [null, Type1] gives
                        // "invalid,Type1".
                        evString = "invalid";
                    }
                }
            }
            else
            {
                // Only when no items are linked at all does the result come from the nearest
                // ancestor that has items.
                evString = GetEvidenceParent(compId, new Guid(frameworkId));
            }       

            return evString;
        }

        /// <summary>
        /// Loads the competency, then formats its parent's items the same way as EvidenceItems. If
        /// the parent has none, it recurses with the parent's id. Returns "" when the competency is
        /// not found or has no parent.
        /// </summary>
        public string GetEvidenceParent(Guid compId, Guid frameworkId)
        {
            var evString = "";
            var currentComp = Db.GetCompetencyById(compId);

            if (currentComp != null)
            {
                List<EvidenceItem> evidenceItems;

                if (currentComp.ParentId != null)
                {
                    evidenceItems = _em.GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId(currentComp.ParentId.Value, frameworkId, true).ToList();

                    if (evidenceItems.Count > 0)
                    {
                        foreach (var evItem in evidenceItems)
                        {
                            if (evItem.EvidenceType != null)
                            {
                                if (string.IsNullOrEmpty(evString))
                                {
                                    evString = evItem.EvidenceType.ToString();
                                }
                                else
                                {
                                    evString = evString + "," + evItem.EvidenceType.ToString();
                                }
                            }
                            else
                            {
                                evString = "invalid";
                            }
                        }
                    }
                    else
                    {
                        evString = GetEvidenceParent(currentComp.ParentId.Value, frameworkId);
                    }
                }
            }

            return evString;
        }

        [HttpPost]
        public string IsMandatory(string frameworkId, string competencyId, string isRoot)
        {
            // "1" if any directly linked item is Mandatory, otherwise "0".
            var isMandatory = "0";
            var compId = new Guid(competencyId);

            var evidenceItems = _em.GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId(compId, new Guid(frameworkId), true).ToList();

            // Ancestors are consulted only when the list is empty. Items that exist but are all
            // non-mandatory give "0" without checking the parent.
            if (evidenceItems.Count > 0)
            {
                foreach (var evItem in evidenceItems)
                {
                    if (evItem.Mandatory)
                    {
                        isMandatory = "1";
                    }
                }
            }
            else
            {
                isMandatory = GetEvidenceMandatoryParent(compId, new Guid(frameworkId));
            }

            return isMandatory;
        }

        /// <summary>
        /// Mirrors GetEvidenceParent: it checks the parent's items for any Mandatory flag, recurses
        /// when the parent has none, and returns "0" at the root or for an unknown competency.
        /// </summary>
        public string GetEvidenceMandatoryParent(Guid compId, Guid frameworkId)
        {
            var isMandatory = "0";
            var currentComp = Db.GetCompetencyById(compId);

            if (currentComp != null)
            {
                List<EvidenceItem> evidenceItems;

                if (currentComp.ParentId != null)
                {
                    evidenceItems = _em.GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId(currentComp.ParentId.Value, frameworkId, true).ToList();

                    if (evidenceItems.Count > 0)
                    {
                        foreach (var evItem in evidenceItems)
                        {
                            if (evItem.Mandatory)
                            {
                               isMandatory = "1";
                            }
                        }
                    }
                    else
                    {
                        isMandatory = GetEvidenceMandatoryParent(currentComp.ParentId.Value, frameworkId);
                    }
                }
            }

            return isMandatory;
        }

        [HttpPost]
        public string GetTarget(string frameworkId, string competencyId, string isRoot)
        {
            // The target comes straight from FrameworkContent.Target over the framework's content
            // list, with no ancestor fallback in this method.
            var allFw = CurrentFrameworkAsList(new Guid(frameworkId));

            return FrameworkContent.Target(competencyId, allFw);
        }

        /// <summary>
        /// levels is one comma-separated string. Each entry is resolved like LevelText, and entries
        /// that fail are dropped from the result.
        /// </summary>
        public JsonResult GetLevels(string frameworkId, string competencyId, string isRoot, string levels)
        {
            var levelTexts = new List<LevelTextModel>();
            Db = new FrameworkManagerDao(Context, Logger);
            var text = "";

            foreach (var level in levels.Split(','))
            {                
                try
                {
                    // Strips quotes, backslashes, slashes and brackets so array-like input parses.
                    // ["1","2"] splits into ["1" and "2"], which become 1 and 2.
                    var levelToLookup = level.Replace("'", "").Replace("\\", "").Replace("\"", "").Replace("/", "").Replace("]", "").Replace("[", "");
                    var levelToLookupAsInt = Convert.ToInt32(levelToLookup);

                    // Reloaded for every level because it sits inside the loop, and a bad
                    // frameworkId makes every entry fail.
                    var allFw = CurrentFrameworkAsList(new Guid(frameworkId));

                    text = FrameworkContent.LevelText(frameworkId, levelToLookupAsInt, competencyId, isRoot, allFw);

                    if (string.IsNullOrEmpty(text))
                    {
                        // As in LevelText, the last default row for the level wins when the
                        // framework has no text.
                        var defaultText = Db.GetFrameworkDefaultByLevelAsList(levelToLookupAsInt);

                        foreach (var def in defaultText)
                        {
                            text = def.Text;
                        }
                    }

                    // The entry is added only after every step above succeeds. A non-numeric level
                    // skips it through the empty catch.
                    var levelText = new LevelTextModel();
                    levelText.Level = levelToLookupAsInt;
                    levelText.Text = text;
                    levelTexts.Add(levelText);


                }
                catch (Exception)
                {
                }
            }

            // There is no HttpPost on this action, and AllowGet lets the JSON be returned to GET
            // requests.
            return Json(levelTexts, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public string GetThreshold(string type, string competencyId)
        {
            // "0" is returned when the competency is unknown or no threshold exists on it or any
            // ancestor.
            var threshold = "0";
            var comp = Db.GetCompetencyById(new Guid(competencyId));

            if (comp != null)
            {
                var thresholdObject = Db.GetThresholdByCompetencyAsList(comp);
                
                if (thresholdObject.Count > 0)
                {
                    foreach (var t in thresholdObject)
                    {
                        // "high" selects High, and any other type, including null, selects Low.
                        // The loop keeps the last row, and invariant culture keeps the text
                        // independent of the server's culture settings.
                        if (type == "high")
                        {
                            threshold = t.High.ToString(CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            threshold = t.Low.ToString(CultureInfo.InvariantCulture);
                        }
                    }
                }
                else
                {
                    // Only an empty threshold list triggers the ancestor search.
                    threshold = GetThresholdParent(comp, type);
                }
            }

            return threshold;
        }

        /// <summary>
        /// Takes a loaded Competency, fetches its parent and applies the same high/low selection.
        /// When the parent has no rows it recurses with the parent, ending at a root or a missing
        /// parent with "0".
        /// </summary>
        public string GetThresholdParent(Competency comp, string type)
        {
            var threshold = "0";

            if (comp != null)
            {
                if (comp.ParentId != null)
                {
                    var parent = Db.GetCompetencyById((Guid)comp.ParentId);
                    if (parent != null)
                    {
                        var thresholdObject = Db.GetThresholdByCompetencyAsList(parent);

                        if (thresholdObject.Count > 0)
                        {
                            foreach (var t in thresholdObject)
                            {
                                if (type == "high")
                                {
                                    threshold = t.High.ToString(CultureInfo.InvariantCulture);
                                }
                                else
                                {
                                    threshold = t.Low.ToString(CultureInfo.InvariantCulture);
                                }
                            }
                        }
                        else
                        {
                            threshold = GetThresholdParent(parent, type);
                        }
                    }
                }
            }

            return threshold;
        }

        [HttpPost]
        public string GetColour(string compId)
        {
            // "" means the competency is unknown, has no category, or the category has no
            // catalogue entries.
            var colour = "";
            var comp = Db.GetCompetencyById(new Guid(compId));

            if (comp != null && comp.Category != null)
            {
                // A category set to Guid.Empty is treated the same as no category.
                if (comp.Category != Guid.Empty)
                {
                    var compCat = Db.GetCompetencyCatalogueByCategoryAsList((Guid)comp.Category);

                    // When several catalogue entries share the category, the last one's HexColour
                    // is returned.
                    foreach (var cat in compCat)
                    {
                        colour = cat.HexColour;
                    }
                }
            }

            return colour;
        }

    }
}
