using System;

namespace SYNEMEX.PDL.Versioning.Domain
{
    /// <summary>A task of the larger system; this program only reads it.</summary>
    public class Task
    {
        public Guid? Id { get; set; }
        public string Name { get; set; }
    }
}
