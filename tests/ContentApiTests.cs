/*
 * Tests the orchestration content API against the example content: the endpoint URLs of a version
 * and the checks before them, validation, publishing with a tracking pixel, user sync and the
 * language lists. The article is content 4; its version 5 is the published one, 6 an English draft
 * and 7 a Swedish version with an empty Heading, as the assertions show. Each test starts its own
 * ExampleHost and signs in, and some read or change the host's services directly through host.Get.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.Security;

public class ContentApiTests
{
    /// <summary>
    /// Guid of a page whose children may be in English and Swedish; RootPage allows only English.
    /// </summary>
    private const string StartPage = "10000000-0000-4000-8000-000000000001";
    private const string RootPage = "43f936c9-9b23-4ea3-97b2-61c538ad07c9";

    /// <summary>
    /// Flattens a validation result into "property: message" strings, so a test compares the whole
    /// list in one assertion.
    /// </summary>
    private static string[] Errors(System.Text.Json.JsonElement result) =>
        result.GetProperty("errors").EnumerateArray().Select(e => $"{e.GetProperty("propertyName")}: {e.GetProperty("errorMessage")}").ToArray();

    [Fact]
    public async Task Endpoints_name_the_public_preview_and_edit_urls_of_the_content()
    {
        using var host = new ExampleHost();
        var endpoints = await (await host.SignedIn()).Json(ExampleHost.ArticleApi + "/6/language/en/endpoints");

        // The public URL names no version (4, not 4_6); the preview and edit URLs carry version 6,
        // and the preview's cmp_preview value varies, so only its start is compared.
        Assert.Equal("http://localhost/pages/default/en/4", endpoints.GetProperty("url").GetString());
        Assert.StartsWith("http://localhost/pages/preview/en/4_6?cmp_preview=", endpoints.GetProperty("preview").GetString());
        Assert.Equal("http://localhost/cms/edit/?language=en&context=4_6&viewsetting=viewlanguage:///en", endpoints.GetProperty("editUrl").GetString());
        Assert.Equal("http://localhost/cms/Episerver.CMS.FormEditor/Editor?context=4_6&viewsetting=viewlanguage:///en", endpoints.GetProperty("embeddedEditUrl").GetString());
    }

    [Fact]
    public async Task Endpoints_of_unknown_content_or_version_or_without_edit_access_are_refused()
    {
        using var host = new ExampleHost();
        var client = await host.SignedIn();

        // An unknown content guid, an unknown version 99 and a language the version lacks (de)
        // each give 400.
        Assert.Equal(400, await client.Status("/api/orchestrate/content/10000000-0000-4000-8000-000000000099/0/language/en/endpoints"));
        Assert.Equal(400, await client.Status(ExampleHost.ArticleApi + "/99/language/en/endpoints"));
        Assert.Equal(400, await client.Status(ExampleHost.ArticleApi + "/0/language/de/endpoints"));
        // Once content 4 has any access entry, only listed users or roles get in; the signed-in
        // client, named cmp, is not listed, so 403.
        host.Get<ContentAccess>().Save(new ContentReference(4), "someone-else", AccessLevel.Edit);
        Assert.Equal(403, await client.Status(ExampleHost.ArticleApi + "/6/language/en/endpoints"));
        // Granting cmp Read and Edit lets the same call through with 200.
        host.Get<ContentAccess>().Save(new ContentReference(4), "cmp", AccessLevel.Read | AccessLevel.Edit);
        Assert.Equal(200, await client.Status(ExampleHost.ArticleApi + "/6/language/en/endpoints"));
    }

    [Fact]
    public async Task Endpoints_through_a_project_need_the_project_and_the_content_in_it()
    {
        using var host = new ExampleHost();
        var client = await host.SignedIn();
        var id = (await client.Json("/api/orchestrate/projects", HttpMethod.Post, new { id = 0, name = "Launch", externalIdentifier = "T1" })).GetProperty("id").GetInt32();
        await client.Status($"/api/orchestrate/projects/{id}/items", HttpMethod.Post, new { id = 0, contentId = ExampleHost.Article, versionId = 6, language = "en" });

        var endpoints = await client.Json($"/api/orchestrate/projects/{id}/content/{ExampleHost.Article}/6/language/en/endpoints");
        // Through a project, the project id appears in the preview query as epiprojects and at the
        // end of the edit URL as project.
        Assert.Contains($"epiprojects={id}&cmp_preview=", endpoints.GetProperty("preview").GetString());
        Assert.EndsWith($"&project={id}:///", endpoints.GetProperty("editUrl").GetString());

        // An unknown project 999, and version 5, which is not an item of the project, both give
        // 400.
        Assert.Equal(400, await client.Status($"/api/orchestrate/projects/999/content/{ExampleHost.Article}/6/language/en/endpoints"));
        Assert.Equal(400, await client.Status($"/api/orchestrate/projects/{id}/content/{ExampleHost.Article}/5/language/en/endpoints"));
    }

    [Fact]
    public async Task Validate_reports_empty_required_properties_and_versions_that_cannot_be_published()
    {
        using var host = new ExampleHost();
        var client = await host.SignedIn();

        // The Swedish version 7 fails on its empty required Heading, the English draft 6 passes,
        // and version 5, already published, cannot be published again.
        Assert.Equal(["Heading: The property 'Heading' is required."], Errors(await client.Json(ExampleHost.ArticleApi + "/7/language/sv/validate", HttpMethod.Post)));
        Assert.Empty(Errors(await client.Json(ExampleHost.ArticleApi + "/6/language/en/validate", HttpMethod.Post)));
        Assert.Equal(["Status: The action can not be performed on the content in its current state"],
            Errors(await client.Json(ExampleHost.ArticleApi + "/5/language/en/validate", HttpMethod.Post)));
    }

    [Fact]
    public async Task Publish_publishes_the_draft_with_its_tracking_pixel_and_its_unpublished_media()
    {
        using var host = new ExampleHost();
        var published = await (await host.SignedIn()).Json(ExampleHost.ArticleApi + "/6/language/en/publish?trackingPixel=X", HttpMethod.Post);

        // After publishing, content 4's current version is 6 with the pixel X in CmpTrackingPixel,
        // content 6 (the draft's media) is published too, and version 5 turns PreviouslyPublished.
        Assert.Equal("Article draft", published.GetProperty("displayName").GetString());
        var article = host.Get<IContentRepository>().Get<BasicContent>(new ContentReference(4));
        Assert.Equal((6, VersionStatus.Published, "X"), (article.ContentLink.WorkID, article.Status, article.Property["CmpTrackingPixel"].Value));
        Assert.Equal(VersionStatus.Published, host.Get<IContentRepository>().Get<BasicContent>(new ContentReference(6)).Status);
        Assert.Equal(VersionStatus.PreviouslyPublished, host.Get<IContentRepository>().Get<BasicContent>(new ContentReference(4, 5)).Status);
    }

    [Fact]
    public async Task Publish_with_a_blank_tracking_pixel_saves_no_pixel()
    {
        using var host = new ExampleHost();
        // %20 decodes to a single space; a blank pixel leaves CmpTrackingPixel null rather than
        // saving the space.
        await (await host.SignedIn()).Json(ExampleHost.ArticleApi + "/6/language/en/publish?trackingPixel=%20", HttpMethod.Post);

        var article = host.Get<IContentRepository>().Get<BasicContent>(new ContentReference(4));
        Assert.Equal((6, null), (article.ContentLink.WorkID, article.Property["CmpTrackingPixel"].Value));
    }

    [Fact]
    public async Task Sync_hands_the_user_and_roles_to_the_user_service()
    {
        using var host = new ExampleHost();
        // The user name comes from the route and the roles from the JSON body; the test then reads
        // them back from the SynchronizingUserService.
        Assert.Equal(200, await (await host.SignedIn()).Status("/api/orchestrate/user/anna/sync", HttpMethod.Post, new[] { "Editors", "Writers" }));

        Assert.Equal(["Editors", "Writers"], host.Get<SynchronizingUserService>().Users["anna"]);
    }

    [Fact]
    public async Task Languages_are_listed_by_sort_order_with_the_master_language_flagged()
    {
        using var host = new ExampleHost();
        var client = await host.SignedIn();
        // Formats each language as id:name:flag; a flag that is null or absent prints empty, as in
        // the available languages list.
        async Task<string> Languages(string url) => string.Join(",", (await client.Json(url)).EnumerateArray()
            .Select(l => $"{l.GetProperty("id")}:{l.GetProperty("name")}:{l.GetProperty("isMasterLanguageBranch")}"));

        Assert.Equal("en:English:,sv:Svenska:", await Languages("/api/orchestrate/availablelanguages"));
        Assert.Equal("en:English:True,sv:Svenska:False", await Languages($"/api/orchestrate/contentlanguages?parentId={StartPage}"));
        Assert.Equal("en:English:True", await Languages($"/api/orchestrate/contentlanguages?parentId={RootPage}"));
        // With the article itself as parent the list is empty, and an unknown guid as parent or
        // content gives 400.
        Assert.Equal("", await Languages($"/api/orchestrate/contentlanguages?parentId={ExampleHost.Article}"));
        Assert.Equal("en:English:True,sv:Svenska:False", await Languages($"/api/orchestrate/existinglanguages?contentId={ExampleHost.Article}"));
        Assert.Equal(400, await client.Status("/api/orchestrate/contentlanguages?parentId=10000000-0000-4000-8000-000000000099"));
        Assert.Equal(400, await client.Status("/api/orchestrate/existinglanguages?contentId=10000000-0000-4000-8000-000000000099"));
    }
}
