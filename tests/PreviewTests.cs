/// <summary>
/// Checks the preview links from the endpoints API. A link opens the draft for a client with no
/// bearer token. Links whose token is missing, altered, taken from other content or past the
/// configured timeout are refused. In edit mode, media links carry their own token. Each test
/// starts its own host.
/// </summary>
public class PreviewTests
{
    /// <summary>
    /// Fetches the English endpoints of a content version and returns its "preview" URL. The !
    /// assumes that URL is present.
    /// </summary>
    private static async Task<string> Preview(HttpClient client, string content, int version) =>
        (await client.Json($"/api/orchestrate/content/{content}/{version}/language/en/endpoints")).GetProperty("preview").GetString()!;

    [Fact]
    public async Task The_preview_link_opens_the_draft_without_other_sign_in()
    {
        using var host = new ExampleHost();
        var preview = await Preview(await host.SignedIn(), ExampleHost.Article, 6);

        // CreateClient sends no Authorization header, so the link's token is the only credential.
        Assert.Equal("Article draft", (await host.CreateClient().Json(preview)).GetProperty("name").GetString());
    }

    [Fact]
    public async Task Preview_links_without_a_token_with_a_changed_token_or_with_another_contents_token_are_refused()
    {
        using var host = new ExampleHost();
        var client = await host.SignedIn();
        var preview = await Preview(client, ExampleHost.Article, 6);
        // Keeps the text after "cmp_preview=" in another content's link, which is that content's
        // token.
        var startPageToken = (await Preview(client, "10000000-0000-4000-8000-000000000001", 0)).Split("cmp_preview=")[1];
        var anonymous = host.CreateClient();

        // With the query removed there is no credential at all, giving 401. The two invalid tokens
        // below give 403.
        Assert.Equal(401, await anonymous.Status(preview.Split('?')[0]));
        // Putting "x" in front changes the token value while keeping the parameter.
        Assert.Equal(403, await anonymous.Status(preview.Replace("cmp_preview=", "cmp_preview=x")));
        // The article link's part before its token, with the start page's token appended.
        Assert.Equal(403, await anonymous.Status(preview.Split("cmp_preview=")[0] + "cmp_preview=" + startPageToken));
    }

    [Fact]
    public async Task Preview_links_older_than_the_configured_timeout_are_refused()
    {
        // Timeout of one second. The 1500 ms wait below puts the link past it.
        using var host = new ExampleHost(("Cms:ContentMarketingPlatform:PreviewTokenTimeout", "00:00:01"));
        var preview = await Preview(await host.SignedIn(), ExampleHost.Article, 6);
        await Task.Delay(1500);

        Assert.Equal(403, await host.CreateClient().Status(preview));
    }

    [Fact]
    public async Task Media_links_carry_their_own_token_only_in_edit_mode_with_a_preview_token()
    {
        using var host = new ExampleHost();
        var preview = await Preview(await host.SignedIn(), ExampleHost.Article, 6);
        var anonymous = host.CreateClient();

        // Switching /preview/ to /edit/ asks for edit mode. Its single media entry is a link with
        // its own cmp_preview token.
        var image = Assert.Single((await anonymous.Json(preview.Replace("/preview/", "/edit/"))).GetProperty("media").EnumerateArray()).GetString()!;
        Assert.StartsWith("http://localhost/pages/edit/en/6?cmp_preview=", image);
        Assert.Equal("hero.png", (await anonymous.Json(image)).GetProperty("name").GetString());

        // Preview mode and the unsigned default page return media links without a token.
        Assert.Equal("http://localhost/pages/preview/en/6", (await anonymous.Json(preview)).GetProperty("media")[0].GetString());
        Assert.Equal("http://localhost/pages/default/en/6", (await anonymous.Json("/pages/default/en/4")).GetProperty("media")[0].GetString());
    }
}
