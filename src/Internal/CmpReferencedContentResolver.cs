/*
 * Adds a CMP entry to the list of references shown for a content item when that item belongs to
 * one or more projects whose source is "CMP". The constructor looks up a type identifier from the
 * start page's type once and keeps it in a static field shared by every instance. GetReferenceList
 * uses that identifier for the extra entry. TryGetCmpProjectReference loads the projects that hold
 * the item, removes duplicates by ID and joins the names of the CMP projects.
 */
using EPiServer;
using EPiServer.Cms.Shell.UI.Rest;
using EPiServer.Cms.Shell.UI.Rest.Internal;
using EPiServer.Cms.Shell.UI.Rest.Models;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.Shell;

namespace Optimizely.Cms.Cmp.Publishing.Internal
{
    internal class CmpReferencedContentResolver : ReferencedContentResolver
    {
        private readonly ProjectRepository _projectRepository;
        private readonly LocalizationService _localizationService;
        /// <summary>
        /// Static, so it is resolved by the first instance and reused; the check in the constructor
        /// looks it up again only while it is still null or whitespace.
        /// </summary>
        private static string? _defaultTypeIdentifier;
        private const string CmpSource = "CMP";

        public CmpReferencedContentResolver(
           IContentRepository contentRepository,
           IContentReferenceModelCreator contentReferenceModelCreator,
           ProjectRepository projectRepository,
           UIDescriptorRegistry uiDescriptorRegistry,
           LocalizationService localizationService)
           : base(contentRepository, contentReferenceModelCreator)
        {
            _projectRepository = projectRepository;
            _localizationService = localizationService;

            if (string.IsNullOrWhiteSpace(_defaultTypeIdentifier))
            {
                // The start page has to be loadable when the first instance is built, because its
                // runtime type gives the identifier.
                var startPageData = contentRepository.Get<IContent>(ContentReference.StartPage);
                _defaultTypeIdentifier = uiDescriptorRegistry.GetTypeIdentifiers(startPageData.GetType()).FirstOrDefault();
            }
        }

        public override IEnumerable<ContentReferenceModel> GetReferenceList(ContentReference contentReference)
        {
            var result = base.GetReferenceList(contentReference).ToList();

            if (TryGetCmpProjectReference(contentReference, out var cmpTasksName))
            {
                var cmpProject = new ContentReferenceModel
                {
                    Name = _localizationService.GetString("/cmscmppublishing/cmpsource"),
                    TreePath = new List<String>
                    {
                        _localizationService.GetString("/cmscmppublishing/cmptasks"),
                        cmpTasksName
                    },
                    TypeIdentifier = _defaultTypeIdentifier
                };

                // Inserted at index 0 so the CMP entry comes before the references returned by the
                // base resolver.
                result.Insert(0, cmpProject);
            }

            return result;
        }

        private bool TryGetCmpProjectReference(ContentReference contentReference, out string cmpTasksName)
        {
            var projectItems = _projectRepository.GetItems(new[] { contentReference });

            // One content reference can give several items in the same project, so grouping by ID
            // makes each project count once; for example, two items in project 7 give one name.
            var projects = projectItems
                .Select(i => _projectRepository.Get(i.ProjectID))
                .GroupBy(i => i.ID)
                .Select(i => i.First())
                .Where(p => p.Source == CmpSource)
                .ToList();

            // For example, CMP projects "Spring" and "Launch" give "Spring, Launch"; with no CMP
            // project the name is empty and the method returns false.
            cmpTasksName = projects.Any() ? string.Join(", ", projects.Select(p => p.Name)) : string.Empty;

            return !string.IsNullOrWhiteSpace(cmpTasksName);
        }
    }
}
