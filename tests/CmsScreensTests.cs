/// <summary>
/// Exercises the CMS screens the integration feeds: the references list of a content item, expected
/// to show the CMP projects that hold a version of it, and the composite view reached through the
/// embedded edit URL. Each test starts its own ExampleHost and signs in before it calls the API.
/// </summary>
public class CmsScreensTests
{
    [Fact]
    public async Task References_list_the_CMP_projects_of_the_content_first()
    {
        using var host = new ExampleHost();
        var client = await host.SignedIn();
        foreach (var name in new[] { "Launch", "Summer" })
        {
            // Each project gets version 6 of the article in English, so the tree path later joins
            // both project names in the order they were added.
            var id = (await client.Json("/api/orchestrate/projects", HttpMethod.Post, new { id = 0, name, externalIdentifier = name })).GetProperty("id").GetInt32();
            await client.Status($"/api/orchestrate/projects/{id}/items", HttpMethod.Post, new { id = 0, contentId = ExampleHost.Article, versionId = 6, language = "en" });
        }
        // A further item, version 5, in project 1 still leaves a single entry with the same two
        // names.
        await client.Status("/api/orchestrate/projects/1/items", HttpMethod.Post, new { id = 0, contentId = ExampleHost.Article, versionId = 5, language = "en" });

        var entry = Assert.Single((await client.Json("/cms/references/4")).EnumerateArray());
        Assert.Equal("CMP", entry.GetProperty("name").GetString());
        Assert.Equal(["CMP tasks", "Launch, Summer"], entry.GetProperty("treePath").EnumerateArray().Select(p => p.GetString()));
        Assert.Equal("episerver.core.pagedata", entry.GetProperty("typeIdentifier").GetString());
        // Content 3 is in no project, so its references list is empty.
        Assert.Empty((await client.Json("/cms/references/3")).EnumerateArray());
    }

    [Fact]
    public async Task The_embedded_edit_url_opens_the_form_editor_view()
    {
        using var host = new ExampleHost();
        var client = await host.SignedIn();
        var url = (await client.Json(ExampleHost.ArticleApi + "/6/language/en/endpoints")).GetProperty("embeddedEditUrl").GetString()!;

        // The URL is fetched by a client without a token, and the context 4_6 (content 4, version
        // 6) is passed through to the view.
        var view = await host.CreateClient().Json(url);
        Assert.Equal("MyView", view.GetProperty("name").GetString());
        Assert.Equal("epi-cms-welcome-integration/customcontainer", view.GetProperty("container").GetProperty("containerType").GetString());
        Assert.Equal("MyView_rootContainer", view.GetProperty("container").GetProperty("settings").GetProperty("id").GetString());
        Assert.Equal("4_6", view.GetProperty("context").GetString());
        // A module name that is not registered among the protected modules gives 404.
        Assert.Equal(404, await client.Status("/cms/Other.Module/Editor"));
    }
}
