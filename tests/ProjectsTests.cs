/// <summary>
/// Exercises the project API with a signed-in client: creating, listing and deleting projects, and
/// adding and removing items only through their own project. It also checks that deleting a project
/// empties its item list. Each test uses its own host and takes ids from server responses.
/// </summary>
public class ProjectsTests
{
    /// <summary>
    /// The id is sent as 0. The server's response supplies the real id.
    /// </summary>
    private static object Project(string name, string externalIdentifier) => new { id = 0, name, externalIdentifier };

    [Fact]
    public async Task Projects_are_created_listed_and_deleted()
    {
        using var host = new ExampleHost();
        var client = await host.SignedIn();

        var id = (await client.Json("/api/orchestrate/projects", HttpMethod.Post, Project("Launch", "T1"))).GetProperty("id").GetInt32();
        // Single with a predicate fails unless exactly one listed project has the new id. Other
        // projects may also be listed.
        var listed = (await client.Json("/api/orchestrate/projects")).EnumerateArray().Single(p => p.GetProperty("id").GetInt32() == id);
        Assert.Equal("Launch", listed.GetProperty("name").GetString());
        Assert.Equal("T1", listed.GetProperty("externalIdentifier").GetString());

        Assert.Equal(200, await client.Status($"/api/orchestrate/projects/{id}", HttpMethod.Delete));
        Assert.DoesNotContain((await client.Json("/api/orchestrate/projects")).EnumerateArray(), p => p.GetProperty("id").GetInt32() == id);
    }

    [Fact]
    public async Task Items_are_added_listed_and_deleted_only_through_their_own_project()
    {
        using var host = new ExampleHost();
        var client = await host.SignedIn();
        var id = (await client.Json("/api/orchestrate/projects", HttpMethod.Post, Project("Launch", "T1"))).GetProperty("id").GetInt32();

        // Version 6 of the article in "sv" is accepted.
        Assert.Equal(200, await client.Status($"/api/orchestrate/projects/{id}/items", HttpMethod.Post,
            new { id = 0, contentId = ExampleHost.Article, versionId = 6, language = "sv" }));
        // A random content id is answered with 400.
        Assert.Equal(400, await client.Status($"/api/orchestrate/projects/{id}/items", HttpMethod.Post,
            new { id = 0, contentId = Guid.NewGuid(), versionId = 6, language = "sv" }));
        // Single also proves that the refused post added no item.
        var item = (await client.Json($"/api/orchestrate/projects/{id}/items")).EnumerateArray().Single();
        Assert.Equal(ExampleHost.Article, item.GetProperty("contentId").GetString());
        Assert.Equal(6, item.GetProperty("versionId").GetInt32());
        Assert.Equal("sv", item.GetProperty("language").GetString());

        var itemId = item.GetProperty("id").GetInt32();
        // An item id that does not exist gives 404.
        Assert.Equal(404, await client.Status($"/api/orchestrate/projects/{id}/items/999", HttpMethod.Delete));
        // The real item addressed under project 1 gives 400, and it stays in place for the delete
        // that follows.
        Assert.Equal(400, await client.Status($"/api/orchestrate/projects/1/items/{itemId}", HttpMethod.Delete));
        Assert.Equal(200, await client.Status($"/api/orchestrate/projects/{id}/items/{itemId}", HttpMethod.Delete));
        Assert.Empty((await client.Json($"/api/orchestrate/projects/{id}/items")).EnumerateArray());
    }

    [Fact]
    public async Task Deleting_a_project_deletes_its_items()
    {
        using var host = new ExampleHost();
        var client = await host.SignedIn();
        var id = (await client.Json("/api/orchestrate/projects", HttpMethod.Post, Project("Launch", "T1"))).GetProperty("id").GetInt32();
        // The status is not checked here; this call only sets up an item.
        await client.Status($"/api/orchestrate/projects/{id}/items", HttpMethod.Post, new { id = 0, contentId = ExampleHost.Article, versionId = 6, language = "en" });

        await client.Status($"/api/orchestrate/projects/{id}", HttpMethod.Delete);

        // Json asserts success, so the deleted project's item list must come back as an empty
        // array, not an error.
        Assert.Empty((await client.Json($"/api/orchestrate/projects/{id}/items")).EnumerateArray());
    }
}
