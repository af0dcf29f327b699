/*
 * Checks that saving content held in a CMP project makes the app post a "saved_content" event to
 * the project's task path. The event carries a preview URL with a token, the title and the
 * language. Saves outside projects, saves of assets and publishing post nothing. CmpProject builds
 * a project with external id "T" holding two items. The app's posts travel through ExampleHost's
 * routed HttpClient into the app, where the CmpServerStandIn service records them, and Received
 * waits for them.
 */
using System.Text.Json;
using Optimizely.Cmp.Client;

public class SavedContentEventTests
{
    /// <summary>
    /// Built from the project's external id "T" and the article id without hyphens.
    /// </summary>
    private const string ArticleTask = "/cmp/tasks/T/cms-contents/10000000000040008000000000000002/handle-event";

    /// <summary>The example with a CMP project "T" that holds the article's en draft and its image.</summary>
    private static async Task<(ExampleHost Host, HttpClient Client)> CmpProject()
    {
        var host = new ExampleHost();
        var client = await host.SignedIn();
        // externalIdentifier "T" is the segment that appears in ArticleTask.
        var id = (await client.Json("/api/orchestrate/projects", HttpMethod.Post, new { id = 0, name = "Launch", externalIdentifier = "T" })).GetProperty("id").GetInt32();
        await client.Status($"/api/orchestrate/projects/{id}/items", HttpMethod.Post, new { id = 0, contentId = ExampleHost.Article, versionId = 6, language = "en" });
        // Second item: version 9 of another content.
        await client.Status($"/api/orchestrate/projects/{id}/items", HttpMethod.Post, new { id = 0, contentId = "10000000-0000-4000-8000-000000000003", versionId = 9, language = "en" });
        return (host, client);
    }

    /// <summary>The events the CMP got, once the first has come.</summary>
    private static async Task<CmpEvent[]> Received(ExampleHost host)
    {
        var cmp = host.Get<CmpServerStandIn>();
        // Polls every 100 ms, up to 50 times (about 5 seconds), until the first event arrives. If
        // none arrives, an empty array is returned and Assert.Single fails.
        for (var i = 0; i < 50 && cmp.Received.IsEmpty; i++)
        {
            await Task.Delay(100);
        }
        // Extra wait so that any later events are caught before the snapshot, letting
        // Assert.Single detect duplicates.
        await Task.Delay(200);
        return cmp.Received.ToArray();
    }

    [Fact]
    public async Task An_editors_save_of_content_in_a_CMP_project_posts_a_saved_content_event()
    {
        var (host, client) = await CmpProject();
        // The deconstructed tuple is not disposed, so this disposes the host when the test ends.
        using var _ = host;
        await client.Status("/cms/content/4_6?name=New%20title", HttpMethod.Post);

        var sent = Assert.Single(await Received(host));
        Assert.Equal(ArticleTask, sent.Path);
        Assert.Equal("saved_content", sent.Body.GetProperty("type").GetString());
        var data = sent.Body.GetProperty("data");
        // The escaped ? matches a literal query start, and .+ requires a non-empty token.
        Assert.Matches("^http://localhost/pages/preview/en/4_6\\?epiprojects=2&cmp_preview=.+", data.GetProperty("previewUrlToken").GetString());
        Assert.Equal(("New title", "en"), (data.GetProperty("contentTitle").GetString(), data.GetProperty("contentLanguage").GetString()));
    }

    [Fact]
    public async Task An_access_save_of_content_in_a_CMP_project_posts_a_saved_content_event()
    {
        var (host, client) = await CmpProject();
        using var _ = host;
        // Changing access on the same content also posts an event. The title is still the draft's
        // existing name.
        await client.Status("/cms/access/4_6?user=cmp&level=Edit", HttpMethod.Put);

        var sent = Assert.Single(await Received(host));
        Assert.Equal((ArticleTask, "Article draft"), (sent.Path, sent.Body.GetProperty("data").GetProperty("contentTitle").GetString()));
    }

    [Fact]
    public async Task Saves_outside_CMP_projects_saves_of_assets_and_publishing_post_nothing()
    {
        var (host, client) = await CmpProject();
        using var _ = host;
        // The first three requests are expected to post nothing. The article save after publishing
        // should then be the only event.
        await client.Status("/cms/content/3_3?name=Home", HttpMethod.Post);
        await client.Status("/cms/content/6_9?name=hero-2.png", HttpMethod.Post);
        await client.Status(ExampleHost.ArticleApi + "/6/language/en/publish?trackingPixel=X", HttpMethod.Post);
        await client.Status("/cms/content/4_6?name=After%20publish", HttpMethod.Post);

        var sent = Assert.Single(await Received(host));
        Assert.Equal("After publish", sent.Body.GetProperty("data").GetProperty("contentTitle").GetString());
    }
}
