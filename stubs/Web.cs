// Stand-in for the host CMS's links, URLs and page routing. A page URL is
// "/pages/{mode}/{language}/{contentLink}", the mode being default, preview or edit. It is not the
// CMS itself; see README.md.
using System.Globalization;
using EPiServer.Core;
using EPiServer.Core.Routing;
using EPiServer.Shell.Modules;
using Microsoft.AspNetCore.Http;

namespace EPiServer.Web
{
    public record PermanentLinkMap(Guid Guid, ContentReference ContentReference);

    public interface IPermanentLinkMapper
    {
        PermanentLinkMap? Find(ContentReference contentReference);
        PermanentLinkMap? Find(Guid guid);
    }

    public enum ContextMode
    {
        Default,
        Edit,
        Preview
    }

    public interface IContextModeResolver
    {
        ContextMode CurrentMode { get; }
    }

    public static class VirtualPathUtilityEx
    {
        public static string Combine(string path, string relativePath) => $"{path.TrimEnd('/')}/{relativePath.TrimStart('/')}";

        public static string AppendTrailingSlash(string path) => path.EndsWith('/') ? path : path + "/";
    }
}

namespace EPiServer.Web.Routing
{
    public class VirtualPathArguments
    {
        public ContextMode ContextMode { get; set; }
        public bool ForceCanonical { get; set; }
        public bool ForceAbsolute { get; set; }
    }

    public class UrlResolverArguments : VirtualPathArguments
    {
    }

    public interface IUrlResolver
    {
        string GetUrl(ContentReference contentLink, string language, VirtualPathArguments arguments);
    }

    public class EditUrlArguments
    {
        public CultureInfo? Language { get; set; }
        public bool ForceEditHost { get; set; }
        public bool ForceHost { get; set; }
    }

    public interface IContentRouteHelper
    {
        ContentReference ContentLink { get; }
    }

    public interface IRoutable
    {
        string RouteSegment { get; set; }
    }

    /// <summary>The edit view of the CMS, under the protected modules' root on the request's host.</summary>
    public class EditUrlResolver(IHttpContextAccessor httpContextAccessor, ProtectedModuleOptions modules)
    {
        public virtual UrlBuilder GetEditViewUrl(ContentReference contentLink, EditUrlArguments arguments)
        {
            var url = new UrlBuilder(PageUrls.Host(httpContextAccessor) + VirtualPathUtilityEx.Combine(modules.RootPath.TrimStart('~'), "edit/"));
            url.QueryCollection["language"] = arguments.Language?.Name;
            url.QueryCollection["context"] = contentLink.ToString();
            return url;
        }
    }

    /// <summary>Makes page URLs, raising GeneratedUrl for each, and reads them back from the request.</summary>
    public class PageUrls(IHttpContextAccessor httpContextAccessor) : IUrlResolver, IContentUrlGeneratorEvents, IContentRouteHelper, IContextModeResolver
    {
        public const string Route = "/pages/{mode}/{lang}/{link}";

        public event EventHandler<UrlGeneratorEventArgs>? GeneratedUrl;

        internal static string Host(IHttpContextAccessor httpContextAccessor) =>
            httpContextAccessor.HttpContext?.Request is { } request ? $"{request.Scheme}://{request.Host}" : "";

        private string[] Segments =>
            (httpContextAccessor.HttpContext?.Request.Path.Value ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries) is ["pages", _, _, _] segments
                ? segments
                : ["pages", "", "", ""];

        public ContentReference ContentLink => ContentReference.TryParse(Segments[3], out var link) ? link : ContentReference.EmptyReference;

        public ContextMode CurrentMode => Enum.TryParse<ContextMode>(Segments[1], true, out var mode) ? mode : ContextMode.Default;

        /// <summary>An absolute URL on the request's host; in the default mode it names no version.</summary>
        public string GetUrl(ContentReference contentLink, string language, VirtualPathArguments arguments)
        {
            // Only ContextMode is read from the arguments; ForceCanonical and ForceAbsolute are
            // ignored and every URL is absolute on the request's host, whereas the CMS's URL
            // resolver gives a relative URL unless it is asked for an absolute one.
            var mode = arguments?.ContextMode ?? ContextMode.Default;
            var link = mode == ContextMode.Default ? contentLink.ToReferenceWithoutVersion() : contentLink;
            var url = new UrlBuilder($"{Host(httpContextAccessor)}/pages/{mode.ToString().ToLowerInvariant()}/{language}/{link}");
            GeneratedUrl?.Invoke(this, new UrlGeneratorEventArgs(new UrlGeneratorContext(contentLink, url)));
            return url.ToString();
        }
    }
}
