/*
 * Data of assessment templates, groups and assessments. Each maps to the plural of its class name,
 * and its plain properties are the columns.
 */
using System;

namespace SYNEMEX.PDL.CompetencyAssessment.Domain
{
    /// <summary>A self-assessment template of the larger system and the framework built for it.</summary>
    public class AssessmentTemplate
    {
        public Guid? Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Null when no framework is linked to the template.
        /// </summary>
        public Guid? Framework { get; set; }
    }

    public class AssessmentGroup
    {
        /// <summary>
        /// Open is the first member, so a new group's Status is Open even when it is never set.
        /// </summary>
        public enum GroupStatus
        {
            Open
        }

        public Guid? Id { get; set; }
        public Guid AssessmentTemplateId { get; set; }
        public Guid UserId { get; set; }
        public GroupStatus Status { get; set; }
        public DateTime Updated { get; set; }
    }

    public class Assessment
    {
        /// <summary>
        /// For the same reason, a new assessment starts as Open.
        /// </summary>
        public enum AssessmentStatus
        {
            Open
        }

        public enum AssessmentType
        {
            Behavioural
        }

        public Guid? Id { get; set; }
        public Guid AssessmentTemplateId { get; set; }
        public Guid? Group { get; set; }
        public Guid UserId { get; set; }
        public AssessmentStatus Status { get; set; }
        public AssessmentType Type { get; set; }
        public DateTime? DateStarted { get; set; }
        public DateTime LastDateUpdated { get; set; }
    }
}
