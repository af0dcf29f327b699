/*
 * Runs the example application in memory for tests, optionally overriding configuration with
 * key/value pairs. Every HttpClient the app builds is sent back into the same in-memory server, so
 * the app's outgoing calls reach its own endpoints. Tests create a host, call SignedIn to get a
 * client with a bearer token, and send requests with Json or Status. Json fails the test on any
 * non-success status, while Status only returns the code. Get reads services from the host's
 * container so tests can inspect them.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

/// <summary>The example host in memory, with its CMP client posting back into it.</summary>
public sealed class ExampleHost(params (string Key, string Value)[] settings) : WebApplicationFactory<Program>
{
    /// <summary>
    /// Content id of the article that the tests use.
    /// </summary>
    public const string Article = "10000000-0000-4000-8000-000000000002";
    public const string ArticleApi = "/api/orchestrate/content/" + Article;

    // Many hosts in one process would each watch the settings files, past the machine's limit.
    static ExampleHost() => Environment.SetEnvironmentVariable("DOTNET_hostBuilder__reloadConfigOnChange", "false");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // These pairs are added after the app's own sources, so they win on equal keys. A colon
        // addresses a nested section, as in ("Cms:ContentMarketingPlatform:PreviewTokenTimeout",
        // "00:00:01").
        builder.ConfigureAppConfiguration(c => c.AddInMemoryCollection(settings.Select(s => KeyValuePair.Create(s.Key, (string?)s.Value))));
        // Replacing the primary handler on every factory-made client keeps all of the app's
        // outgoing requests inside the process.
        builder.ConfigureServices(s => s.ConfigureHttpClientDefaults(h => h.ConfigurePrimaryHttpMessageHandler(() => new TestServerHandler(this))));
    }

    /// <summary>Reaches the in-memory server once it is up: clients are made while it starts.</summary>
    private sealed class TestServerHandler(ExampleHost host) : HttpMessageHandler
    {
        /// <summary>
        /// Lazy reads host.Server only on the first send, when the server exists. That invoker then
        /// serves every later request through this handler.
        /// </summary>
        private readonly Lazy<HttpMessageInvoker> _server = new(() => new HttpMessageInvoker(host.Server.CreateHandler()));

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            _server.Value.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// Throws if T is not registered, so a test fails early instead of working with null.
    /// </summary>
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>A client with a bearer token from the token service.</summary>
    public async Task<HttpClient> SignedIn()
    {
        var client = CreateClient();
        // Client-credentials form posted to the app's own token endpoint.
        var response = await client.PostAsync("/cms/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = "cmp",
            ["client_secret"] = "example-secret"
        }));
        // GetProperty throws if the response has no access_token, which ends the test there.
        var token = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("access_token").GetString();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }
}

public static class HttpClientExtensions
{
    public static async Task<JsonElement> Json(this HttpClient client, string url, HttpMethod? method = null, object? body = null)
    {
        // The method defaults to GET, and a body is sent as JSON only when one is given.
        var response = await client.SendAsync(new HttpRequestMessage(method ?? HttpMethod.Get, url) { Content = body is null ? null : JsonContent.Create(body) });
        // On failure the message holds the URL, the numeric status and the response text.
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Does not check for success, so tests can assert on 4xx answers.
    /// </summary>
    public static async Task<int> Status(this HttpClient client, string url, HttpMethod? method = null, object? body = null) =>
        (int)(await client.SendAsync(new HttpRequestMessage(method ?? HttpMethod.Get, url) { Content = body is null ? null : JsonContent.Create(body) })).StatusCode;
}
