/*
 * Loads one JobRole record by its Guid through the shared DB helper.
 */
using System;
using SYNEMEX.Data;
using SYNEMEX.Database.DAO.Components.JobRoles.Models;

namespace SYNEMEX.PDL.JobRoles
{
    public class JobRoleDao
    {
        public JobRole GetJobRoleById(Guid id)
        {
            return DB.GetById<JobRole>(id);
        }
    }
}
