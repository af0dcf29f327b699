/*
 * Builds the URLs a CMP client needs for one content item: an absolute canonical public URL, a
 * preview URL that carries an access token, and two edit-mode URLs. The constructor sets the
 * arguments for the public URL and works out the protected-modules path. GetEndpoints takes the
 * path or the scheme-and-host part of the CMS edit view URL and appends query and fragment strings
 * built by hand. When a project ID is given, project parameters are added to the preview and edit
 * URLs.
 */
using EPiServer.Core;
using EPiServer.Shell.Modules;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Options;
using Optimizely.Cms.Cmp.Publishing.Models;
using Optimizely.Cms.Cmp.Publishing.Preview.Internal;
using System.Globalization;
using System.Web;

namespace Optimizely.Cms.Cmp.Publishing.Internal
{
	/// <summary>
	/// Provides logic for generating endpoints
	/// </summary>
	public class EndpointsResolver
	{
		private readonly EditUrlResolver _editUrlResolver;
		private readonly PreviewAccessTokenProvider _accessTokenProvider;
		private readonly IUrlResolver _urlResolver;
		/// <summary>
		/// Built once in the constructor and reused for every public URL: the default context,
		/// forced canonical and absolute.
		/// </summary>
		private readonly VirtualPathArguments _publicArguments;
		private readonly string _rootOfProtectedModulesPath;

		/// <summary>
		/// Initializes a new instance of the <see cref="EndpointsResolver" /> class with the passed-in dependencies.
		/// </summary>
		public EndpointsResolver(
			ProtectedModuleOptions protectedModuleOptions,
			IUrlResolver urlResolver,
			EditUrlResolver editUrlResolver,
			PreviewAccessTokenProvider accessTokenProvider)
		{
			_publicArguments = new()
			{
				ContextMode = ContextMode.Default,
				ForceCanonical = true,
				ForceAbsolute = true
			};

			_urlResolver = urlResolver ?? throw new ArgumentNullException(nameof(urlResolver));
			_editUrlResolver = editUrlResolver ?? throw new ArgumentNullException(nameof(editUrlResolver));
			_accessTokenProvider = accessTokenProvider ?? throw new ArgumentNullException(nameof(accessTokenProvider));
			// Keeps the text after the first '~' of the root path, so "~/EPiServer" becomes
			// "/EPiServer"; with no '~', IndexOf gives -1 and the whole path is kept. Null options
			// or a null root path throw ArgumentNullException.
			_rootOfProtectedModulesPath = protectedModuleOptions?.RootPath?[(protectedModuleOptions.RootPath.IndexOf('~', StringComparison.OrdinalIgnoreCase) + 1)..] ?? throw new ArgumentNullException(nameof(protectedModuleOptions));
		}

        /// <summary>
        /// Generate endpoints for a certain content
        /// </summary>
        /// <param name="contentReference"></param>
        /// <param name="lang">language</param>
        ///  <param name="projectId">The current project Id</param>
        /// <returns>endpoints model</returns>
        public EndpointsModel GetEndpoints(ContentReference contentReference, string lang, string? projectId = null)
		{
			// ForceEditHost and ForceHost make the edit URL absolute, so its Uri parts can be read
			// below; an unknown language name makes GetCultureInfo throw.
			var editUrl = _editUrlResolver.GetEditViewUrl(contentReference, new EditUrlArguments { Language = CultureInfo.GetCultureInfo(lang), ForceEditHost = true, ForceHost = true });
			var previewUrl = GetPreviewUrlWithToken(contentReference, lang, projectId);
			var publicUrl = _urlResolver.GetUrl(contentReference, lang, _publicArguments);
			// Only the scheme, host, port and path of the edit URL are kept; its query and
			// fragment are replaced by those built in CreateEditUrl.
			var editCmsBackendUrl = CreateEditUrl(editUrl.Uri.GetLeftPart(UriPartial.Path), contentReference, lang, projectId);
			// Uses only the scheme and host of the edit URL, joined to the protected-modules path,
			// as the base for the embedded editor.
			var editCmsNewBackendUrl = CreateEmbeddedEditUrl(
				path: VirtualPathUtilityEx.Combine(
					editUrl.Uri.GetLeftPart(UriPartial.Authority), _rootOfProtectedModulesPath),
				contentReference,
				lang,
				projectId);

			return new EndpointsModel(
				publicUrl,
				previewUrl,
				editCmsBackendUrl,
				editCmsNewBackendUrl);
		}

		private static string CreateEditUrl(string path, ContentReference contentLink, string lang, string? projectId = null)
		{
            if (projectId is not null)
            {
                return $"{VirtualPathUtilityEx.AppendTrailingSlash(path)}?language={lang}&context={contentLink}&project={projectId}#context=epi.cms.contentdata:///{contentLink}&viewsetting=viewlanguage:///{lang}&project={projectId}:///";
            }

            return $"{VirtualPathUtilityEx.AppendTrailingSlash(path)}?language={lang}&context={contentLink}&viewsetting=viewlanguage:///{lang}";
		}

		private static string CreateEmbeddedEditUrl(string path, ContentReference contentLink, string lang, string? projectId = null)
		{
            if (projectId is not null)
            {
                return $"{VirtualPathUtilityEx.AppendTrailingSlash(path)}Episerver.CMS.FormEditor/Editor?context={contentLink}&project={projectId}#context=epi.cms.contentdata:///{contentLink}&viewsetting=viewlanguage:///{lang}&project={projectId}:///";
			}

            return $"{VirtualPathUtilityEx.AppendTrailingSlash(path)}Episerver.CMS.FormEditor/Editor?context={contentLink}&viewsetting=viewlanguage:///{lang}";
		}

		/// <summary>
		/// Builds a preview url with access token from content Id
		/// </summary>
		/// <param name="contentReference"></param>
		/// <param name="language">Language of preview</param>
        /// <param name="projectId">The current project Id</param>
		/// <returns></returns>
		public string GetPreviewUrlWithToken(
            ContentReference contentReference,
            string language,
            string? projectId)
        {

            var url = _urlResolver.GetUrl(contentReference, language, new UrlResolverArguments() { ContextMode = ContextMode.Preview, ForceAbsolute = true });

            var uri = new Uri(url, UriKind.RelativeOrAbsolute);
            var encodedAccessToken = _accessTokenProvider.GetPreviewToken(contentReference);

            // Any query parameters already on the preview URL are kept, while epiprojects and the
            // token parameter are added or overwritten.
            var decodedQuery = QueryHelpers.ParseQuery(uri.Query);

            if (projectId is not null)
                decodedQuery["epiprojects"] = projectId;

            // The token is escaped before it is stored, and QueryBuilder encodes each value again
            // when it builds the query string.
            decodedQuery[PreviewAccessTokenProvider.QueryStringName] = Uri.EscapeDataString(encodedAccessToken);

            var queryBuilder = new QueryBuilder(decodedQuery);

            var uriBuilder = new UriBuilder(uri)
            {
                Query = queryBuilder.ToString()
            };

            return uriBuilder.Uri.AbsoluteUri;
        }
	}
}
