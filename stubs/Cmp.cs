// Replacement for the CMP's client (JSON posts through HttpClient), and a stand-in for the CMP's
// server that logs and keeps each event it gets. Neither is the CMP itself; see README.md.
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Optimizely.Cmp.Client;

namespace Optimizely.Cmp.Client
{
    public class CmpClientOptions
    {
        /// <summary>The CMP's API root, ending in '/'.</summary>
        public Uri? BaseUrl { get; set; }
    }

    public interface ICmpClient
    {
        Task<T?> PostAsync<T>(string relativeUrl, object body);
    }

    /// <summary>Posts JSON; a status other than success throws HttpRequestException with that status.</summary>
    internal class CmpClient(HttpClient httpClient) : ICmpClient
    {
        public async Task<T?> PostAsync<T>(string relativeUrl, object body)
        {
            using var response = await httpClient.PostAsJsonAsync(relativeUrl, body);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<T>();
        }
    }

    public record CmpEvent(string Path, JsonElement Body);

    public class CmpServerStandIn(ILogger<CmpServerStandIn> log)
    {
        public ConcurrentQueue<CmpEvent> Received { get; } = new();

        public void Receive(string path, JsonElement body)
        {
            log.LogInformation("CMP got {Event} at {Path}", body.GetRawText(), path);
            Received.Enqueue(new CmpEvent(path, body));
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class CmpClientServiceCollectionExtensions
    {
        /// <summary>The client, with its options bound to the "Optimizely:Cmp:Client" settings, then configured.</summary>
        public static IServiceCollection AddOptimizelyCmpClient(this IServiceCollection services, Action<CmpClientOptions>? configure = null)
        {
            var options = services.AddOptions<CmpClientOptions>().BindConfiguration("Optimizely:Cmp:Client");
            if (configure is not null)
            {
                options.Configure(configure);
            }
            services.AddHttpClient<ICmpClient, CmpClient>((provider, client) => client.BaseAddress = provider.GetRequiredService<IOptions<CmpClientOptions>>().Value.BaseUrl);
            return services;
        }
    }
}
