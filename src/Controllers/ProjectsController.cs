/*
 * Exposes CMS projects and their items over HTTP for the content marketing platform, passing calls
 * through to ProjectRepository. Content is identified to callers by its permanent-link Guid plus a
 * version (work) ID. IPermanentLinkMapper turns those into ContentReference values and back.
 * Outgoing and incoming models use the nested records at the end of the class.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using EPiServer.DataAbstraction;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using EPiServer.Web;
using EPiServer.Core;
using System.Globalization;

namespace Optimizely.Cms.Cmp.Publishing.Controllers;

public class ProjectsController : BaseController
{
    private readonly ProjectRepository _projectsRepository;
    private readonly IPermanentLinkMapper _linkMapper;

    public ProjectsController(ProjectRepository projectsRepository, IPermanentLinkMapper linkMapper)
    {
        _projectsRepository = projectsRepository;
        _linkMapper = linkMapper;
    }

    [HttpGet]
    [Route("/api/orchestrate/projects")]
    [ProducesResponseType(200)]
    public IEnumerable<ProjectModel> GetProjects() => _projectsRepository.List().Select(p => new ProjectModel(
        ID: p.ID,
        Name: p.Name,
        ExternalIdentifier: p.CreatedBy));

    [HttpPost]
    [Route("/api/orchestrate/projects")]
    [ProducesResponseType(200)]
    public ActionResult<ProjectModel> SaveProject([FromBody] ProjectModel project)
    {
        // The external identifier is passed to the Project constructor and also written to
        // CreatedBy, so GetProjects can later return it. Source marks the project as created
        // through this API.
        var projectToSave = new Project(project.ExternalIdentifier)
        {
            Name = project.Name,
            CreatedBy = project.ExternalIdentifier,
            Source = "CMP"
        };
        _projectsRepository.Save(projectToSave);
        // The ID is read back from projectToSave after Save, so the response carries whatever ID
        // the repository left on that object.
        return Ok(new ProjectModel(ID: projectToSave.ID, Name: project.Name, ExternalIdentifier: project.ExternalIdentifier));
    }

    [HttpDelete]
    [Route("/api/orchestrate/projects/{projectId}")]
    [ProducesResponseType(200)]
    public ActionResult DeleteProject(int projectId)
    {
        _projectsRepository.Delete(projectId);
        return Ok();
    }

    [HttpGet]
    [Route("/api/orchestrate/projects/{projectId}/items")]
    [ProducesResponseType(200)]
    public IEnumerable<ProjectItemModel> GetProjectItems(int projectId) => _projectsRepository.ListItems(projectId)
        .Select(p => new ProjectItemModel(
             ID: p.ID,
             ContentId: _linkMapper.Find(p.ContentLink).Guid,
             VersionId: p.ContentLink.WorkID,
             Language: p.Language.ToString()))
        .ToArray();

    [HttpPost]
    [Route("/api/orchestrate/projects/{projectId}/items")]
    [ProducesResponseType(200)]
    public IActionResult SaveProjectItem(int projectId, [FromBody] ProjectItemModel item)
    {
        // An unknown content Guid gives a null link, and the request is answered with 400 before
        // anything is saved.
        var contentLink = _linkMapper.Find(item.ContentId)?.ContentReference;
        if (contentLink is null)
            return BadRequest();
        // Keeps the content ID of the resolved link but swaps in the requested version, so the
        // item points at that specific work version, e.g. content 42 with VersionId 7 gives 42_7.
        var contentVersionReference = new ContentReference(contentLink.ID, item.VersionId);
        _projectsRepository.SaveItems(new[]
        {
            new ProjectItem()
            {
                ProjectID = projectId,
                ContentLink = contentVersionReference,
                Language = new CultureInfo(item.Language)
            }
        });
        return Ok();
    }

    [HttpDelete]
    [Route("/api/orchestrate/projects/{projectId}/items/{itemId}")]
    [ProducesResponseType(200)]
    [ProducesResponseType(404)]
    [ProducesResponseType(400)]
    public IActionResult DeleteProjectItem(int projectId, int itemId)
    {
        // Loading the item first lets the method tell a missing item (404) from one that belongs
        // to a different project (400). In the second case, nothing is deleted through another
        // project's route.
        var item = _projectsRepository.GetItem(itemId);
        if (item is null)
            return NotFound();
        if (item.ProjectID != projectId)
            return BadRequest(); // ProjectId wrong
        _projectsRepository.DeleteItems(new[] { itemId });
        return Ok();
    }

    /// <summary>
    /// ExternalIdentifier is the caller's own key for the project and is stored in CreatedBy.
    /// </summary>
    public record ProjectModel([Required] int ID, [Required] string Name, string ExternalIdentifier);

    /// <summary>
    /// ContentId is a permanent-link Guid, and VersionId is the content's work ID.
    /// </summary>
    public record ProjectItemModel([Required] int ID, [Required] Guid ContentId, [Required] int VersionId, [Required] string Language);

}
