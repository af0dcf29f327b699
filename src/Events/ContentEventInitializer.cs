/*
 * Hosted service that wires the CMS content-saved and security-saved events to
 * ContentEventProcessor at startup and unwires them at shutdown. Before subscribing, it validates
 * the Content Marketing Platform options through their data annotations. If validation fails, it
 * logs the joined failures and returns without subscribing, so no events are forwarded. StopAsync
 * detaches the same two handlers.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Optimizely.Cms.Cmp.Publishing.Events;

internal sealed class ContentEventInitializer : IHostedService
{
    private readonly IContentEvents _contentEvents;
    private readonly IContentSecurityEvents _contentSecurityEvents;
    private readonly ContentEventProcessor _handler;
    private readonly IOptions<ContentMarketingPlatformOptions> _options;
    private readonly ILogger<ContentEventInitializer> _log;

    public ContentEventInitializer(IContentEvents contentEvents, IContentSecurityEvents contentSecurityEvents, ContentEventProcessor handler, IOptions<ContentMarketingPlatformOptions> options, ILogger<ContentEventInitializer> log)
    {
        _contentEvents = contentEvents;
        _contentSecurityEvents = contentSecurityEvents;
        _handler = handler;
        _options = options;
        _log = log;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The options instance is validated through its data annotations, with null for both the
        // validator name and the options name.
        var validationResult = new DataAnnotationValidateOptions<ContentMarketingPlatformOptions>(default).Validate(default, _options.Value);

        if (validationResult.Failed)
        {
            // Failures are joined with commas into one log message; startup is not aborted.
            var message = string.Join(',', validationResult.Failures);
            _log.LogError("Content Marketing Platform has not been configured correctly. {Failures}", message);
            return Task.CompletedTask;

        }

        // Only after validation passes are both handlers attached; the processor itself is the
        // shared dependency that receives each event.
        _contentEvents.SavedContent += _handler.ContentSaved;
        _contentSecurityEvents.ContentSecuritySaved += _handler.ContentSecuritySaved;

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _contentEvents.SavedContent -= _handler.ContentSaved;
        _contentSecurityEvents.ContentSecuritySaved -= _handler.ContentSecuritySaved;

        return Task.CompletedTask;
    }
}
