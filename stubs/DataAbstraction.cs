// Stand-in for the host CMS's projects, content types, languages and validation, kept in memory.
// It is not the CMS itself; see README.md.
using System.Collections.Concurrent;
using System.Globalization;
using EPiServer.Core;
using EPiServer.Validation;

namespace EPiServer.DataAbstraction
{
    public class Project(string alias)
    {
        public int ID { get; set; }
        public string Alias { get; } = alias;
        public string Name { get; set; } = "";
        public string CreatedBy { get; set; } = "";
        public string Source { get; set; } = "";
    }

    public class ProjectItem
    {
        public int ID { get; set; }
        public int ProjectID { get; set; }
        public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
        public CultureInfo Language { get; set; } = CultureInfo.InvariantCulture;
    }

    public class ProjectRepository
    {
        private readonly List<Project> _projects = [];
        private readonly List<ProjectItem> _items = [];
        private int _lastProjectId;
        private int _lastItemId;

        public virtual IEnumerable<Project> List()
        {
            lock (_projects) return _projects.ToList();
        }

        public virtual Project? Get(int id)
        {
            lock (_projects) return _projects.FirstOrDefault(p => p.ID == id);
        }

        /// <summary>The project whose number the text is; null for any other text.</summary>
        public virtual Project? Get(string id) =>
            int.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? Get(number) : null;

        public virtual void Save(Project project)
        {
            lock (_projects)
            {
                project.ID = project.ID == 0 ? ++_lastProjectId : project.ID;
                _projects.RemoveAll(p => p.ID == project.ID);
                _projects.Add(project);
            }
        }

        /// <summary>Deletes the project and its items.</summary>
        public virtual void Delete(int id)
        {
            lock (_projects)
            {
                _projects.RemoveAll(p => p.ID == id);
                _items.RemoveAll(i => i.ProjectID == id);
            }
        }

        public virtual IEnumerable<ProjectItem> ListItems(int projectId)
        {
            lock (_projects) return _items.Where(i => i.ProjectID == projectId).ToList();
        }

        public virtual void SaveItems(IEnumerable<ProjectItem> items)
        {
            lock (_projects)
            {
                foreach (var item in items)
                {
                    item.ID = item.ID == 0 ? ++_lastItemId : item.ID;
                    _items.RemoveAll(i => i.ID == item.ID);
                    _items.Add(item);
                }
            }
        }

        public virtual ProjectItem? GetItem(int id)
        {
            lock (_projects) return _items.FirstOrDefault(i => i.ID == id);
        }

        public virtual void DeleteItems(IEnumerable<int> ids)
        {
            lock (_projects) _items.RemoveAll(i => ids.Contains(i.ID));
        }

        /// <summary>The items of the given contents, whatever version they name.</summary>
        public virtual IEnumerable<ProjectItem> GetItems(IEnumerable<ContentReference> contentLinks)
        {
            lock (_projects) return _items.Where(i => contentLinks.Any(l => l.Equals(i.ContentLink, true))).ToList();
        }
    }

    /// <summary>The named roots of the content tree, such as "ContentAssets".</summary>
    public class ContentRootRepository
    {
        private readonly ConcurrentDictionary<string, ContentReference> _roots = new();

        public virtual void Register(string name, ContentReference root) => _roots[name] = root;

        public virtual ContentReference Load(string name) => _roots.GetValueOrDefault(name, ContentReference.EmptyReference);
    }

    public class AncestorReferencesLoader(IContentRepository contentRepository)
    {
        public virtual IEnumerable<ContentReference> GetAncestors(ContentReference contentLink)
        {
            for (var content = Parent(contentLink); content is not null; content = Parent(content.ParentLink))
            {
                yield return content.ParentLink;
            }
        }

        private BasicContent? Parent(ContentReference link) =>
            contentRepository.TryGet<BasicContent>(link, out var content) && !ContentReference.IsNullOrEmpty(content.ParentLink) ? content : null;
    }

    public record PropertyDefinition(string Name, bool LanguageSpecific, bool Required = false);

    public record ContentType(int ID, string Name, List<PropertyDefinition> PropertyDefinitions);

    public record ContentVersion(ContentReference ContentLink, string LanguageBranch, VersionStatus Status, bool IsMasterLanguageBranch);

    public record LanguageBranch(string LanguageID, string Name, int SortIndex, bool Enabled = true);

    public record ContentLanguageSetting(string LanguageBranch, bool IsActive = true);

    public interface IContentTypeRepository
    {
        ContentType? Load(int id);
    }

    public interface IContentVersionRepository
    {
        IEnumerable<ContentVersion> List(ContentReference contentLink);
    }

    public interface ILanguageBranchRepository
    {
        IEnumerable<LanguageBranch> ListEnabled();
    }

    public interface IContentLanguageSettingsHandler
    {
        IEnumerable<ContentLanguageSetting> Get(ContentReference contentLink);
    }

    /// <summary>The site's content types, languages and per-content language settings.</summary>
    public class CmsSetup : IContentTypeRepository, ILanguageBranchRepository, IContentLanguageSettingsHandler, IValidationService
    {
        public List<ContentType> ContentTypes { get; } = [];
        public List<LanguageBranch> Languages { get; } = [];
        public ConcurrentDictionary<int, List<ContentLanguageSetting>> LanguageSettings { get; } = new();

        public ContentType? Load(int id) => ContentTypes.FirstOrDefault(t => t.ID == id);

        public IEnumerable<LanguageBranch> ListEnabled() => Languages.Where(l => l.Enabled);

        public IEnumerable<ContentLanguageSetting> Get(ContentReference contentLink) => LanguageSettings.GetValueOrDefault(contentLink.ID, []);

        /// <summary>An error for each property that the content type marks required and that is empty.</summary>
        public IEnumerable<ValidationError> Validate(IContentData content) =>
            (Load(((IContent)content).ContentTypeID)?.PropertyDefinitions ?? [])
                .Where(p => p.Required && string.IsNullOrWhiteSpace(content.Property.GetValueOrDefault(p.Name)?.Value?.ToString()))
                .Select(p => new ValidationError(p.Name, $"The property '{p.Name}' is required."));
    }
}

namespace EPiServer.Validation
{
    /// <summary>
    /// The CMS's ValidationError also carries a severity, which this record lacks.
    /// </summary>
    public record ValidationError(string PropertyName, string ErrorMessage);

    public interface IValidationService
    {
        IEnumerable<ValidationError> Validate(IContentData content);
    }
}
