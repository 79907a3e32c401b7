/*
 * Holds one competency's data within a framework: its id, text, category, parent, level range and
 * target, assessment link and competency type.
 */
using System;

namespace FrameworkManager.Models
{
    public class FrameworkCompetencies
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Guid? Category { get; set; }
        public Guid Framework { get; set; }
        /// <summary>
        /// Unlike Category, ParentId is not nullable, so when it is unset it holds Guid.Empty.
        /// </summary>
        public Guid ParentId { get; set; }
        /// <summary>
        /// Level is nullable and separate from LevelText.
        /// </summary>
        public int? Level { get; set; }
        public string LevelText { get; set; }
        public Guid? RelationshipId { get; set; }
        public string Url { get; set; }
        public int? AssessmentId { get; set; }
        public int MinLevel { get; set; }
        public int MaxLevel { get; set; }
        public int Target { get; set; }
        public SYNEMEX.Database.DAO.Components.FrameworkManager.Models.Competency.CompetencyType? CompType { get; set; }

    }
}
