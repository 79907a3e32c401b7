using System;
using SYNEMEX.Data;

namespace SYNEMEX.PDL.JobRoles
{
    /// <summary>A job role of the larger system; read only here.</summary>
    public class JobRole
    {
        public Guid? Id { get; set; }
        public string Name { get; set; }
    }

    public class JobRoleDao
    {
        public JobRole GetJobRoleById(Guid id)
        {
            return DB.GetById<JobRole>(id);
        }
    }
}
