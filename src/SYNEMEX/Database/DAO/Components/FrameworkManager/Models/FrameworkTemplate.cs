/*
 * Holds one framework row together with its competency tree. Equality and hashing go by Id, so two
 * separate loads of the same framework compare equal. Dapper passes the enum properties to the
 * database as their integer values.
 */
using System;
using System.Collections.Generic;

namespace SYNEMEX.Database.DAO.Components.FrameworkManager.Models
{
    /// <summary>
    /// A competency framework (table FrameworkTemplates). Its root competency has ParentId equal
    /// to the framework's Id.
    /// </summary>
    public class FrameworkTemplate
    {
        /// <summary>
        /// Rows store each status as its position in this list, for example Draft as 0 and Archived
        /// as 3. Inserting a member or changing the order here would change what stored rows mean.
        /// </summary>
        public enum FrameworkStatus
        {
            Draft,
            InProgress,
            Published,
            Archived,
            Individual,
            Update,
            Expired,
            Development,
            Live,
            Created,
            Active
        }

        /// <summary>
        /// The DAO pairs JobRole and Task with TypeId, which then holds the job role's or the
        /// task's Id. As with the statuses, the position of each member is what gets stored.
        /// </summary>
        public enum FrameworkType
        {
            Manual,
            Skills,
            Individual,
            JobRole,
            Task
        }

        public enum OrderBy
        {
            Name,
            Position
        }

        /// <summary>
        /// Null until DB.Insert assigns a new Guid.
        /// </summary>
        public Guid? Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Guid Author { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public Guid Organisation { get; set; }
        public FrameworkStatus Status { get; set; }
        public FrameworkType Type { get; set; }
        public Guid? TypeId { get; set; }
        public int Version { get; set; }
        public Guid? OriginalFramework { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset Updated { get; set; }
        public DateTime Availability { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public int? MinLevel { get; set; }
        public int? MaxLevel { get; set; }
        public OrderBy LevelOrderBy { get; set; }
        /// <summary>
        /// The published-master query tests this bool column together with a Published status.
        /// </summary>
        public bool Master { get; set; }
        public bool Public { get; set; }
        /// <summary>
        /// The column is named default, a reserved word in PostgreSQL, so GetFrameworkDefaultAsList
        /// has to quote it.
        /// </summary>
        public bool Default { get; set; }
        public bool Cpd { get; set; }
        public bool Visualise { get; set; }
        public int Upvotes { get; set; }
        public int Downvotes { get; set; }
        public double Modifier { get; set; }
        public string MetaLabel1 { get; set; }
        public string MetaValue1 { get; set; }
        public string MetaLabel2 { get; set; }
        public string MetaValue2 { get; set; }
        public string MetaLabel3 { get; set; }
        public string MetaValue3 { get; set; }
        public string MetaLabel4 { get; set; }
        public string MetaValue4 { get; set; }
        public string MetaLabel5 { get; set; }
        public string MetaValue5 { get; set; }

        /// <summary>The framework's competencies, with their criteria and targets, as
        /// FrameworkManagerDao.GetAllFrameworkTemplateObject loads them.</summary>
        public List<Competency> Competencies { get; set; }

        /// <summary>Two loads of the same framework are the same framework.</summary>
        public override bool Equals(object obj)
        {
            var other = obj as FrameworkTemplate;
            // Two unsaved templates, both with a null Id, are equal only when they are the same
            // object.
            return other != null && (ReferenceEquals(this, other) || (Id != null && Id == other.Id));
        }

        public override int GetHashCode()
        {
            // Every unsaved template hashes to 0, the hash of an empty Guid?. DB.Insert sets Id
            // and so changes the hash, which means a template put in a hash set before saving is
            // not found there afterwards.
            return Id.GetHashCode();
        }
    }
}
