/*
 * Forwards CMS content changes to CMP as "saved_content" events carrying a preview URL token,
 * title and language. Save events pass only when the transition is not a status change and the
 * version is checked out or previously published. Security saves reload the content first. Both
 * feed PushEventToCmp. It drops content outside CMP-sourced projects and content under the
 * content-assets root. It also drops events that arrive without an HTTP context when
 * RequireHttpContext is set. It then posts to the project's task without awaiting and logs the
 * outcome in a continuation.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Optimizely.Cms.Cmp.Publishing.Internal;
using Optimizely.Cmp.Client;
using System.Globalization;
using System.Net;
using System.Net.Http;

namespace Optimizely.Cms.Cmp.Publishing.Events;

/// <summary>
/// Content event processes. Sends events to CMP
/// </summary>
internal class ContentEventProcessor
{
    private readonly IContentRepository _contentRepository;
    private readonly ProjectRepository _projectRepository;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly AncestorReferencesLoader _ancestorReferencesLoader;

    private readonly ICmpClient _cmpClient;
    private readonly ILogger<ContentEventProcessor> _log;
    private readonly EndpointsResolver _endpointsResolver;
    private readonly Lazy<ContentReference> _contentAssetFolder;

    public ContentEventProcessor(IContentRepository contentRepository, ProjectRepository projectRepository, IHttpContextAccessor httpContextAccessor, ContentRootRepository contentRoots, AncestorReferencesLoader ancestorReferencesLoader, ICmpClient cmpClient, ILogger<ContentEventProcessor> log, EndpointsResolver endpointsResolver)
    {
        _contentRepository = contentRepository;
        _projectRepository = projectRepository;
        _httpContextAccessor = httpContextAccessor;
        _ancestorReferencesLoader = ancestorReferencesLoader;
        _cmpClient = cmpClient;
        _log = log;
        _endpointsResolver = endpointsResolver;
        // The content-assets root is loaded on first use. PublicationOnly lets concurrent first
        // callers each run the loader, keeps the first result, and does not cache a thrown
        // exception, so a failed load is retried on the next access.
        _contentAssetFolder = new Lazy<ContentReference>(() =>
            {
                return contentRoots.Load("ContentAssets");
            }, LazyThreadSafetyMode.PublicationOnly);
    }

    /// <summary>
    /// When true, events raised without an HTTP context are dropped in PushEventToCmp.
    /// </summary>
    public bool RequireHttpContext { get; set; }

    /// <summary>
    /// Handles CMS content saved event. Pushes preview events to CMP.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">Event arguments.</param>
    internal void ContentSaved(object? sender, ContentEventArgs e)
    {
        // && binds tighter than ||, so the handler returns if the args are not save args, if the
        // transition is a status change, or if the current status is neither CheckedOut nor
        // PreviouslyPublished.
        if (e is not SaveContentEventArgs cse
            || cse.Transition.IsStatusChange()
            || cse.Transition.CurrentStatus != VersionStatus.CheckedOut
            && cse.Transition.CurrentStatus != VersionStatus.PreviouslyPublished)
        {
            return;
        }

        PushEventToCmp(e.Content);
    }

    /// <summary>
    /// Handles CMS content security saved event. Pushes preview events to CMP.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">Event arguments.</param>
    internal void ContentSecuritySaved(object? sender, ContentSecurityEventArg e)
    {
        // The security event carries only a link, so the content is loaded first; a link that does
        // not resolve sends nothing.
        if (_contentRepository.TryGet<IContent>(e.ContentLink, out var content))
        {
            PushEventToCmp(content);
        }
    }

    private void PushEventToCmp(IContent content)
    {
        ArgumentNullException.ThrowIfNull(content);

        if (RequireHttpContext && _httpContextAccessor.HttpContext is null)
        {
            // HTTP context is required when generating a preview token but unfortunately
            // this event can also target to scheduled jobs such as
            // PublishScheduledContentJob and DelayedPublishWorker where the HTTP context is not available.
            return;
        }

        // Only the first project item for this content link is used; its project and language
        // decide the target task and the preview language.
        var item = _projectRepository.GetItems(new[] { content.ContentLink }).FirstOrDefault();

        if (item is null)
        {
            return;
        }

        // The project's Source must be exactly "CMP" (case-sensitive); its Alias then serves as
        // the CMP task id.
        var project = _projectRepository.Get(item.ProjectID);
        if (project is null
            || project.Source != "CMP")
        {
            // Project is not a CMP project
            return;
        }

        var taskId = project.Alias;

        // The content is skipped if any ancestor equals the content-assets root.
        if (_ancestorReferencesLoader.GetAncestors(content.ContentLink)
            .Any(c => c == _contentAssetFolder.Value))
        {
            // Don't send events for content assets
            return;
        }

        // The preview token is built for the project item's language, while contentLanguage in the
        // body comes from the content's own locale and is null for content that is not ILocale.
        var previewUrlToken = _endpointsResolver.GetPreviewUrlWithToken(content.ContentLink, item.Language.Name, project.ID.ToString(CultureInfo.InvariantCulture));
        // The :N format writes the GUID as 32 hex digits without hyphens.
        var eventUrl = $"tasks/{taskId}/cms-contents/{content.ContentGuid:N}/handle-event";

        var body = new
        {
            type = "saved_content",
            data = new
            {
                previewUrlToken,
                contentTitle = content.Name,
                contentLanguage = (content as ILocale)?.Language.Name
            }
        };

        // The post is not awaited, so the save completes without waiting for CMP. The continuation
        // inspects the AggregateException's inner exception. A 404 is logged at debug, any other
        // HTTP failure at error with its status code, other exceptions at error, and success at
        // debug.
        _cmpClient.PostAsync<object>(eventUrl, body).ContinueWith(t =>
        {
            if (t.Exception?.InnerException is HttpRequestException requestEx && requestEx.StatusCode == HttpStatusCode.NotFound)
            {
                _log.LogDebug("CMS content was not found on task: '{RequestUri}'", eventUrl);
            }
            else if (t.Exception?.InnerException is HttpRequestException httpEx)
            {
                _log.LogError("CMP returned {StatusCode} for {RequestUri}", httpEx.StatusCode, eventUrl);
            }
            else if (t.Exception is not null)
            {
                _log.LogError(t.Exception.InnerException ?? t.Exception, "Failed to send event to CMP");
            }
            else
            {
                _log.LogDebug("Successfully sent preview event to '{RequestUri}'", eventUrl);
            }
        });
    }
}
