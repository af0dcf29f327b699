/*
 * Appends a fresh, time-limited preview token to URLs generated for media when a request that
 * carries a preview token is rendered in edit mode. Handle is called for each generated URL. It
 * returns early unless the current request has the token query parameter, the URL points at
 * content, the context mode is Edit and the loaded content is media. The new token is bound to
 * that media item's own content link.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.Core.Routing;
using EPiServer.Web;
using Microsoft.AspNetCore.Http;
using Optimizely.Cms.Cmp.Publishing.Preview.Internal;

namespace Optimizely.Cms.Cmp.Publishing.Preview;

internal class AssetsPreviewUrlHandler
{
    private readonly IContextModeResolver _contextModeResolver;
    private readonly IHttpContextAccessor _contextAccessor;
    private readonly IContentLoader _contentLoader;
    private readonly PreviewAccessTokenProvider _accessTokenProvider;

    public AssetsPreviewUrlHandler(IContextModeResolver contextModeResolver
        , IHttpContextAccessor contextAccessor
        , IContentLoader contentLoader
        , PreviewAccessTokenProvider accessTokenProvider)
    {
        _contextModeResolver = contextModeResolver;
        _contextAccessor = contextAccessor;
        _contentLoader = contentLoader;
        _accessTokenProvider = accessTokenProvider;
    }

    public void Handle(UrlGeneratorEventArgs args)
    {
        // Only requests that arrived with a token are handled, so URLs built for requests without
        // the parameter stay unchanged.
        if (string.IsNullOrEmpty(_contextAccessor.HttpContext?.Request.Query[PreviewAccessTokenProvider.QueryStringName]))
        {
            return;
        }

        var contentLink = args.Context.ContentLink;
        if (ContentReference.IsNullOrEmpty(contentLink))
        {
            return;
        }

        // Outside Edit mode no token is added, even when the request carries one.
        if (_contextModeResolver.CurrentMode == ContextMode.Edit)
        {
            var content = _contentLoader.Get<IContent>(contentLink);
            if (content is null)
            {
                return;
            }
            // Only media gets a token, so pages and blocks linked from a preview keep their plain
            // URLs.
            if (content is not IContentMedia)
            {
                return;
            }

            var token = _accessTokenProvider.GetPreviewToken(content.ContentLink);

            // The URL is marked non-cacheable because it embeds an expiring token, and a cached
            // copy would outlive it.
            args.Context.Url.QueryCollection[PreviewAccessTokenProvider.QueryStringName] = Uri.EscapeDataString(token);
            args.IsCacheable = false;
        }
    }
}
