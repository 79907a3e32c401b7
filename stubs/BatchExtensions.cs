// Stand-in for the EntityFramework.Extended package (not served by the package registry here):
// the batch Delete, which deletes the rows that a query selects.
using System.Linq;
using SYNEMEX.Data;

namespace EntityFramework.Extensions
{
    public static class BatchExtensions
    {
        public static int Delete<T>(this IQueryable<T> source) where T : class
        {
            var rows = source.ToList();
            foreach (var row in rows)
            {
                DB.Delete(row);
            }
            return rows.Count;
        }
    }
}
