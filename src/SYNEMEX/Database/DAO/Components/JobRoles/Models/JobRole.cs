using System;

namespace SYNEMEX.Database.DAO.Components.JobRoles.Models
{
    /// <summary>A job role of the larger system; read only here.</summary>
    public class JobRole
    {
        public Guid? Id { get; set; }
        public string Name { get; set; }
    }
}
