using System;

namespace SYNEMEX.Database.DAO.Components.Organisations.Models
{
    /// <summary>Links a framework to the organisation that owns it.</summary>
    public class OrganisationFramework
    {
        public Guid? Id { get; set; }
        public Guid FrameworkId { get; set; }
        public Guid OrganisationId { get; set; }
        public Guid CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
    }
}
