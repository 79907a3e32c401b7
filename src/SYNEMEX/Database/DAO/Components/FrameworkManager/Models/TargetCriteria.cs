using System;

namespace SYNEMEX.Database.DAO.Components.FrameworkManager.Models
{
    /// <summary>The target level of a competency in a framework (ObjectId).</summary>
    public class TargetCriteria
    {
        public Guid? Id { get; set; }
        public Guid CompetencyId { get; set; }
        public Guid? ObjectId { get; set; }
        public int Target { get; set; }
        public DateTimeOffset Updated { get; set; }
    }
}
