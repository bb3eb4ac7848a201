/*
 * Pushes a tool result's status onto the HTTP response when an HTTP context exists. Results that
 * are not catalog tool responses pass through unchanged.
 */
using Microsoft.AspNetCore.Http;
using Optimizely.Commerce.Mark.Tools.Catalog;

namespace Optimizely.Commerce.Mark.Tools;

/// <summary>
/// Copies the status code carried by a tool response onto the HTTP response.
/// </summary>
internal static class ToolResponseStatus
{
    private const int MinimumStatusCode = 100;
    private const int MaximumStatusCode = 599;

    public static void Apply(HttpContext? httpContext, int statusCode)
    {
        if (httpContext is null)
        {
            return;
        }

        httpContext.Response.StatusCode = statusCode;
    }

    public static object WithHttpStatus(HttpContext? httpContext, object response)
    {
        var statusCode = (response as ICatalogToolResponse)?.StatusCode;
        // A missing code, or one outside 100 to 599 such as 0 or 600, leaves the HTTP status as it
        // was.
        if (statusCode is >= MinimumStatusCode and <= MaximumStatusCode)
        {
            Apply(httpContext, statusCode.Value);
        }

        return response;
    }
}
