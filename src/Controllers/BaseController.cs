/*
 * Base class for the API controllers that gives every derived controller API-controller behavior,
 * authentication with the package's scheme, and the ProblemDetailsExceptionFilter.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Optimizely.Cms.Cmp.Publishing.Problems;
using Optimizely.Cms.Cmp.Publishing.Security;

namespace Optimizely.Cms.Cmp.Publishing.Controllers;

[ApiController]
[Authorize(AuthenticationSchemes = SecurityDefaults.AuthenticationScheme)]
[TypeFilter(typeof(ProblemDetailsExceptionFilter))]
public class BaseController : Controller
{
}
