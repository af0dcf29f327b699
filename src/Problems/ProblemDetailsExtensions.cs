/*
 * Extension helpers that write an optional error code and a trace identifier into a problem's
 * extension data.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Diagnostics;

namespace Optimizely.Cms.Cmp.Publishing.Problems;

internal static class ProblemDetailsExtensions
{
    private const string CodeKey = "code";

    public static void Code(this ProblemDetails problem, string? code)
    {
        if (code is not null && code.Length > 0)
        {
            problem.Extensions[CodeKey] = code;
            return;
        }
        if (problem.Extensions.ContainsKey(CodeKey))
        {
            problem.Extensions.Remove(CodeKey);
        }
    }

    public static void TraceId(this ProblemDetails problem, HttpContext? httpContext)
    {
        // The current Activity id is preferred and the request's TraceIdentifier is used only when
        // no activity is running. If neither exists, no traceId is added.
        string? id = Activity.Current?.Id ?? httpContext?.TraceIdentifier;
        if (id is not null)
        {
            problem.Extensions["traceId"] = id;
        }
    }
}
