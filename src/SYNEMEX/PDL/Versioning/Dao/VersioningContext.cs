/*
 * Reads and writes Versioning rows through the DB helper. The two queries return a version chain
 * by framework (ObjectId) or by chain start (SourceObjectId), sorted by Version ascending. The
 * other three methods pass a single row straight to insert, update or delete.
 */
using System;
using System.Linq;
using SYNEMEX.Data;

namespace SYNEMEX.PDL.Versioning.Dao
{
    public class VersioningContext
    {
        public IQueryable<Domain.Versioning> GetAllVersionsByObjectId(Guid objectId)
        {
            // AsQueryable wraps rows already fetched, so further LINQ runs in memory.
            return DB.Query<Domain.Versioning>("SELECT * FROM Versionings WHERE ObjectId = @objectId ORDER BY Version", new { objectId }).AsQueryable();
        }

        public IQueryable<Domain.Versioning> GetAllVersionsBySourceObjectId(Guid sourceObjectId)
        {
            return DB.Query<Domain.Versioning>("SELECT * FROM Versionings WHERE SourceObjectId = @sourceObjectId ORDER BY Version", new { sourceObjectId }).AsQueryable();
        }

        public void SaveVersion(Domain.Versioning version)
        {
            DB.Insert(version);
        }

        public void UpdateVersion(Domain.Versioning version)
        {
            DB.Update(version);
        }

        public void DeleteVersion(Domain.Versioning version)
        {
            DB.Delete(version);
        }
    }
}
