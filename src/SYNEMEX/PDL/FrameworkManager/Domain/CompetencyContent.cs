/*
 * Copies one competency and all its descendants into a target framework, with assessment criteria
 * per level, evidence items and a target value for each copy. Save makes the top copy and picks
 * its parent, then hands each source child to SaveCompetency. SaveCompetency repeats the same
 * steps and recurses depth-first, passing the new copy down as the parent so the copied tree keeps
 * the source's shape. Level texts and targets are read from the supplied framework query through
 * FrameworkContent. When a source competency has no evidence of its own, evidence comes from the
 * nearest ancestor that has some through ParentEvidence, or else from the source framework's root
 * competencies.
 */
using SYNEMEX.PDL.EvidenceManager.Dao;
using SYNEMEX.PDL.EvidenceManager.Domain;
using SYNEMEX.PDL.FrameworkManager.Dao;
using SYNEMEX.PDL.FrameworkManager.Domain;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace SYNEMEX.PDL.FrameworkManager.Domain
{
    /// <summary>
    /// Copies a competency subtree into another framework. Everything goes through the two static
    /// properties below, which give each use a new context, so no two calls or requests share one.
    /// </summary>
    public class CompetencyContent
    {
        private static EvidenceManagerContext _em { get { return new EvidenceManagerContext(); } }
        private static FrameworkManagerContext _db { get { return new FrameworkManagerContext(); } }
        
        /// <summary>
        /// compId is the source competency id and id is the target framework id; both, and parentId
        /// when given, are parsed with new Guid, which throws FormatException on a malformed
        /// string. The returned string is the Id read from _cmp1, the object handed to
        /// SaveCompetency, not from the returned saved value; children are likewise parented to
        /// _cmp1.Id.
        /// </summary>
        public static string Save(string compId, string id, string parentId, FrameworkTemplate fw, IQueryable<FrameworkTemplate> CurrentFramework)
        {

            var parent = new Competency();
            var Comp = _db.GetCompetencyById(new Guid(compId));



            // With no parentId, the copy hangs under the last competency whose parent is the
            // target framework id. If there is none, parent stays the empty Competency created above.
            if (string.IsNullOrEmpty(parentId))
            {
                var rootCompetencies = _db.GetCompetenciesByParentId(new Guid(id));
                foreach(var competency in rootCompetencies)
                {
                    parent = competency;
                }
                
            }

            else
            {
                
                parent = _db.GetCompetencyById(new Guid(parentId));

            }
                // Copies keep pointing at the first competency in a chain: copying A (no
                // RelationshipId) gives B with RelationshipId A.Id, and copying B gives C with
                // RelationshipId A.Id again rather than B.Id.
                var _relation = Comp.RelationshipId != null ? Comp.RelationshipId.GetValueOrDefault() : Comp.Id;
                var _cmp1 = new Competency()
                {
                    Name = Comp.Name,
                    Description = Comp.Description,
                    Framework = new Guid(id),
                    Category = Comp.Category,
                    ParentId = parent.Id,
                    RelationshipId = _relation
                };
                var saved = _db.SaveCompetency(_cmp1);
           

            // A missing bound falls back to 0 or 4, so the loop below runs five passes, levels 0
            // to 4 inclusive; MinLevel 1 and MaxLevel 3 give levels 1, 2 and 3.
            int minLevel = fw.MinLevel != null ? fw.MinLevel.GetValueOrDefault() : 0;
            int maxLevel = fw.MaxLevel != null ? fw.MaxLevel.GetValueOrDefault() : 4;

            var all = CurrentFramework;

            for (int i = minLevel; i <= maxLevel; i++)
            {

                string text = "";
                // Competencies with a Category get their text from LevelText and the rest from
                // SameLevelText; both receive the template id, the level, the source competency id
                // and "No".
                if (Comp.Category != null)
                {
                    text = FrameworkContent.LevelText(fw.Id.ToString(), i, Comp.Id.ToString(), "No", all);
                }
                else
                {
                    text = FrameworkContent.SameLevelText(fw.Id.ToString(), i, Comp.Id.ToString(), "No", all);
                }


                if (string.IsNullOrEmpty(text))
                {
                    // Fallback to stored defaults for this level; with several rows the loop
                    // leaves the last row's text, and with none text stays empty and the level
                    // gets no criteria.
                    var defs = _db.GetFrameworkDefaultByLevel(i);
                    foreach (var def in defs)
                    {
                        text = def.Text;
                    }
                }


                if (!string.IsNullOrEmpty(text))
                {                  
                // Criteria are only written when the saved copy has an Id to reference.
                if (saved.Id != null)
                    {
                        var newLevel = new AssessmentCriteria();
                        newLevel.CompetencyId = saved.Id.Value;
                        newLevel.Level = i;
                        // Removes every occurrence of the "|||overide" marker anywhere in the text
                        // before storing it.
                        newLevel.Text = text.Replace("|||overide", "");
                        newLevel.Updated = DateTimeOffset.UtcNow;
                        newLevel.AssessmentTemplateId = null;                        
                        _db.SaveAssessmentCriteria(newLevel);
                    }
                }

            }

            var hasOwnEvidence = false;

            // Evidence of the source competency within its own framework is re-keyed to the new
            // copy and the target framework; finding any item at all skips the fallbacks below.
            var _evidenceRaw = _em.GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId(Comp.Id.Value, Comp.Framework, true).ToList();
            foreach (var item in _evidenceRaw)
            {
                    hasOwnEvidence = true;
                    var _e1 = new EvidenceItem();
                    _e1.PrimaryObjectId = saved.Id.Value;
                    _e1.SecondaryObjectId = new Guid(id);
                    _e1.EvidenceType = item.EvidenceType;
                    _e1.Active = item.Active;
                    _e1.Mandatory = item.Mandatory;
                    _e1.Updated = DateTime.UtcNow;
                    _em.SaveEvidenceItem(_e1);
                }


                // The fallbacks apply only to a competency that has both a Category and a
                // ParentId; otherwise a copy without its own evidence gets none.
                if (hasOwnEvidence == false)
                {
                    if (Comp.Category != null)
                {
                    if (Comp.ParentId != null)
                    {
                        var _evidence = ParentEvidence(Comp.ParentId.Value,saved.Id.Value, Comp.Framework,new Guid(id));

                         if (_evidence == false)
                            {
                            // Last resort: competencies whose ParentId is the source framework id,
                            // that is its root competencies, and the evidence of every one of them
                            // is copied onto the new competency.
                            var _crits = _db.GetCompetenciesByParentId(Comp.Framework).ToList();
                            if (_crits.Count > 0)
                                {
                                    foreach (var _crit in _crits.ToList())
                                        {
                                            var _evidenceRaw2 = _em.GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId(_crit.Id.Value, _crit.Framework, true).ToList();
                                            foreach (var item2 in _evidenceRaw2)
                                            {
                                            var _e1 = new EvidenceItem();
                                            _e1.PrimaryObjectId = saved.Id.Value;
                                            _e1.SecondaryObjectId = new Guid(id);
                                            _e1.EvidenceType = item2.EvidenceType;
                                            _e1.Active = item2.Active;
                                            _e1.Mandatory = item2.Mandatory;
                                            _e1.Updated = DateTime.UtcNow;
                                            _em.SaveEvidenceItem(_e1);
                                            }
                                        }
                                }
                            }
                        
                    }
                }
                }

               

                // The target comes from the framework query for the source competency; when
                // present it is converted with Convert.ToInt32 and stored against the new copy and
                // the target framework.
                var target = FrameworkContent.Target(Comp.Id.ToString(), all);

                if (target != null)
                {
                    var ctrl = new TargetCriteria();
                    ctrl.CompetencyId = saved.Id.Value;
                    ctrl.Target = Convert.ToInt32(target);
                    ctrl.ObjectId = new Guid(id);
                    ctrl.Updated = DateTimeOffset.UtcNow;
                    _db.SaveTargetCriteria(ctrl);
                }
            
           

            

            //save any child criteria

            var cmpChildrens = _db.GetCompetenciesByParentId(Comp.Id.Value).ToList();


            foreach(var child in cmpChildrens)
            {
                // Each direct child of the source is copied under the new copy; fw and the
                // framework query pass down unchanged.
                SaveCompetency(child, id, _cmp1, fw, all);
            }
           

            return _cmp1.Id.ToString();


        }

        /// <summary>
        /// Copies one source node into frwId under parent (already a copy), with the same level,
        /// evidence and target steps as Save, then recurses into the node's children. Despite its
        /// name, compId is the source Competency itself.
        /// </summary>
        public static void SaveCompetency(Competency compId, string frwId, Competency parent, FrameworkTemplate fw, IQueryable<FrameworkTemplate> currentFramework)
        {
            // A null fw is replaced by an empty template, so the level range falls back to 0 to 4;
            // the original fw, possibly null, is still what the recursive calls receive, and each
            // of them substitutes again.
            var frwk = fw ?? new FrameworkTemplate();
            // Same chain rule as in Save: an existing RelationshipId is kept, otherwise the
            // source's own Id is used.
            var _relation = compId.RelationshipId != null ? compId.RelationshipId.GetValueOrDefault() : compId.Id;
            var _cmp1 = new Competency()
            {
                Name = compId.Name,
                Description = compId.Description,
                Framework = new Guid(frwId),
                Category = compId.Category,
                ParentId = parent.Id,
                RelationshipId = _relation
            };
            var saved = _db.SaveCompetency(_cmp1);

            int minLevel = frwk.MinLevel != null ? frwk.MinLevel.GetValueOrDefault() : 0;
            int maxLevel = frwk.MaxLevel != null ? frwk.MaxLevel.GetValueOrDefault() : 4;


            var all = currentFramework;
            for (int i = minLevel; i <= maxLevel; i++)
            {

                string text = "";
                if (compId.Category != null)
                {
                    text = FrameworkContent.LevelText(frwk.Id.ToString(), i, compId.Id.ToString(), "No", all);
                }
                else
                {
                    text = FrameworkContent.SameLevelText(frwk.Id.ToString(), i, compId.Id.ToString(), "No", all);
                }

                // Stored defaults only fill levels where the framework query yields no text; the
                // last default row for the level wins.
                if (string.IsNullOrEmpty(text))
                {
                    var defs = _db.GetFrameworkDefaultByLevel(i);
                    foreach (var def in defs)
                    {
                        text = def.Text;
                    }
                }



                if (!string.IsNullOrEmpty(text))
                {
                    if (saved.Id != null)
                    {
                        var newLevel = new AssessmentCriteria();
                        newLevel.CompetencyId = saved.Id.Value;
                        newLevel.Level = i;
                        newLevel.Text = text.Replace("|||overide", "");
                        newLevel.Updated = DateTimeOffset.UtcNow;
                        newLevel.AssessmentTemplateId = null;                        
                        _db.SaveAssessmentCriteria(newLevel);
                    }
                }
            
            }



            var hasOwnEvidence = false;

            // Any evidence found here marks the node as having its own, so neither ParentEvidence
            // nor the root-competency fallback runs for it.
            var _evidenceRaw = _em.GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId(compId.Id.Value, compId.Framework, true).ToList();
            foreach (var item in _evidenceRaw)
            {
                hasOwnEvidence = true;
                var _e1 = new EvidenceItem();
                _e1.PrimaryObjectId = saved.Id.Value;
                _e1.SecondaryObjectId = new Guid(frwId);
                _e1.EvidenceType = item.EvidenceType;
                _e1.Active = item.Active;
                _e1.Mandatory = item.Mandatory;
                _e1.Updated = DateTime.UtcNow;
                _em.SaveEvidenceItem(_e1);
            }


            if (hasOwnEvidence == false)
            {
                if (compId.Category != null)
                {
                    if (compId.ParentId != null)
                    {
                        var _evidence = ParentEvidence(compId.ParentId.Value, saved.Id.Value, compId.Framework, new Guid(frwId));

                        if (_evidence == false)
                        {
                            // Root competencies of the source framework, found by using the
                            // framework id as a ParentId, as in the Save fallback.
                            var _crits = _db.GetCompetenciesByParentId(compId.Framework).ToList();
                            if (_crits.Count > 0)
                            {
                                foreach (var _crit in _crits.ToList())
                                {
                                    var _evidenceRaw2 = _em.GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId(_crit.Id.Value, _crit.Framework, true).ToList();
                                    foreach (var item2 in _evidenceRaw2)
                                    {
                                        var _e1 = new EvidenceItem();
                                        _e1.PrimaryObjectId = saved.Id.Value;
                                        _e1.SecondaryObjectId = new Guid(frwId);
                                        _e1.EvidenceType = item2.EvidenceType;
                                        _e1.Active = item2.Active;
                                        _e1.Mandatory = item2.Mandatory;
                                        _e1.Updated = DateTime.UtcNow;
                                        _em.SaveEvidenceItem(_e1);
                                    }
                                }
                            }

                        }

                    }
                }
            }




            var target = FrameworkContent.Target(compId.Id.ToString(), all);

            if (target != null)
            {
                var ctrl = new TargetCriteria();
                ctrl.CompetencyId = saved.Id.Value;
                ctrl.Target = Convert.ToInt32(target);
                ctrl.ObjectId = new Guid(frwId);
                ctrl.Updated = DateTimeOffset.UtcNow;
                _db.SaveTargetCriteria(ctrl);
            }


            //save any child criteria

            var cmpChildrens = _db.GetCompetenciesByParentId(compId.Id.Value).ToList();


            foreach (var child in cmpChildrens)
            {
                // Recursion goes as deep as the source tree; each level adds one database round
                // per step above.
                SaveCompetency(child, frwId, _cmp1, fw, all);
            }


        }


        /// <summary>
        /// Walks up from the competency comptency through its ParentId chain and copies the
        /// evidence of the first ancestor that has any in framework onto curComp under
        /// newFramework. Returns true once something is copied, and false if the chain ends first:
        /// the id is not found, has no Id, or has no ParentId. Example: for C under B under A, a
        /// call with B finds nothing, calls itself with A, copies A's two items and returns true.
        /// </summary>
        public static bool ParentEvidence(Guid comptency, Guid curComp, Guid framework, Guid newFramework)
        {
            var evi = false;

            var parent = _db.GetCompetencyById(comptency);
            if(parent != null)
            {
                if (parent.Id != null)
                {
                    var _evidence = _em.GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId(parent.Id.Value, framework, true).ToList();

                    if (_evidence.Count > 0)
                    {
                        foreach (var item in _evidence.ToList())
                        {
                            var _e1 = new EvidenceItem();
                            _e1.PrimaryObjectId = curComp;
                            _e1.SecondaryObjectId = newFramework;
                            _e1.EvidenceType = item.EvidenceType;
                            _e1.Active = item.Active;
                            _e1.Mandatory = item.Mandatory;
                            _e1.Updated = DateTime.UtcNow;
                            _em.SaveEvidenceItem(_e1);
                        }
                        // Only the nearest ancestor with evidence contributes; ancestors above it
                        // are not visited.
                        return true;
                    }
                    else
                    {
                        if (parent.ParentId != null)
                        {
                            // The recursive result is passed back up unchanged, so a true from any
                            // level reaches the first caller.
                            evi = ParentEvidence(parent.ParentId.Value, curComp, framework, newFramework);
                        }
                    }
                }
               
            }
            return evi;
            
         }

    }
}
