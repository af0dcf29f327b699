// Stand-in for the host CMS's editing shell: protected modules, composite views, UI descriptors,
// the references list and localization. It is not the CMS itself; see README.md.
using System.Reflection;
using System.Xml.Linq;
using EPiServer.Cms.Shell.UI.Rest;
using EPiServer.Cms.Shell.UI.Rest.Models;
using EPiServer.Core;
using EPiServer.Framework.Localization;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace EPiServer.Shell.Modules
{
    /// <summary>
    /// The root path here defaults to ~/cms; the CMS's own ProtectedModuleOptions defaults to
    /// ~/EPiServer/.
    /// </summary>
    public class ModuleDetails
    {
        public string Name { get; set; } = "";
    }

    public class ProtectedModuleOptions
    {
        public string RootPath { get; set; } = "~/cms";
        public List<ModuleDetails> Items { get; } = [];
    }
}

namespace EPiServer.Shell
{
    public class UIDescriptorRegistry
    {
        /// <summary>The type's and its base types' names, most derived first.</summary>
        public virtual IEnumerable<string> GetTypeIdentifiers(Type type)
        {
            for (var t = type; t is not null && t != typeof(object); t = t.BaseType)
            {
                yield return t.FullName!.ToLowerInvariant();
            }
        }
    }
}

namespace EPiServer.Shell.ViewComposition
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CompositeViewAttribute : Attribute
    {
    }

    public interface ICompositeView
    {
        string Name { get; }
        string Title { get; }
        string DefaultContext { get; }
        Containers.IContainer RootContainer { get; }
        ICompositeView CreateView();
    }
}

namespace EPiServer.Shell.ViewComposition.Containers
{
    public interface IContainer
    {
        IDictionary<string, object> Settings { get; }
    }

    public class CustomContainer(string containerType) : IContainer
    {
        public string ContainerType { get; } = containerType;
        public IDictionary<string, object> Settings { get; } = new Dictionary<string, object>();
    }
}

namespace EPiServer.Shell.ViewComposition.Internal
{
    public interface IWithPlatformNavigationSupport
    {
        bool SupportsPlatformNavigation { get; }
    }
}

namespace EPiServer.Cms.Shell
{
    public class CmsUIDefaults
    {
    }
}

namespace EPiServer.Cms.Shell.UI.Rest
{
    public interface IContentReferenceModelCreator
    {
    }

    internal class ContentReferenceModelCreator : IContentReferenceModelCreator
    {
    }
}

namespace EPiServer.Cms.Shell.UI.Rest.Models
{
    public class ContentReferenceModel
    {
        public string? Name { get; set; }
        public IEnumerable<string>? TreePath { get; set; }
        public string? TypeIdentifier { get; set; }
    }
}

namespace EPiServer.Cms.Shell.UI.Rest.Internal
{
    /// <summary>The references list of a content item. The stand-in tracks no references, so the list is empty.</summary>
    public class ReferencedContentResolver
    {
        public ReferencedContentResolver(IContentRepository contentRepository, IContentReferenceModelCreator contentReferenceModelCreator)
        {
        }

        public virtual IEnumerable<ContentReferenceModel> GetReferenceList(ContentReference contentReference) => [];
    }
}

namespace EPiServer.Framework.Localization
{
    public record EmbeddedLocalizationAssembly(Assembly Assembly);

    /// <summary>Strings from the XML files embedded in the registered assemblies, looked up by their path.</summary>
    public class LocalizationService(IEnumerable<EmbeddedLocalizationAssembly> sources)
    {
        private readonly Lazy<List<XElement>> _languages = new(() => sources
            .SelectMany(s => s.Assembly.GetManifestResourceNames().Where(n => n.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                .Select(n => XDocument.Load(s.Assembly.GetManifestResourceStream(n)!)))
            .SelectMany(d => d.Root!.Elements("language"))
            .ToList());

        public virtual string GetString(string resourceKey) =>
            _languages.Value
                .Select(language => resourceKey.Split('/', StringSplitOptions.RemoveEmptyEntries).Aggregate((XElement?)language, (e, name) => e?.Element(name)))
                .FirstOrDefault(e => e is not null)?.Value ?? resourceKey;
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class LocalizationServiceCollectionExtensions
    {
        public static IServiceCollection AddEmbeddedLocalization<T>(this IServiceCollection services)
        {
            services.TryAddSingleton<LocalizationService>();
            return services.AddSingleton(new EmbeddedLocalizationAssembly(typeof(T).Assembly));
        }
    }
}
