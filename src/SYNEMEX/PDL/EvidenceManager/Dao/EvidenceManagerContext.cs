/*
 * Each query opens its own connection and returns a loaded list wrapped as an IQueryable, so any
 * further LINQ filtering runs in memory, not in SQL.
 */
using System;
using System.Linq;
using SYNEMEX.Data;
using SYNEMEX.PDL.EvidenceManager.Domain;

namespace SYNEMEX.PDL.EvidenceManager.Dao
{
    /// <summary>
    /// Reads and writes evidence items and their responses. The bool of the queries keeps only
    /// active items when true.
    /// </summary>
    public class EvidenceManagerContext
    {
        public IQueryable<EvidenceItem> GetAllEvidenceItemsByPrimaryObjectId(Guid primaryObjectId, bool activeOnly)
        {
            // With activeOnly false, NOT @activeOnly is true for every row, so inactive items are
            // included. With true, only rows where Active is set pass.
            return DB.Query<EvidenceItem>("SELECT * FROM EvidenceItems WHERE PrimaryObjectId = @primaryObjectId AND (Active OR NOT @activeOnly)",
                new { primaryObjectId, activeOnly }).AsQueryable();
        }

        public IQueryable<EvidenceItem> GetAllEvidenceItemsBySecondaryObjectId(Guid secondaryObjectId, bool activeOnly)
        {
            return DB.Query<EvidenceItem>("SELECT * FROM EvidenceItems WHERE SecondaryObjectId = @secondaryObjectId AND (Active OR NOT @activeOnly)",
                new { secondaryObjectId, activeOnly }).AsQueryable();
        }

        public IQueryable<EvidenceItem> GetAllEvidenceItemsByPrimaryObjectIdandBySecondaryObjectId(Guid primaryObjectId, Guid secondaryObjectId, bool activeOnly)
        {
            // Both ids must match, and the active filter works as in the single-id queries.
            return DB.Query<EvidenceItem>("SELECT * FROM EvidenceItems WHERE PrimaryObjectId = @primaryObjectId AND SecondaryObjectId = @secondaryObjectId AND (Active OR NOT @activeOnly)",
                new { primaryObjectId, secondaryObjectId, activeOnly }).AsQueryable();
        }

        public IQueryable<EvidenceResponse> GetAllEvidenceResponsesByEvidenceItemId(Guid evidenceItemId)
        {
            return DB.Query<EvidenceResponse>("SELECT * FROM EvidenceResponses WHERE EvidenceItemId = @evidenceItemId", new { evidenceItemId }).AsQueryable();
        }

        public void SaveEvidenceItem(EvidenceItem item)
        {
            // Insert gives the item a new Id when it has none.
            DB.Insert(item);
        }

        public void UpdateEvidenceItem(EvidenceItem item)
        {
            DB.Update(item);
        }

        public void DeleteEvidenceItem(EvidenceItem item)
        {
            // Deletes by the item's Id alone; no other fields of the object are compared.
            DB.Delete(item);
        }

        public void DeleteEvidenceResponse(EvidenceResponse response)
        {
            DB.Delete(response);
        }
    }
}
