/*
 * Collects new organisation-framework links and tasks in one shared list and inserts them when
 * SaveChanges runs. Where and Find read the database directly, so they do not see a row that was
 * added but not yet saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SYNEMEX.Data;
using SYNEMEX.Database.DAO.Components.Organisations.Models;
using SYNEMEX.PDL.Versioning.Domain;

namespace SYNEMEX.Database.DAO
{
    /// <summary>
    /// The unit of work: rows added to its tables are written by SaveChanges.
    /// </summary>
    public class SYNEMEXContext : IDisposable
    {
        private readonly List<object> _added = new List<object>();

        public SYNEMEXContext()
        {
            OrganisationFrameworks = new DbTable<OrganisationFramework>(_added);
            Tasks = new DbTable<Task>(_added);
        }

        public DbTable<OrganisationFramework> OrganisationFrameworks { get; private set; }
        public DbTable<Task> Tasks { get; private set; }

        public int SaveChanges()
        {
            var count = _added.Count;
            // Using dynamic makes DB.Insert take T from each row's runtime type, so each row goes
            // to its own table with its own columns.
            foreach (dynamic row in _added)
            {
                DB.Insert(row);
            }
            // Each insert uses its own connection. If one fails, the rows before it are already
            // written and the list is not cleared.
            _added.Clear();
            return count;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>One table of the context.</summary>
    public class DbTable<T>
    {
        private readonly List<object> _added;

        public DbTable(List<object> added)
        {
            _added = added;
        }

        public IQueryable<T> Where(Func<T, bool> predicate)
        {
            // Loads the whole table and filters it in memory with the delegate.
            return DB.Query<T>("SELECT * FROM " + DB.Table(typeof(T))).Where(predicate).AsQueryable();
        }

        public T Find(Guid id)
        {
            return DB.GetById<T>(id);
        }

        public void Add(T row)
        {
            _added.Add(row);
        }
    }
}
