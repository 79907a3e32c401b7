using System;

namespace SYNEMEX.Database.DAO.Components.FrameworkManager.Models
{
    /// <summary>The system-wide default description of a level.</summary>
    public class FrameworkDefault
    {
        public enum OrderBy
        {
            Name,
            Position
        }

        public Guid? Id { get; set; }
        public int Level { get; set; }
        public string Text { get; set; }
    }

    /// <summary>The system-wide default level range.</summary>
    public class LevelDefault
    {
        public Guid? Id { get; set; }
        public int MinLevel { get; set; }
        public int MaxLevel { get; set; }
    }

    public class DefaultLevelColour
    {
        public int Level { get; set; }
        public string HexColour { get; set; }
    }

    /// <summary>The colour of a category (CatalogueId is the category's Id).</summary>
    public class CompetencyCatalogue
    {
        public Guid? Id { get; set; }
        public Guid CatalogueId { get; set; }
        public string HexColour { get; set; }
    }

    public class FrameworkStyle
    {
        public Guid? Id { get; set; }
        public string FontFamily { get; set; }
        public string FontSize { get; set; }
    }
}
