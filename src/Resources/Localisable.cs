/*
 * Serves localised strings through a resources handler that is taken from the IoC container on
 * first use and then cached.
 */
using SYNEMEX.LocalisableContent.Domain.DataContracts;
using SYNEMEX.Library.Domain;

namespace FrameworkManager.Resources
{
    public class Localisable
    {
        private IResourcesHandler _rm = null;

        public IResourcesHandler ResourceProvider
        {
            // The handler is resolved on the first read only, and later reads reuse the cached
            // instance.
            get { return _rm ?? (_rm = IoC.Resolve<IResourcesHandler>()); }
        }

        public string Assign_Competences_and_Levels_Side
        {
            get { return ResourceProvider.GetString("Assign_Competences_and_Levels_Side"); }
        }
    }
}
