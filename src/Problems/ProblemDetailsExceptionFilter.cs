/*
 * MVC exception filter that turns any unhandled action exception into a problem-details response.
 * A ProblemDetailsException supplies its own payload, whose missing title, type link and trace id
 * are then filled in. Any other exception becomes a 500 built by the framework's factory, with the
 * exception message as detail. In both cases the request path and query become the instance when
 * none is set, and the exception is marked handled.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Options;


namespace Optimizely.Cms.Cmp.Publishing.Problems;

internal class ProblemDetailsExceptionFilter : ExceptionFilterAttribute
{
    private readonly ProblemDetailsFactory _problemDetailsFactory;
    private readonly ApiBehaviorOptions _apiBehaviourOptions;

    public ProblemDetailsExceptionFilter(ProblemDetailsFactory problemDetailsFactory, IOptions<ApiBehaviorOptions> apiBehaviourOptions)
    {
        _problemDetailsFactory = problemDetailsFactory ?? throw new ArgumentNullException(nameof(problemDetailsFactory));

        if (apiBehaviourOptions?.Value is null)
        {
            throw new ArgumentNullException(nameof(apiBehaviourOptions));
        }

        _apiBehaviourOptions = apiBehaviourOptions.Value;
    }

    public override void OnException(ExceptionContext context)
    {
        ProblemDetails problem;
        if (context.Exception is ProblemDetailsException pde)
        {
            problem = pde.Problem;
            // Defaults only fill blanks: for example, a 404 with no title gets the title and link
            // mapped to 404 in ApiBehaviorOptions, while an existing title is kept.
            AssignProblemDefaults(problem, pde.Problem.Status ?? StatusCodes.Status400BadRequest, context.HttpContext);
        }
        else
        {
            problem = _problemDetailsFactory.CreateProblemDetails(context.HttpContext, StatusCodes.Status500InternalServerError, detail: context.Exception?.Message);
        }

        if (problem.Instance is null)
        {
            problem.Instance = new Uri(context.HttpContext.Request.GetEncodedUrl()).PathAndQuery;
        }

        // Marking the exception handled stops it from propagating, so the client receives this
        // ObjectResult with the problem's status.
        context.Result = new ObjectResult(problem) { StatusCode = problem.Status };
        context.ExceptionHandled = true;
    }

    private void AssignProblemDefaults(ProblemDetails problem, int statusCode, Microsoft.AspNetCore.Http.HttpContext httpContext)
    {
        problem.Status ??= statusCode;

        if (_apiBehaviourOptions.ClientErrorMapping.TryGetValue(statusCode, out var clientErrorData))
        {
            problem.Title ??= clientErrorData.Title;
            problem.Type ??= clientErrorData.Link;
        }

        problem.TraceId(httpContext);
    }
}
