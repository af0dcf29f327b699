using EPiServer.Core;
using EPiServer.Shell.ViewComposition;
using EPiServer.Shell.ViewComposition.Containers;
using EPiServer.Shell.ViewComposition.Internal;
using EPiServer.Web.Routing;

namespace EPiServer.CMS.FormEditor
{
    /// <summary>
    /// By implementing the <see cref="ICompositeView"/> interface and adding the 
    /// <see cref="CompositeViewAttribute"/> to the class, 
    /// the view will be made visible in Optimizely CMS.
    /// </summary>
    [CompositeView]
    public class View : ICompositeView, IRoutable, IWithPlatformNavigationSupport
    {
        /// <summary>
        /// Uniquely defines the view and helps to avoid duplicate registrations.
        /// </summary>
        public string Name => "MyView";

        /// <summary>
        /// Used as a display title in the top-right drop-down menu
        /// </summary>
        public string Title => Name;

        /// <summary>
        /// Sets the default navigation context.
        /// </summary>
        public string DefaultContext => $"epi.cms.contentdata:///{ContentReference.RootPage}";

        /// <summary>
        /// Built once on first access and reused; the view never replaces it afterwards.
        /// </summary>
        private IContainer? _rootContainer;
        /// <summary>
        /// Returns the root container of the view.
        /// </summary>
        public IContainer RootContainer
        {
            get
            {
                // Lazy creation, so views returned by CreateView build their own container only
                // when asked.
                if (_rootContainer == null)
                {
                    _rootContainer = new CustomContainer("epi-cms-welcome-integration/customcontainer");
                    // The id is derived from Name, for example "MyView_rootContainer", so renaming
                    // the view changes the container id.
                    _rootContainer.Settings["id"] = Name + "_rootContainer";
                }
                return _rootContainer;
            }
        }

        /// <summary>
        /// This view opts out of platform navigation.
        /// </summary>
        public bool SupportsPlatformNavigation => false;

        public string RouteSegment { get; set; } = "Editor";

        /// <summary>
        /// Creates an instance of this view.
        /// </summary>
        public ICompositeView CreateView()
        {
            // Each call returns a new view with its own, not yet created, root container.
            return new View();
        }
    }
}
