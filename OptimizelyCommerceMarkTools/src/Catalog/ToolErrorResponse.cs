/*
 * Error payload a catalog tool can return, with status code, message and optional detail.
 */
namespace Optimizely.Commerce.Mark.Tools.Catalog;

public class ToolErrorResponse : ICatalogToolResponse
{
    public required string Message { get; init; }
    public required int StatusCode { get; init; }
    public string? Error { get; init; } = null;
}
