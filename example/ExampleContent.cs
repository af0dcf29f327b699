using System.Globalization;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;

/// <summary>A little content for the stand-in CMS, with the fixed Guids that README.md lists.</summary>
public static class ExampleContent
{
    public static readonly Guid RootPage = new("43f936c9-9b23-4ea3-97b2-61c538ad07c9");
    public static readonly Guid StartPage = new("10000000-0000-4000-8000-000000000001");
    public static readonly Guid Article = new("10000000-0000-4000-8000-000000000002");
    public static readonly Guid Image = new("10000000-0000-4000-8000-000000000003");
    public const int PageType = 1;

    public static void Seed(IServiceProvider services)
    {
        var setup = services.GetRequiredService<CmsSetup>();
        var content = services.GetRequiredService<ContentStore>();
        var en = CultureInfo.GetCultureInfo("en");
        var sv = CultureInfo.GetCultureInfo("sv");
        // German is disabled, so ListEnabled leaves it out.
        setup.Languages.AddRange([new("en", "English", 10), new("sv", "Svenska", 20), new("de", "Deutsch", 30, Enabled: false)]);
        setup.ContentTypes.Add(new(PageType, "StandardPage", [new("Heading", LanguageSpecific: true, Required: true), new("CmpTrackingPixel", LanguageSpecific: true)]));

        var root = content.Save(new PageData { ContentGuid = RootPage, Name = "Root" }, SaveAction.Publish);
        var assets = content.Save(new ContentFolder { Name = "Content assets", ParentLink = root }, SaveAction.Publish);
        services.GetRequiredService<ContentRootRepository>().Register("ContentAssets", assets.ToReferenceWithoutVersion());

        var start = content.Save(Page(StartPage, "Start", root, en, "Welcome"), SaveAction.Publish);
        // The link has no WorkID and no Swedish version exists yet, so Save adds a new version
        // under the start page's ID rather than a new item.
        content.Save(Page(StartPage, "Start", root, sv, "Välkommen", start.ToReferenceWithoutVersion()), SaveAction.Publish);
        ContentReference.StartPage = start.ToReferenceWithoutVersion();
        setup.LanguageSettings[start.ID] = [new("en"), new("sv")];

        var article = content.Save(Page(Article, "Article", start, en, "Hello"), SaveAction.Publish);
        // Passing the published link with its WorkID makes Save keep that version and add a
        // checked-out one beside it.
        content.Save(Page(Article, "Article draft", start, en, "Hello again", article), SaveAction.Save);
        // Heading is empty though the page type marks it required, so CmsSetup.Validate reports an
        // error for this Swedish draft.
        content.Save(Page(Article, "Artikel", start, sv, "", article.ToReferenceWithoutVersion()), SaveAction.Save);
        // ContentOwnerID is how ContentAssetHelper finds this folder as the article's own media.
        var folder = content.Save(new ContentFolder { Name = "Article media", ParentLink = assets, ContentOwnerID = Article }, SaveAction.Publish);
        content.Save(new MediaData { ContentGuid = Image, Name = "hero.png", ParentLink = folder }, SaveAction.Save);

        var projects = services.GetRequiredService<ProjectRepository>();
        var project = new Project("website") { Name = "Website", CreatedBy = "editor", Source = "CMS" };
        projects.Save(project);
        projects.SaveItems([new ProjectItem { ProjectID = project.ID, ContentLink = start, Language = en }]);
    }

    private static PageData Page(Guid guid, string name, ContentReference parent, CultureInfo language, string heading, ContentReference? version = null) => new()
    {
        ContentGuid = guid,
        ContentLink = version ?? ContentReference.EmptyReference,
        Name = name,
        ParentLink = parent,
        Language = language,
        ContentTypeID = PageType,
        Property = { ["Heading"] = new(heading), ["CmpTrackingPixel"] = new(null) }
    };
}
