/*
 * High and low bounds for one competency, stored in the Thresholds table and read, saved and
 * deleted per competency.
 */
using System;

namespace SYNEMEX.Database.DAO.Components.FrameworkManager.Models
{
    public class Threshold
    {
        public Guid? Id { get; set; }
        public Guid CompetencyId { get; set; }
        public int High { get; set; }
        public int Low { get; set; }
    }
}
