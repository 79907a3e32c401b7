/*
 * Thin wrappers that pass assessment templates, groups and assessments to the shared DB helpers.
 */
using System;
using SYNEMEX.Data;
using SYNEMEX.PDL.CompetencyAssessment.Domain;

namespace SYNEMEX.PDL.CompetencyAssessment.Dao
{
    public class CompetencyAssessmentContext
    {
        public AssessmentTemplate GetAssessmentTemplateById(Guid id)
        {
            // Returns null when no template has this id.
            return DB.GetById<AssessmentTemplate>(id);
        }

        public void UpdateAssessmentTemplate(AssessmentTemplate template)
        {
            DB.Update(template);
        }

        public void DeleteAssessmentTemplate(AssessmentTemplate template)
        {
            DB.Delete(template);
        }

        public AssessmentGroup SaveAssessmentGroup(AssessmentGroup group)
        {
            // Insert gives the group a new Id when it has none and returns the same object, so the
            // caller can read that Id.
            return DB.Insert(group);
        }

        public void SaveAssessment(Assessment assessment)
        {
            DB.Insert(assessment);
        }
    }
}
