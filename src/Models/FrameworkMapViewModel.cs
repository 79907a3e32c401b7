/*
 * A framework map's view data: its id, optional assessment, name and description, plus string
 * lookups for default levels and for categories keyed by Guid.
 */
using System;
using System.Collections.Generic;

namespace FrameworkManager.Models
{
    public class FrameworkMapViewModel
    {
        public Guid Id { get; set; }
        public Guid? AssessmentId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Dictionary<string, string> DefaultLevels { get; set; }
        public Dictionary<Guid, string> Categories { get; set; }

    }
}
