using System;

namespace SYNEMEX.Database.DAO.Components.FrameworkManager.Models
{
    /// <summary>The description (and optional colour) of one level of a competency.</summary>
    public class AssessmentCriteria
    {
        public Guid? Id { get; set; }
        public Guid CompetencyId { get; set; }
        public Guid? AssessmentTemplateId { get; set; }
        public int Level { get; set; }
        public string Text { get; set; }
        public string HexColour { get; set; }
        public DateTimeOffset Updated { get; set; }

        public Competency Competency { get; set; }
    }
}
