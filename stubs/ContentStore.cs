// Stand-in for the host CMS's content database: every version of every content item, kept in
// memory. It is not the CMS itself; see README.md.
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Web;

namespace EPiServer;

public class ContentStore : IContentRepository, IContentEvents, IStatusTransitionEvaluator, IPermanentLinkMapper, IContentVersionRepository
{
    private readonly List<BasicContent> _versions = [];
    private int _lastId;
    private int _lastWorkId;

    public event EventHandler<ContentEventArgs>? SavedContent;

    /// <summary>
    /// The version that a link with a WorkID names; without one, the published version in the
    /// language (the master language where none is given), else its newest.
    /// </summary>
    private BasicContent? Lookup(ContentReference contentLink, CultureInfo? language)
    {
        lock (_versions)
        {
            var versions = _versions.Where(v => v.ContentLink.ID == contentLink.ID).ToList();
            // With no language, this stub takes the first stored version's language, whereas the
            // CMS's loader uses the current content language.
            language ??= versions.FirstOrDefault()?.Language;
            var found = contentLink.WorkID != 0
                ? versions.FirstOrDefault(v => v.ContentLink.WorkID == contentLink.WorkID)
                : versions.Where(v => v.Language.Equals(language) || v.Language.Equals(CultureInfo.InvariantCulture))
                    .OrderBy(v => v.Status != VersionStatus.Published).ThenByDescending(v => v.ContentLink.WorkID).FirstOrDefault();
            if (found is not null)
            {
                found.ExistingLanguages = versions.Select(v => v.Language).Distinct().ToList();
            }
            return found;
        }
    }

    private static bool As<T>(BasicContent? found, [MaybeNullWhen(false)] out T content)
    {
        content = found is T typed ? typed : default;
        return content is not null;
    }

    private ContentReference LinkOf(Guid contentGuid)
    {
        lock (_versions)
        {
            return _versions.FirstOrDefault(v => v.ContentGuid == contentGuid)?.ContentLink.ToReferenceWithoutVersion() ?? ContentReference.EmptyReference;
        }
    }

    public bool TryGet<T>(Guid contentGuid, [MaybeNullWhen(false)] out T content) where T : IContentData => As(Lookup(LinkOf(contentGuid), null), out content);

    public bool TryGet<T>(Guid contentGuid, CultureInfo language, [MaybeNullWhen(false)] out T content) where T : IContentData => As(Lookup(LinkOf(contentGuid), language), out content);

    public bool TryGet<T>(ContentReference contentLink, [MaybeNullWhen(false)] out T content) where T : IContentData => As(Lookup(contentLink, null), out content);

    public bool TryGet<T>(ContentReference contentLink, CultureInfo language, [MaybeNullWhen(false)] out T content) where T : IContentData => As(Lookup(contentLink, language), out content);

    /// <summary>
    /// A missing link, or content that is not a T, throws KeyNotFoundException here. The CMS throws
    /// ContentNotFoundException or TypeMismatchException instead.
    /// </summary>
    public T Get<T>(ContentReference contentLink) where T : IContentData =>
        TryGet<T>(contentLink, out var content) ? content : throw new KeyNotFoundException($"Content '{contentLink}' was not found.");

    public IEnumerable<ContentReference> GetDescendents(ContentReference contentLink)
    {
        lock (_versions)
        {
            var ids = new List<int> { contentLink.ID };
            for (var i = 0; i < ids.Count; i++)
            {
                ids.AddRange(_versions.Where(v => v.ParentLink.ID == ids[i]).Select(v => v.ContentLink.ID).Distinct().Except(ids).ToList());
            }
            return ids.Skip(1).Select(id => new ContentReference(id)).ToList();
        }
    }

    /// <summary>
    /// Stores the data as the version its link names. New content, a new language and a plain
    /// save of a published version get a new version; a publish makes the language's version
    /// that was published before it PreviouslyPublished.
    /// </summary>
    public ContentReference Save(IContent content, SaveAction action)
    {
        // This save never validates and raises only SavedContent. The CMS's repository validates
        // content before storing it unless SkipValidation is given, and it raises its other
        // content events as well.
        var data = (BasicContent)((Data.Entity.IReadOnly)content).CreateWritableClone();
        data.ParentLink = data.ParentLink.ToReferenceWithoutVersion();
        var next = StatusAfter(action);
        StatusTransition transition;
        lock (_versions)
        {
            var old = ContentReference.IsNullOrEmpty(data.ContentLink) ? null : Lookup(data.ContentLink, data.Language);
            if (old is null || old.Status == VersionStatus.Published && next != VersionStatus.Published)
            {
                var id = data.ContentLink.ID != 0 ? data.ContentLink.ID : ++_lastId;
                data.ContentLink = new ContentReference(id, ++_lastWorkId);
                data.ContentGuid = data.ContentGuid == Guid.Empty ? Guid.NewGuid() : data.ContentGuid;
                transition = new StatusTransition(VersionStatus.CheckedOut, next);
                _versions.Add(data);
            }
            else
            {
                data.ContentLink = old.ContentLink;
                transition = new StatusTransition(old.Status, next);
                _versions[_versions.IndexOf(old)] = data;
            }
            if (next == VersionStatus.Published)
            {
                foreach (var published in _versions.Where(v => v.ContentLink.ID == data.ContentLink.ID && v.Language.Equals(data.Language) && v.Status == VersionStatus.Published))
                {
                    published.Status = VersionStatus.PreviouslyPublished;
                }
            }
            data.Status = next;
        }
        SavedContent?.Invoke(this, new SaveContentEventArgs(data, transition));
        return data.ContentLink;
    }

    public void Publish(IContent content) => Save(Get<IContent>(content.ContentLink), SaveAction.Publish);

    private static VersionStatus StatusAfter(SaveAction action) => action.HasFlag(SaveAction.Publish) ? VersionStatus.Published : VersionStatus.CheckedOut;

    public StatusTransition Evaluate(IContent content, SaveAction action)
    {
        var status = ((IVersionable)content).Status;
        return StatusAfter(action) == VersionStatus.Published && status == VersionStatus.Published
            ? StatusTransition.Invalid
            : new StatusTransition(status, StatusAfter(action));
    }

    public PermanentLinkMap? Find(ContentReference contentReference) =>
        TryGet<IContent>(contentReference.ToReferenceWithoutVersion(), out var content) ? new(content.ContentGuid, contentReference.ToReferenceWithoutVersion()) : null;

    public PermanentLinkMap? Find(Guid guid) =>
        TryGet<IContent>(guid, out var content) ? new(guid, content.ContentLink.ToReferenceWithoutVersion()) : null;

    public IEnumerable<ContentVersion> List(ContentReference contentLink)
    {
        lock (_versions)
        {
            var versions = _versions.Where(v => v.ContentLink.ID == contentLink.ID).ToList();
            return versions.Select(v => new ContentVersion(v.ContentLink, v.Language.Name, v.Status, v.Language.Equals(versions[0].Language))).ToList();
        }
    }
}
