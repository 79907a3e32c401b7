using System;

namespace SYNEMEX.PDL.Versioning.Domain
{
    /// <summary>
    /// One version of a framework (ObjectId) in the chain that starts at SourceObjectId.
    /// </summary>
    public class Versioning
    {
        public enum VersionStatus
        {
            NonLive,
            Current,
            Live,
            Archived,
            Native,
            Published,
            Draft,
            Created
        }

        public Guid? Id { get; set; }
        public Guid ObjectId { get; set; }
        public Guid SourceObjectId { get; set; }
        public int Version { get; set; }
        public VersionStatus Status { get; set; }
        public DateTime Created { get; set; }
        public Guid CreatedBy { get; set; }
    }
}
