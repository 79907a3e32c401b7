/*
 * Finds one framework's competencies, or every framework's for Target, by comparing Id strings. It
 * reads level texts from AssessmentCriterias and targets from TargetCriterias, climbing ParentId
 * links when a competency has none of its own. LevelText and SameLevelText narrow the search to
 * one framework through Competencies. Target flattens all frameworks in data, so a parent is found
 * even in another framework. Find and OwnText return null instead of throwing, so a missing
 * framework, competency or level ends as null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SYNEMEX.Database.DAO.Components.FrameworkManager.Models;

namespace SYNEMEX.PDL.FrameworkManager.Domain
{
    /// <summary>
    /// Resolves level texts and targets from a framework's loaded data
    /// (FrameworkManagerDao.GetAllFrameworkTemplateObject). A text taken from an ancestor ends
    /// with the marker "|||overide"; null means nothing was found.
    /// </summary>
    public static class FrameworkContent
    {
        private const string Inherited = "|||overide";

        /// <summary>
        /// The competency's own text for the level, else the nearest ancestor's (not for a root,
        /// isRoot "Yes").
        /// </summary>
        public static string LevelText(string frameworkId, int level, string competencyId, string isRoot, IEnumerable<FrameworkTemplate> data)
        {
            var competencies = Competencies(frameworkId, data);
            var competency = Find(competencies, competencyId);
            var text = OwnText(competency, level);
            // An own text returns without the marker. A root stops here even when text is null, so
            // a root never inherits.
            if (text != null || isRoot == "Yes")
            {
                return text;
            }
            // Each pass swaps competency for its parent. A parent missing from this framework's
            // list makes competency null and ends the loop. Example: Weld has no level 1 text and
            // its parent Tech has "Basics", so one pass returns "Basics|||overide".
            while (competency != null && text == null)
            {
                competency = competencies.FirstOrDefault(c => c.Id == competency.ParentId);
                text = OwnText(competency, level);
            }
            // Only a text found on an ancestor gets the marker appended.
            return text == null ? null : text + Inherited;
        }

        /// <summary>The competency's own text for the level only.</summary>
        public static string SameLevelText(string frameworkId, int level, string competencyId, string isRoot, IEnumerable<FrameworkTemplate> data)
        {
            return OwnText(Find(Competencies(frameworkId, data), competencyId), level);
        }

        /// <summary>The competency's target, else the nearest ancestor's.</summary>
        public static string Target(string competencyId, IEnumerable<FrameworkTemplate> data)
        {
            // A null data or a null Competencies list counts as empty, so an unknown competency
            // gives null.
            var competencies = (data ?? Enumerable.Empty<FrameworkTemplate>()).SelectMany(f => f.Competencies ?? new List<Competency>()).ToList();
            var competency = Find(competencies, competencyId);
            while (competency != null)
            {
                // Only the first target criterion of a competency counts.
                var target = (competency.TargetCriterias ?? new List<TargetCriteria>()).FirstOrDefault();
                if (target != null)
                {
                    return target.Target.ToString();
                }
                // With no target of its own, the search moves to the parent, and it ends when no
                // competency has that Id.
                competency = competencies.FirstOrDefault(c => c.Id == competency.ParentId);
            }
            return null;
        }

        private static List<Competency> Competencies(string frameworkId, IEnumerable<FrameworkTemplate> data)
        {
            // Ids are compared in their ToString form, so frameworkId must match that exact text.
            var framework = (data ?? Enumerable.Empty<FrameworkTemplate>()).FirstOrDefault(f => f.Id.ToString() == frameworkId);
            return framework == null || framework.Competencies == null ? new List<Competency>() : framework.Competencies;
        }

        private static Competency Find(List<Competency> competencies, string competencyId)
        {
            return competencies.FirstOrDefault(c => c.Id.ToString() == competencyId);
        }

        private static string OwnText(Competency competency, int level)
        {
            // Criteria with empty text are skipped, so an empty entry acts as absent and lets an
            // ancestor's text through.
            var criteria = competency == null || competency.AssessmentCriterias == null
                ? null
                : competency.AssessmentCriterias.FirstOrDefault(a => a.Level == level && !string.IsNullOrEmpty(a.Text));
            return criteria == null ? null : criteria.Text;
        }
    }
}
