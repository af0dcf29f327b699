/*
 * Adds middleware that lets a GET request carrying a signed preview token act as the CMP preview
 * client. It checks the token against the content link resolved for the request. On success it
 * replaces the request user with an identity named after the first configured OAuth client and
 * holding the CMP preview role. It then records a successful authentication result in the request
 * features.
 */
using System.Net.Http;
using System.Security.Claims;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Optimizely.Cms.Cmp.Publishing.Internal;
using Optimizely.Cms.Cmp.Publishing.Preview;
using Optimizely.Cms.Cmp.Publishing.Preview.Internal;
using Optimizely.Cms.Cmp.Publishing.Security;
using System;
using Optimizely.Cms.Preview1;
using Microsoft.AspNetCore.Http.Features.Authentication;
using System.Security.Principal;
using Microsoft.AspNetCore.Http.Features;
using System.Linq;

// ReSharper disable once CheckNamespace
namespace Microsoft.Extensions.DependencyInjection
{
    /// <summary>
    /// Extension methods to add Content Marketing Platform publishing to your CMS 12+ application
    /// </summary>
    public static class PreviewApplicationBuilder
    {
        [Obsolete("Renamed to UseCmsCmpPublishingPreviewLinks")]
        public static IApplicationBuilder UseStructuredContentPreviewAuthentication(this IApplicationBuilder app)
            => UseCmsCmpPublishingPreviewLinks(app);

        /// <summary>
        /// Adds preview signed access tokens support
        /// </summary>
        /// <param name="app"></param>
        /// <returns></returns>
        public static IApplicationBuilder UseCmsCmpPublishingPreviewLinks(this IApplicationBuilder app)
        {
            app.Use(async (context, next) =>
            {
                // Only GET requests with the token query key are handled here. Everything else
                // goes straight to the next middleware.
                if (context.Request.Query.ContainsKey(PreviewAccessTokenProvider.QueryStringName) &&
                    context.Request.Method ==  HttpMethod.Get.ToString())
                {
                    var tokenProvider = context.RequestServices.GetRequiredService<PreviewAccessTokenProvider>();
                    var contentRouteHelper = context.RequestServices.GetRequiredService<IContentRouteHelper>();
                    var protectedToken = context.Request.Query[PreviewAccessTokenProvider.QueryStringName];
                    // The token is checked against the content link the route helper gives for
                    // this request. A failed check ends the request with 403 and never calls the
                    // next middleware.
                    if (tokenProvider.IsValidPreviewToken(contentRouteHelper.ContentLink, protectedToken) == false)
                    {
                        context.Response.StatusCode = 403;
                        return;
                    }

                    var options = context.RequestServices.GetRequiredService<IOptions<CmsServiceOptions>>().Value;
                    // The first configured OAuth client supplies the identity name. With none
                    // configured, the request is refused with 403.
                    var client = options.OauthClients.FirstOrDefault();
                    if (client == null)
                    {
                        context.Response.StatusCode = 403;
                        return;
                    }
                    var identity = new ClaimsIdentity(new GenericIdentity(client.ClientId));
                    identity.AddClaim(new Claim(identity.RoleClaimType, PreviewAccessTokenProvider.CmpPreviewRole));   // map this client to some roles
                    context.User = new ClaimsPrincipal(identity);


                    // The same object is registered under both authentication feature interfaces.
                    // Code reading either one sees this principal and a successful result, tagged
                    // with this type's full name as the scheme.
                    var feature = new PreviewAuthenticationFeatures(
                        AuthenticateResult.Success(new AuthenticationTicket(context.User, typeof(PreviewAuthenticationFeatures).FullName!)));
                    context.Features.Set<IHttpAuthenticationFeature>(feature);
                    context.Features.Set<IAuthenticateResultFeature>(feature);
                }
                // Reached for every request not stopped with 403 above.
                await next(context);
            });

            return app;
        }

    }
}
