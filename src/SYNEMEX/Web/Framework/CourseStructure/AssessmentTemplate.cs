using System;
using System.Collections.Generic;
using SYNEMEX.Data;

namespace SYNEMEX.Web.Framework.CourseStructure
{
    /// <summary>An assessment package of the larger system's courses (table AssessmentPackages).</summary>
    public class AssessmentTemplate
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string PackagePath { get; set; }

        /// <summary>Templates whose name contains filter, sorted by "date" (creation) or name.</summary>
        public static IEnumerable<AssessmentTemplate> GetAllAssessmentTemplatesByFilter(string filter, string sort, bool ascending)
        {
            return DB.Query<AssessmentTemplate>("SELECT * FROM AssessmentPackages WHERE Name ILIKE '%' || @filter || '%' ORDER BY " +
                (sort == "date" ? "Created" : "Name") + (ascending ? "" : " DESC"), new { filter });
        }
    }
}
