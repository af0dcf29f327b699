/*
 * Checks sign-in and errors of the orchestration API on a fresh ExampleHost per test: a signed-in
 * client gets the configured instance id and four non-empty package versions, a client without a
 * token gets 401, and a refused request comes back as problem details that carry a trace id.
 */
using System.Net.Http.Json;
using System.Text.Json;

public class ApiSignInTests
{
    [Fact]
    public async Task Init_and_packages_answer_the_instance_id_and_four_versions()
    {
        using var host = new ExampleHost();
        var client = await host.SignedIn();

        Assert.Equal("example-instance", (await client.Json("/api/orchestrate/init")).GetProperty("optiIDInstanceId").GetString());
        var versions = (await client.Json("/api/orchestrate/packages")).EnumerateObject().Select(p => p.Value.GetString()).ToList();
        Assert.Equal(4, versions.Count);
        Assert.All(versions, v => Assert.False(string.IsNullOrEmpty(v)));
    }

    [Fact]
    public async Task Calls_without_a_token_answer_401_and_errors_are_problem_details()
    {
        using var host = new ExampleHost();
        Assert.Equal(401, await host.CreateClient().Status("/api/orchestrate/packages"));

        // Version 0 with the language x! is a request the API refuses with 400, and the body is
        // expected as application/problem+json with status and traceId.
        var response = await (await host.SignedIn()).GetAsync(ExampleHost.ArticleApi + "/0/language/x!/endpoints");
        var problem = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("application/problem+json", response.Content.Headers.ContentType?.MediaType);
        Assert.Equal(400, problem.GetProperty("status").GetInt32());
        Assert.False(string.IsNullOrEmpty(problem.GetProperty("traceId").GetString()));
    }
}
