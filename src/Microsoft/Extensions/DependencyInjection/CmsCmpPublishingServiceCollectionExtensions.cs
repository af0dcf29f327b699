/*
 * Registers everything the content marketing platform publishing API needs in one call. This
 * covers its singleton services, the CMP client, the CMS service preview API, and JWT bearer
 * authentication under the publishing scheme. It also adds the CMP preview role to the CMS preview
 * and edit roles, and adds a protected module and embedded localization. Callers may pass
 * delegates to configure the CMP client and ContentMarketingPlatformOptions.
 */
using System;
using EPiServer.Cms.Shell.UI.Rest.Internal;
using EPiServer.Framework.Localization;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Optimizely.Cms.Cmp.Publishing;
using Optimizely.Cms.Cmp.Publishing.Events;
using Optimizely.Cms.Cmp.Publishing.Internal;
using Optimizely.Cms.Cmp.Publishing.Preview.Internal;
using Optimizely.Cms.Cmp.Publishing.Security;
using Optimizely.Cms.DependencyInjection;
using Optimizely.Cms.Preview1.Security;
using EPiServer.Authorization;
using EPiServer.Shell.Modules;

// ReSharper disable once CheckNamespace
namespace Microsoft.Extensions.DependencyInjection
{
    public static class CmsCmpPublishingServiceCollectionExtensions
    {
        /// <summary>
        /// Add the services and depenendcies required by the Content Marketing Platform Publishing API
        /// </summary>
        /// <param name="services"></param>
        /// <param name="clientOptions">Configures the internal <see cref="Optimizely.Cmp.Client.CmpClientOptions"/>. Only needed if you are using <see cref="Publishing.Preview"/>.</param>
        /// <param name="options">Configures the <see cref="ContentMarketingPlatformOptions"/></param>
        /// <returns></returns>
        public static IServiceCollection AddCmsCmpPublishing(this IServiceCollection services, Action<Optimizely.Cmp.Client.CmpClientOptions>? clientOptions = null, Action<ContentMarketingPlatformOptions>? options = null)
        {
            // These services are singletons, so one instance is shared across every request.
            services.AddSingleton<ContentEventProcessor>();
            services.AddSingleton<EndpointsResolver>();
            services.AddSingleton<ContentService>();

            services.AddSingleton<PreviewAccessTokenProvider>();
            // The initializer runs as a hosted service, which starts with the application host.
            services.AddHostedService<ContentEventInitializer>();

            services.AddTransient<ReferencedContentResolver, CmpReferencedContentResolver>();
            // Registers the options type even without a delegate, so
            // IOptions<ContentMarketingPlatformOptions> still resolves, with defaults.
            services.AddOptions<ContentMarketingPlatformOptions>();
            if (options != null)
            {
                services.Configure(options);
            }

            // The client delegate is passed on as given, whether or not it is null.
            services
                .AddOptimizelyCmpClient(clientOptions)
                .AddOptimizelyCmsServicePreview1()
                .AddAuthentication()
                .AddJwtBearer(SecurityDefaults.AuthenticationScheme,
                o => o.MapInboundClaims = false);   // keeps the token claim names from being changed


            services.ConfigureOptions<ConfigureAuthentication>();
            // PostConfigure runs after every Configure call, so the CMP preview role is appended
            // to both role lists whatever other configuration set.
            services.PostConfigure<CmsPolicyOptions>(ops =>
            {
                ops.PreviewRoles.Add(PreviewAccessTokenProvider.CmpPreviewRole);
                ops.EditRoles.Add(PreviewAccessTokenProvider.CmpPreviewRole);
            });

            services.Configure<ProtectedModuleOptions>(pm =>
            {
                pm.Items.Add(new ModuleDetails { Name = "EPiServer.Cms.FormEditor" });
            });

            services.AddEmbeddedLocalization<CmpReferencedContentResolver>();
            return services;
        }
    }
}
