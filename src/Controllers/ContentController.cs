/*
 * Exposes the /api/orchestrate endpoints for inspecting, validating and publishing content
 * versions, syncing users and listing languages. The content-version actions first load the
 * content through ContentService from its id, version and language. They then pass it to the
 * endpoints resolver, or to ContentService for validation or publishing. The language actions
 * match the enabled language branches against either a parent's active language settings or a
 * content's existing languages, and flag the branch of the master-language version. Some actions
 * catch exceptions and return a 500 problem with the message; other exceptions are left to the
 * filter inherited from BaseController.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.OptimizelyIdentity;
using EPiServer.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Optimizely.Cms.Cmp.Publishing.Internal;
using Optimizely.Cms.Cmp.Publishing.Models;
using Optimizely.Cms.Cmp.Publishing.Models.Publishing;
using Optimizely.Cms.Cmp.Publishing.Models.Validation;
using System.Globalization;
using System.Security.Claims;
using System.Security.Principal;

namespace Optimizely.Cms.Cmp.Publishing.Controllers;

/// <summary>
/// Main controller for CMP calls.
/// </summary>
public class ContentController : BaseController
{
    /// <summary>
    /// One shared empty sequence, returned whenever a language lookup finds nothing, so no new list
    /// is allocated for that case.
    /// </summary>
    private static readonly IEnumerable<ContentLanguageModel> EmptyContentLanguageModels = [];

    private readonly ProjectRepository _projectsRepository;
    private readonly EndpointsResolver _endpointsResolver;
    private readonly ISynchronizingUserService _synchronizingUserService;
    private readonly IContentRepository _contentRepository;
    private readonly IContentVersionRepository _contentVersionRepository;
    private readonly ContentService _contentService;
    private readonly OptimizelyIdentityOptions _optimizelyIdentityOptions;
    private readonly ILanguageBranchRepository _languageBranchRepository;
    private readonly IContentLanguageSettingsHandler _contentLanguageSettingsHandler;

    public ContentController(ProjectRepository projectsRepository, EndpointsResolver endpointsResolver, ISynchronizingUserService synchronizingUserService, IContentRepository contentRepository, IContentVersionRepository contentVersionRepository, ContentService contentService, IOptions<OptimizelyIdentityOptions> optimizelyIdentityOptions, ILanguageBranchRepository languageBranchRepository, IContentLanguageSettingsHandler contentLanguageSettingsHandler)
    {
        // The first seven dependencies are checked here, and a null one fails construction with
        // ArgumentNullException.
        _projectsRepository = projectsRepository ?? throw new ArgumentNullException(nameof(projectsRepository));
        _endpointsResolver = endpointsResolver ?? throw new ArgumentNullException(nameof(endpointsResolver));
        _synchronizingUserService = synchronizingUserService ?? throw new ArgumentNullException(nameof(synchronizingUserService));
        _contentRepository = contentRepository ?? throw new ArgumentNullException(nameof(contentRepository));
        _contentVersionRepository = contentVersionRepository ?? throw new ArgumentNullException(nameof(contentVersionRepository));
        _contentService = contentService ?? throw new ArgumentNullException(nameof(contentService));
        // The options wrapper is unwrapped once, so the InstanceId read in Init comes from the
        // options value held at construction; a null wrapper or a null Value throws.
        _optimizelyIdentityOptions = optimizelyIdentityOptions?.Value ?? throw new ArgumentNullException(nameof(optimizelyIdentityOptions));
        _languageBranchRepository = languageBranchRepository;
        _contentLanguageSettingsHandler = contentLanguageSettingsHandler;
    }

    /// <summary>
    /// Endpoints action handles requests listing all context's endpoints - projectId parameter is used
    /// </summary>
    /// <param name="projectId"></param>
    /// <param name="contentId"></param>
    /// <param name="versionId"></param>
    /// <param name="lang"></param>
    /// <returns>All endpoints for the context</returns>
    [Route("/api/orchestrate/projects/{projectId}/content/{contentId}/{versionId}/language/{lang}/endpoints")]
    [HttpGet]
    [ProducesResponseType(typeof(EndpointsModel), 200)]
    [ProducesResponseType(typeof(void), 400)]
    [ProducesErrorResponseType(typeof(ProblemDetails))]
    public IActionResult EndpointsByProject(string projectId, Guid contentId, int versionId, string lang)
    {
        // This load happens outside the try block, so a failure here does not reach the 500
        // handler below.
        var content = _contentService.GetContent(contentId, versionId, lang);

        // The project id arrives as a route string and an unknown id yields a 400 rather than a
        // 404.
        var project = _projectsRepository.Get(projectId);
        if (project is null)
        {
            return Problem($"Project {projectId} not found", statusCode: 400);
        }

        // The content must be an item of the project, matched by ContentLink equality; loading it
        // alone does not prove membership.
        var contentProject = _projectsRepository.ListItems(project.ID).FirstOrDefault(item => item.ContentLink == content.ContentLink);

        if (contentProject is null)
        {
            return Problem($"Content '{contentId}' with version '{versionId}' does not exist in project '{projectId}'", statusCode: 400);
        }

        try
        {
            // The numeric project ID is formatted with the invariant culture so the string passed
            // to the resolver does not depend on the server's culture.
            var result = _endpointsResolver.GetEndpoints(content.ContentLink, lang, project.ID.ToString(CultureInfo.InvariantCulture));

            return Ok(result);
        }
        catch (Exception ex)
        {
            // Any resolver failure becomes a 500 whose detail embeds the exception message.
            return Problem($"Server error when getting endpoints for content '{content.ContentLink}': reason '{ex.Message}'", statusCode: 500);
        }
    }

    /// <summary>
    /// Endpoints action handles requests listing all context's endpoints
    /// </summary>
    /// /// <param name="contentId"></param>
    /// <param name="versionId"></param>
    /// <param name="lang"></param>
    /// <returns>All endpoints for the context</returns>
    [Route("/api/orchestrate/content/{contentId}/{versionId}/language/{lang}/endpoints")]
    [HttpGet]
    [ProducesResponseType(typeof(EndpointsModel), 200)]
    [ProducesResponseType(typeof(void), 400)]
    [ProducesErrorResponseType(typeof(ProblemDetails))]
    public IActionResult Endpoints(Guid contentId, int versionId, string lang)
    {
        var content = _contentService.GetContent(contentId, versionId, lang);

        try
        {
            // Same as the project-scoped action, except that no project id is passed, so no
            // project membership check applies.
            var result = _endpointsResolver.GetEndpoints(content.ContentLink, lang);

            return Ok(result);
        }
        catch (Exception ex)
        {
            return Problem($"Server error when getting endpoints for content '{contentId}': reason '{ex.Message}'", statusCode: 500);
        }
    }

    /// <summary>
    /// Validate whether a content can be published.
    /// </summary>
    /// /// <param name="contentId"></param>
    /// <param name="versionId"></param>
    /// <param name="lang"></param>
    /// <returns>Whether the given content can be published</returns>
    [Route("/api/orchestrate/content/{contentId}/{versionId:int}/language/{lang}/validate")]
    [HttpPost]
    [ProducesResponseType(typeof(ValidationResult), 200)]
    [ProducesResponseType(typeof(void), 400)]
    [ProducesErrorResponseType(typeof(ProblemDetails))]
    public IActionResult Validate(Guid contentId, int versionId, string lang)
    {
        var content = _contentService.GetContent(contentId, versionId, lang);
        // The validation result is returned with 200 whether or not the content can be published,
        // so callers must read the result rather than the status code.
        return Ok(_contentService.Validate(content));
    }

    /// <summary>
    /// Publish a content.
    /// </summary>
    /// <param name="contentId"></param>
    /// <param name="versionId"></param>
    /// <param name="lang"></param>
    /// <param name="trackingPixel"></param>
    ///<returns>Publish summary</returns>
    [Route("/api/orchestrate/content/{contentId}/{versionId:int}/language/{lang}/publish")]
    [HttpPost]
    [ProducesResponseType(typeof(ContentPublishModel), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(void), StatusCodes.Status400BadRequest)]
    [ProducesErrorResponseType(typeof(ProblemDetails))]
    public IActionResult Publish(Guid contentId, int versionId, string lang, [FromQuery] string? trackingPixel)
    {
        var content = _contentService.GetContent(contentId, versionId, lang);
        // The tracking pixel is applied to the same content instance before Publish receives it;
        // the query value is optional and may be null.
        _contentService.TryToUpdateCmpTrackingPixel(content, trackingPixel);
        return Ok(_contentService.Publish(content));
    }

    /// <summary>
    /// Synchronize user data and groups.
    /// </summary>
    /// <param name="userName"></param>
    /// <param name="roles"></param>
    /// <returns></returns>
    [Route("/api/orchestrate/user/{userName}/sync")]
    [HttpPost]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesErrorResponseType(typeof(ProblemDetails))]
    public async Task<IActionResult> Sync(string userName, [FromBody] IEnumerable<string> roles)
    {
        // Whitespace-only names are rejected as well as empty ones, before any identity is built.
        if (string.IsNullOrWhiteSpace(userName))
        {
            return Problem("User name is null or empty", statusCode: StatusCodes.Status400BadRequest);
        }

        try
        {
            // The GenericIdentity supplies the name claim and a non-empty authentication type.
            // Each role string becomes one claim of the default role type, so roles
            // ["Editors","Editors"] give two identical claims. A null roles sequence makes Select
            // throw inside the try, which turns into a 500.
            var claimsIdentity = new ClaimsIdentity(new GenericIdentity(userName, ClaimTypes.Name),
                                                    roles.Select(r => new Claim(ClaimsIdentity.DefaultRoleClaimType, r)));

            // The synchronizing user service receives the built identity.
            await _synchronizingUserService.SynchronizeAsync(claimsIdentity);

            return Ok();
        }
        catch (Exception ex)
        {
            return Problem($"Server error when sync user '{userName}': reason '{ex.Message}'", statusCode: 500);
        }
    }

    /// <summary>
    /// Get all available languages (ContentLanguageModel) in the system
    /// </summary>
    /// <returns>All available system languages as ContentLanguageModel</returns>
    [Route("/api/orchestrate/availablelanguages")]
    [HttpGet]
    [ProducesResponseType(typeof(IEnumerable<ContentLanguageModel>), 200)]
    [ProducesResponseType(typeof(void), 400)]
    [ProducesErrorResponseType(typeof(ProblemDetails))]
    public IActionResult GetAvailableLanguages()
    {
        // Only enabled branches are listed, ordered by SortIndex. The sequence is lazy and runs
        // when the result is serialized.
        var languages = _languageBranchRepository.ListEnabled()
            .OrderBy(l => l.SortIndex)
            .Select(l => new ContentLanguageModel(l.LanguageID, l.Name));

        return Ok(languages);
    }

    /// <summary>
    ///     Get all content languages by parentId
    /// </summary>
    /// <param name="parentId"></param>
    /// <returns>Content languages sorted as they are by languages branch priority</returns>
    [Route("/api/orchestrate/contentlanguages")]
    [HttpGet]
    [ProducesResponseType(typeof(IEnumerable<ContentLanguageModel>), 200)]
    [ProducesResponseType(typeof(void), 400)]
    [ProducesErrorResponseType(typeof(ProblemDetails))]
    public IActionResult GetContentLanguages([FromQuery] Guid parentId)
    {
        // TryGet leaves parentContent null when the id does not resolve, which the next check
        // turns into a 400.
        _contentRepository.TryGet<IContent>(parentId, out var parentContent);

        if (parentContent is null)
        {
            return Problem($"Content '{parentId}' not found", statusCode: 400);
        }

        var contentLanguages = new List<ContentLanguageModel>();

        // Only language settings marked active count. If none are active, the root-page case below
        // or an empty list applies.
        var contentLanguageSettings = _contentLanguageSettingsHandler.Get(parentContent.ContentLink).Where(l => l.IsActive);

        if (contentLanguageSettings is null || !contentLanguageSettings.Any())
        {
            // New root compare page should support English, EN, by default
            if (SystemContentKeys.RootPage == parentId)
            {
                contentLanguages.Add(new ContentLanguageModel("en", "English", true));
                return Ok(contentLanguages);
            }

            return Ok(EmptyContentLanguageModels);
        }

        // The output order comes from the enabled branches' SortIndex, not from the settings. For
        // example, with enabled en(10), sv(20), de(30) and active settings [de, en], the result is
        // en then de. A setting whose branch is not enabled is dropped.
        var contentLanguagesList = contentLanguageSettings.Select(l => l.LanguageBranch).ToList();
        var languagesSorted = _languageBranchRepository.ListEnabled().OrderBy(l => l.SortIndex).ToList();
        var masterLanguageContentVersion = GetMasterLanguageContentVersion(parentContent.ContentLink);

        foreach (var lang in languagesSorted)
        {
            // Matching is case-insensitive and the name is taken from the setting's own string,
            // but the master flag below uses ordinary string equality, so its casing must match
            // the version's LanguageBranch.
            var existingLang = contentLanguagesList.FirstOrDefault(l => l.Equals(lang.LanguageID, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(existingLang) == false)
            {
                contentLanguages.Add(new ContentLanguageModel(existingLang, lang.Name, existingLang == masterLanguageContentVersion?.LanguageBranch));
            }
        }

        return Ok(contentLanguages);
    }

    /// <summary>
    ///     Get all existing versions languages (ContentLanguageModel) by contentId
    /// </summary>
    /// <param name="contentId"></param>
    /// <returns>All content languages as ContentLanguageModel. Sorted as they in content existing versions</returns>
    [Route("/api/orchestrate/existinglanguages")]
    [HttpGet]
    [ProducesResponseType(typeof(IEnumerable<ContentLanguageModel>), 200)]
    [ProducesResponseType(typeof(void), 400)]
    [ProducesErrorResponseType(typeof(ProblemDetails))]
    public IActionResult GetExistingLanguages([FromQuery] Guid contentId)
    {
        // Same not-found handling as GetContentLanguages: a null result from TryGet becomes a 400.
        _contentRepository.TryGet<IContent>(contentId, out var content);

        if (content is null)
        {
            return Problem($"Content '{contentId}' not found", statusCode: 400);
        }

        // Content that is not ILocalizable, or has no existing languages, yields a null or empty
        // list and so an empty result.
        var existingVersionLanguages = (content as ILocalizable)?.ExistingLanguages?.ToList();

        if (existingVersionLanguages is null || !existingVersionLanguages.Any())
        {
            return Ok(EmptyContentLanguageModels);
        }

        var languages = _languageBranchRepository.ListEnabled().ToList();
        var masterLanguageContentVersion = GetMasterLanguageContentVersion(content.ContentLink);
        var contentLanguages = new List<ContentLanguageModel>();

        // The order follows the content's ExistingLanguages. A language without an enabled branch
        // is skipped, and the returned ID and name come from the branch.
        foreach (var existingLanguage in existingVersionLanguages)
        {
            var lang = languages.FirstOrDefault(l => l.LanguageID.Equals(existingLanguage.Name, StringComparison.OrdinalIgnoreCase));
            if (lang is not null)
            {
                contentLanguages.Add(new ContentLanguageModel(lang.LanguageID, lang.Name, lang.LanguageID == masterLanguageContentVersion?.LanguageBranch));
            }
        }

        return Ok(contentLanguages);
    }

    /// <summary>
    /// Init, lets us communicate the Optimizely CMS instance id to CMP.
    /// </summary>
    /// <returns>The Optimizely CMS instance id</returns>
    [Route("/api/orchestrate/init")]
    [HttpGet]
    [ProducesResponseType(typeof(InitModel), 200)]
    [ProducesResponseType(typeof(void), 400)]
    [ProducesErrorResponseType(typeof(ProblemDetails))]
    public IActionResult Init()
    {
        try
        {
            // InstanceId comes from the options captured in the constructor; a failure here
            // becomes a 500 with the exception message.
            var result = new InitModel(_optimizelyIdentityOptions.InstanceId);

            return Ok(result);
        }
        catch (Exception ex)
        {
            return Problem($"Server error when try to call init': reason '{ex.Message}'", statusCode: 500);
        }
    }

    /// <summary>
    /// Returns the first version of the content flagged as the master language branch, or null if
    /// none is. Callers read only its LanguageBranch, through the null-conditional operator.
    /// </summary>
    private ContentVersion GetMasterLanguageContentVersion(ContentReference contentLink)
    {
        return _contentVersionRepository.List(contentLink).FirstOrDefault(v => v.IsMasterLanguageBranch);
    }
}
