/*
 * Reads organisations from the Organisations table through DB queries and walks their tree.
 * Children queries below a node, GetImmediateParent loads the node above by ParentId, and
 * GetFirstOrganisationForUser joins Users to find a user's organisation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SYNEMEX.Data;

namespace SYNEMEX.PDL.Organisations.Domain
{
    /// <summary>An organisation of the larger system, in a tree (ParentId); read only here.</summary>
    public class Organisation
    {
        public Guid? Id { get; set; }
        public string Name { get; set; }
        public Guid? ParentId { get; set; }

        /// <summary>The direct child organisations.</summary>
        public List<Organisation> Children
        {
            // Runs a new query on every read, sorted by name, and caches nothing.
            get { return DB.Query<Organisation>("SELECT * FROM Organisations WHERE ParentId = @Id ORDER BY Name", new { Id }); }
        }

        public static IEnumerable<Organisation> GetAll()
        {
            return DB.Query<Organisation>("SELECT * FROM Organisations ORDER BY Name");
        }

        public static Organisation GetById(Guid id)
        {
            return DB.GetById<Organisation>(id);
        }

        public static Organisation GetFirstOrganisationForUser(Guid userId)
        {
            // Only the first row is used, and a user with no match gives null.
            return DB.Query<Organisation>("SELECT o.* FROM Organisations o JOIN Users u ON u.Organisation = o.Id WHERE u.Id = @userId",
                new { userId }).FirstOrDefault();
        }

        public T GetImmediateParent<T>()
        {
            // A root, with no ParentId, gives default(T), which is null for a class type.
            return ParentId == null ? default(T) : DB.GetById<T>(ParentId.Value);
        }
    }
}
