using System;

namespace FrameworkManager.Models.Framework
{
    /// <summary>
    /// Route values of the IndexIndividual redirects: the framework id and the Success, updated
    /// and therror flags that the editor's GET reads.
    /// </summary>
    public class FrameworkViewModel
    {
        public FrameworkViewModel(string success, string updated, Guid id)
        {
            Success = success;
            Updated = updated;
            Id = id;
        }

        public FrameworkViewModel(string success, string updated, string therror, Guid id) : this(success, updated, id)
        {
            Therror = therror;
        }

        public string Success { get; private set; }
        public string Updated { get; private set; }
        public string Therror { get; private set; }
        public Guid Id { get; private set; }
    }
}
