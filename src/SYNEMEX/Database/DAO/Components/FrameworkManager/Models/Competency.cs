using System;
using System.Collections.Generic;

namespace SYNEMEX.Database.DAO.Components.FrameworkManager.Models
{
    /// <summary>
    /// A node of a framework's competency tree (table Competencies): a category when Category is
    /// set, otherwise a competence.
    /// </summary>
    public class Competency
    {
        public enum CompetencyType
        {
            NotSet,
            Assessment,
            Unknown
        }

        public Guid? Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Guid? Category { get; set; }
        public Guid Framework { get; set; }
        public Guid? ParentId { get; set; }
        public Guid? RelationshipId { get; set; }
        public int? AssessmentId { get; set; }
        public string Url { get; set; }
        public CompetencyType? CompType { get; set; }

        public List<AssessmentCriteria> AssessmentCriterias { get; set; }
        public List<TargetCriteria> TargetCriterias { get; set; }
    }
}
