/*
 * Exception that carries a ProblemDetails payload and its HTTP status, which the exception filter
 * turns into the response.
 */
using Microsoft.AspNetCore.Mvc;

namespace Optimizely.Cms.Cmp.Publishing.Problems;

/// Problem details used to tell the client the status of the request.
internal class ProblemDetailsException : Exception
{
    public ProblemDetailsException(int statusCode, string? detail = null, string? code = null)
        : this(ProblemDetails(statusCode, detail, code))
    {
    }

    public ProblemDetailsException(ProblemDetails problem)
    {
        if (problem is null)
        {
            throw new ArgumentNullException(nameof(problem));
        }

        // A status is required because StatusCode is copied from it, so a problem without one is
        // rejected when the exception is built.
        if (!problem.Status.HasValue)
        {
            throw new ArgumentException("Problem detail must have a status code.", nameof(problem));
        }

        Problem = problem;
        StatusCode = problem.Status!.Value;
    }

    public ProblemDetails Problem { get; }

    public int StatusCode { get; }

    private static ProblemDetails ProblemDetails(int statusCode, string? detail, string? code)
    {
        var problem = new ProblemDetails
        {
            Status = statusCode,
            Detail = detail
        };

        // A null or empty code leaves no code extension on the problem.
        problem.Code(code);

        return problem;
    }
}
