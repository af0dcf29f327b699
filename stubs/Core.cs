// Stand-in for the host CMS: its content model, written from what the add-on calls. It is not the
// CMS itself; see README.md.
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using EPiServer.Core;
using EPiServer.Core.Routing;
using EPiServer.Data.Entity;
using EPiServer.DataAccess;
using Microsoft.AspNetCore.Http;

namespace EPiServer.Core
{
    /// <summary>A content item's ID, with the version (WorkID) where one is meant, as "ID_WorkID".</summary>
    public class ContentReference : IEquatable<ContentReference>
    {
        public static readonly ContentReference EmptyReference = new(0);

        public ContentReference(int id, int workId = 0, string? providerName = null)
        {
            ID = id;
            WorkID = workId;
            ProviderName = providerName;
        }

        public static ContentReference RootPage { get; } = new(1);
        public static ContentReference StartPage { get; set; } = EmptyReference;
        public int ID { get; }
        public int WorkID { get; }
        public string? ProviderName { get; }

        public ContentReference ToReferenceWithoutVersion() => new(ID, 0, ProviderName);

        public static bool IsNullOrEmpty(ContentReference? reference) => reference is null || reference.ID == 0;

        public static bool TryParse(string? value, out ContentReference result)
        {
            var parts = (value ?? "").Split('_', 3);
            var workId = 0;
            if (int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var id)
                && (parts.Length < 2 || int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out workId)))
            {
                result = new(id, workId, parts.Length > 2 ? parts[2] : null);
                return true;
            }
            result = EmptyReference;
            return false;
        }

        public override string ToString() => ProviderName is not null ? $"{ID}_{WorkID}_{ProviderName}" : WorkID != 0 ? $"{ID}_{WorkID}" : $"{ID}";

        public bool Equals(ContentReference? other, bool ignoreVersion) =>
            other is not null && ID == other.ID && ProviderName == other.ProviderName && (ignoreVersion || WorkID == other.WorkID);

        public bool Equals(ContentReference? other) => Equals(other, false);
        public override bool Equals(object? obj) => Equals(obj as ContentReference);
        public override int GetHashCode() => HashCode.Combine(ID, WorkID, ProviderName);
        public static bool operator ==(ContentReference? a, ContentReference? b) => a?.Equals(b) ?? b is null;
        public static bool operator !=(ContentReference? a, ContentReference? b) => !(a == b);
    }

    public interface IContentData
    {
        PropertyDataCollection Property { get; }
    }

    public interface IContent : IContentData
    {
        ContentReference ContentLink { get; }
        Guid ContentGuid { get; }
        string Name { get; }
        int ContentTypeID { get; }
    }

    public interface ILocale
    {
        CultureInfo Language { get; }
    }

    public interface ILocalizable
    {
        IEnumerable<CultureInfo> ExistingLanguages { get; }
    }

    public interface IContentMedia : IContent
    {
    }

    public interface IVersionable
    {
        VersionStatus Status { get; }
    }

    /// <summary>
    /// Only three states here. The CMS's VersionStatus also has others, such as CheckedIn, Rejected
    /// and DelayedPublish.
    /// </summary>
    public enum VersionStatus
    {
        CheckedOut,
        Published,
        PreviouslyPublished
    }

    public class PropertyData(object? value)
    {
        public object? Value { get; set; } = value;
    }

    public class PropertyDataCollection : Dictionary<string, PropertyData>
    {
        public bool Contains(string name) => ContainsKey(name);
    }

    /// <summary>One version of a content item in one language, as the stand-in stores it.</summary>
    public class BasicContent : IContent, ILocale, ILocalizable, IVersionable, IReadOnly
    {
        public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
        public ContentReference ParentLink { get; set; } = ContentReference.EmptyReference;
        public Guid ContentGuid { get; set; }
        public string Name { get; set; } = "";
        public int ContentTypeID { get; set; }
        public CultureInfo Language { get; set; } = CultureInfo.InvariantCulture;
        public IEnumerable<CultureInfo> ExistingLanguages { get; set; } = [];
        public VersionStatus Status { get; set; }
        public PropertyDataCollection Property { get; private set; } = [];

        /// <summary>
        /// Nothing here is ever made read-only, so content from ContentStore can be changed in
        /// place, which changes the stored version. In the CMS, loaded content is read-only and
        /// throws on change until it is cloned.
        /// </summary>
        public object CreateWritableClone()
        {
            var clone = (BasicContent)MemberwiseClone();
            clone.Property = [];
            foreach (var (name, data) in Property)
            {
                clone.Property[name] = new PropertyData(data.Value);
            }
            return clone;
        }
    }

    public class PageData : BasicContent
    {
    }

    public class ContentFolder : BasicContent
    {
        /// <summary>The Guid of the content whose own media this folder holds.</summary>
        public Guid ContentOwnerID { get; set; }
    }

    public class MediaData : BasicContent, IContentMedia
    {
    }

    public class ContentEventArgs(IContent content) : EventArgs
    {
        public IContent Content { get; } = content;
    }

    public class SaveContentEventArgs(IContent content, StatusTransition transition) : ContentEventArgs(content)
    {
        public StatusTransition Transition { get; } = transition;
    }

    public class StatusTransition(VersionStatus currentStatus, VersionStatus nextStatus)
    {
        public static readonly StatusTransition Invalid = new(VersionStatus.Published, VersionStatus.Published);
        public VersionStatus CurrentStatus { get; } = currentStatus;
        public VersionStatus NextStatus { get; } = nextStatus;
        public bool IsStatusChange() => CurrentStatus != NextStatus;
    }

    public interface IStatusTransitionEvaluator
    {
        StatusTransition Evaluate(IContent content, SaveAction action);
    }

    /// <summary>Finds a content's own media folder under the "ContentAssets" root.</summary>
    public class ContentAssetHelper(IContentRepository contentRepository, DataAbstraction.ContentRootRepository contentRoots)
    {
        public virtual ContentFolder? GetAssetFolder(ContentReference contentLink) =>
            contentRepository.TryGet<IContent>(contentLink.ToReferenceWithoutVersion(), out var owner)
                ? contentRepository.GetDescendents(contentRoots.Load("ContentAssets"))
                    .Select(contentRepository.Get<IContent>)
                    .OfType<ContentFolder>()
                    .FirstOrDefault(folder => folder.ContentOwnerID == owner.ContentGuid)
                : null;
    }

    public class ContentSecurityEventArg(ContentReference contentLink) : EventArgs
    {
        public ContentReference ContentLink { get; } = contentLink;
    }

    public interface IContentSecurityEvents
    {
        event EventHandler<ContentSecurityEventArg> ContentSecuritySaved;
    }
}

