/*
 * Hooks preview-token handling into CMS URL generation as an initializable module. Initialize
 * builds one handler from services resolved through the service locator and subscribes to the
 * generated-URL event. Every URL generated afterwards is passed to that handler, and Uninitialize
 * removes the subscription. Both fields stay null until Initialize runs, so it must run before the
 * event fires or Uninitialize is called.
 */
using EPiServer;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Http;
using Optimizely.Cms.Cmp.Publishing.Preview.Internal;

namespace Optimizely.Cms.Cmp.Publishing.Preview;

[InitializableModule]
class AssetsPreviewInitialization : IInitializableModule
{
    AssetsPreviewUrlHandler? _assetsPreviewUrlHandler;
    EPiServer.Core.Routing.IContentUrlGeneratorEvents? _contentUrlGeneratorEvents;
    public void Initialize(InitializationEngine context)
    {
        _assetsPreviewUrlHandler = new(
            context.Locate.Advanced.GetInstance<EPiServer.Web.IContextModeResolver>(),
            context.Locate.Advanced.GetInstance<IHttpContextAccessor>(),
            context.Locate.Advanced.GetInstance<IContentLoader>(),
            context.Locate.Advanced.GetInstance<PreviewAccessTokenProvider>());
        _contentUrlGeneratorEvents = context.Locate.Advanced.GetInstance<EPiServer.Core.Routing.IContentUrlGeneratorEvents>();
        _contentUrlGeneratorEvents.GeneratedUrl += ContentUrlGeneratorEvents_GeneratedUrl;
    }

    public void Uninitialize(InitializationEngine context)
    {
        // Unsubscribing stops the long-lived event source from holding this module and calling
        // into it after the module is torn down.
        _contentUrlGeneratorEvents!.GeneratedUrl -= ContentUrlGeneratorEvents_GeneratedUrl;
    }

    private void ContentUrlGeneratorEvents_GeneratedUrl(object? sender, EPiServer.Core.Routing.UrlGeneratorEventArgs e)
    {
        _assetsPreviewUrlHandler!.Handle(e);
    }
}
