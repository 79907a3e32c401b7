/*
 * Reads competency categories and the root categories of systems, and saves a changed category
 * through the shared DB helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SYNEMEX.Data;

namespace SYNEMEX.Categories.Domain
{
    /// <summary>A competency category under the root category of a system (SystemCategory).</summary>
    public class Category
    {
        public Guid? Id { get; set; }
        public string Name { get; set; }

        public static Category GetById(Guid id)
        {
            return DB.GetById<Category>(id);
        }

        public static List<Category> GetByParentCategory(SystemCategory parent)
        {
            // A null parent gives an empty list and no query is run. Otherwise the children of
            // that root come back sorted by name.
            return parent == null
                ? new List<Category>()
                : DB.Query<Category>("SELECT * FROM Categories WHERE SystemCategory = @Id ORDER BY Name", new { parent.Id });
        }

        public void Save()
        {
            DB.Update(this);
        }
    }

    /// <summary>The root category of a system (BRAVAFEN, NORVILIA, IRO, ...).</summary>
    public class SystemCategory
    {
        public Guid? Id { get; set; }

        public static SystemCategory GetByName(string name)
        {
            // FirstOrDefault returns null when no root category has this name.
            return DB.Query<SystemCategory>("SELECT * FROM SystemCategories WHERE Name = @name", new { name }).FirstOrDefault();
        }
    }
}