namespace EPiServer.Core.Routing
{
    public interface IContentUrlGeneratorEvents
    {
        event EventHandler<UrlGeneratorEventArgs> GeneratedUrl;
    }

    public class UrlGeneratorContext(ContentReference contentLink, UrlBuilder url)
    {
        public ContentReference ContentLink { get; } = contentLink;
        public UrlBuilder Url { get; } = url;
    }

    public class UrlGeneratorEventArgs(UrlGeneratorContext context) : EventArgs
    {
        public UrlGeneratorContext Context { get; } = context;
        public bool IsCacheable { get; set; } = true;
    }
}

namespace EPiServer.Data.Entity
{
    public interface IReadOnly
    {
        object CreateWritableClone();
    }
}

namespace EPiServer.DataAccess
{
    /// <summary>
    /// The stub has only these three values. The CMS's SaveAction also has actions such as CheckIn,
    /// Reject and Schedule.
    /// </summary>
    [Flags]
    public enum SaveAction
    {
        Save = 1,
        Publish = 4,
        SkipValidation = 0x100
    }
}

namespace EPiServer
{
    /// <summary>A URL whose query the URL generation handlers can change.</summary>
    public class UrlBuilder(string path)
    {
        /// <summary>
        /// The query always starts empty, because the constructor keeps its whole argument as the
        /// path. The CMS's UrlBuilder parses a query in the URL into QueryCollection.
        /// </summary>
        public NameValueCollection QueryCollection { get; } = [];
        public Uri Uri => new(ToString(), UriKind.RelativeOrAbsolute);

        public override string ToString() =>
            path + QueryString.Create(QueryCollection.AllKeys.Select(key => KeyValuePair.Create(key!, QueryCollection[key])));
    }

    public interface IContentLoader
    {
        T Get<T>(ContentReference contentLink) where T : IContentData;
    }

    public interface IContentRepository : IContentLoader
    {
        bool TryGet<T>(Guid contentGuid, [MaybeNullWhen(false)] out T content) where T : IContentData;
        bool TryGet<T>(Guid contentGuid, CultureInfo language, [MaybeNullWhen(false)] out T content) where T : IContentData;
        bool TryGet<T>(ContentReference contentLink, [MaybeNullWhen(false)] out T content) where T : IContentData;
        bool TryGet<T>(ContentReference contentLink, CultureInfo language, [MaybeNullWhen(false)] out T content) where T : IContentData;
        IEnumerable<ContentReference> GetDescendents(ContentReference contentLink);
        ContentReference Save(IContent content, SaveAction action);
        void Publish(IContent content);
    }

    public interface IContentEvents
    {
        /// <summary>
        /// Only SavedContent here. The CMS's IContentEvents also has events such as SavingContent,
        /// PublishedContent and DeletedContent.
        /// </summary>
        event EventHandler<ContentEventArgs> SavedContent;
    }
}
