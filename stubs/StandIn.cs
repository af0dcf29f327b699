// Registers the stand-in for the host CMS, and maps what an editor, the CMP and its token service
// would otherwise do in their own programs. It is not the CMS itself; see README.md.
using System.Globalization;
using System.Text.Json;
using EPiServer;
using EPiServer.Authorization;
using EPiServer.Cms.Shell.UI.Rest;
using EPiServer.Cms.Shell.UI.Rest.Internal;
using EPiServer.Core;
using EPiServer.Data.Entity;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Framework.Initialization;
using EPiServer.OptimizelyIdentity;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using EPiServer.Shell.Modules;
using EPiServer.Shell.ViewComposition;
using EPiServer.Shell.ViewComposition.Internal;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Optimizely.Cmp.Client;
using Optimizely.Cms.Preview1;
using Optimizely.Cms.Preview1.Security;

namespace Microsoft.Extensions.DependencyInjection;

public static class CmsStandInExtensions
{
    public static IServiceCollection AddCmsStandIn(this IServiceCollection services)
    {
        services.AddHttpContextAccessor();
        foreach (var type in new[] { typeof(ContentStore), typeof(CmsSetup), typeof(ContentAccess), typeof(PageUrls), typeof(SynchronizingUserService) })
        {
            services.AddSingleton(type);
            foreach (var service in type.GetInterfaces())
            {
                services.AddSingleton(service, provider => provider.GetRequiredService(type));
            }
        }
        services.AddSingleton<ProjectRepository>()
            .AddSingleton<ContentRootRepository>()
            .AddSingleton<AncestorReferencesLoader>()
            .AddSingleton<ContentAssetHelper>()
            .AddSingleton<EditUrlResolver>()
            .AddSingleton<UIDescriptorRegistry>()
            .AddSingleton<IContentReferenceModelCreator, ContentReferenceModelCreator>()
            .AddSingleton<CmpServerStandIn>()
            .AddSingleton(provider => provider.GetRequiredService<IOptions<ProtectedModuleOptions>>().Value)
            .AddTransient(typeof(IConfigureOptions<>), typeof(ConfigureFromOptionsAttribute<>))
            .AddHostedService<InitializationHost>()
            .AddOptions<OptimizelyIdentityOptions>().BindConfiguration("Optimizely:Identity");
        return services;
    }

    public static IEndpointRouteBuilder MapCmsStandIn(this IEndpointRouteBuilder app)
    {
        // The token service: a short-lived JWT for a configured OAuth client.
        app.MapPost("/cms/token", async (HttpRequest request, IOptions<CmsServiceOptions> options, ISigningCredentialsProvider signing) =>
        {
            var form = await request.ReadFormAsync();
            // The form's grant_type and scope are never read: unlike an OAuth client-credentials
            // token endpoint, only the client id and secret are matched.
            var client = options.Value.OauthClients.FirstOrDefault(c => c.ClientId == form["client_id"] && c.ClientSecret == form["client_secret"]);
            if (client is null)
            {
                return Results.Unauthorized();
            }
            var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Issuer = "opti-content-api",
                Audience = "opti-content-api",
                Expires = DateTime.UtcNow.AddMinutes(10),
                Claims = new Dictionary<string, object> { ["name"] = client.ClientId },
                SigningCredentials = signing.GetSigningCredentials().First()
            });
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 600 });
        });

        // The editor's save of a version under a new name: a plain save.
        app.MapPost("/cms/content/{link}", (ContentReference link, string name, IContentRepository repository) =>
        {
            if (!repository.TryGet<BasicContent>(link, out var content))
            {
                return Results.NotFound();
            }
            var edited = (BasicContent)((IReadOnly)content).CreateWritableClone();
            edited.Name = name;
            return Results.Ok(repository.Save(edited, SaveAction.Save).ToString());
        });

        // The editor's save of an access entry, for a user or a role.
        app.MapPut("/cms/access/{link}", (ContentReference link, string user, AccessLevel level, ContentAccess access) =>
        {
            access.Save(link, user, level);
            return Results.Ok();
        });

        app.MapGet("/cms/references/{link}", (ContentReference link, ReferencedContentResolver resolver) => resolver.GetReferenceList(link));

        // A composite view of a registered protected module, found by its route segment.
        app.MapGet("/cms/{module}/{segment}", (string module, string segment, string? context, ProtectedModuleOptions modules) =>
        {
            var view = modules.Items.Any(m => m.Name.Equals(module, StringComparison.OrdinalIgnoreCase))
                ? InitializationEngine.TypesWith<CompositeViewAttribute>()
                    .Select(t => ((ICompositeView)Activator.CreateInstance(t)!).CreateView())
                    .FirstOrDefault(v => v is IRoutable r && r.RouteSegment.Equals(segment, StringComparison.OrdinalIgnoreCase))
                : null;
            return view is null
                ? Results.NotFound()
                : Results.Ok(new
                {
                    view.Name,
                    view.Title,
                    view.DefaultContext,
                    Container = (object)view.RootContainer,
                    (view as IWithPlatformNavigationSupport)?.SupportsPlatformNavigation,
                    Context = context
                });
        });

        // A page: published content in the default mode; preview and edit only for their roles.
        app.MapGet(PageUrls.Route, (string lang, HttpContext http, IContextModeResolver modes, IContentRouteHelper route, IOptions<CmsPolicyOptions> policy,
            IContentRepository repository, ContentAssetHelper assets, IUrlResolver urls) =>
        {
            var mode = modes.CurrentMode;
            if (mode != ContextMode.Default && !policy.Value.PreviewRoles.Concat(policy.Value.EditRoles).Any(http.User.IsInRole))
            {
                return Results.Unauthorized();
            }
            var link = mode == ContextMode.Default ? route.ContentLink.ToReferenceWithoutVersion() : route.ContentLink;
            if (!repository.TryGet<BasicContent>(link, CultureInfo.GetCultureInfo(lang), out var content)
                || mode == ContextMode.Default && content.Status != VersionStatus.Published)
            {
                return Results.NotFound();
            }
            var folder = assets.GetAssetFolder(content.ContentLink);
            return Results.Ok(new
            {
                content.Name,
                Language = content.Language.Name,
                content.Status,
                Properties = content.Property.ToDictionary(p => p.Key, p => p.Value.Value),
                Media = folder is null ? [] : repository.GetDescendents(folder.ContentLink).Select(m => urls.GetUrl(m, lang, new VirtualPathArguments { ContextMode = mode })).ToList()
            });
        });

        // The CMP server: logs and keeps each event.
        app.MapPost("/cmp/tasks/{taskId}/cms-contents/{contentId}/handle-event", (HttpRequest request, JsonElement body, CmpServerStandIn cmp) =>
        {
            cmp.Receive(request.Path, body);
            return Results.Ok(new { });
        });
        return app;
    }
}
