/*
 * Turns a guard refusal or an access denial into the shape each tool family answers with.
 */
using Microsoft.AspNetCore.Http;
using Optimizely.Commerce.Mark.Core.Security;
using Optimizely.Commerce.Mark.Tools.Catalog;
using Optimizely.Commerce.Mark.Tools.Orders;
using Optimizely.Opal.Tools;

namespace Optimizely.Commerce.Mark.Tools;

/// <summary>
/// Maps a guard refusal or an access-denied exception into the reply shape of catalog tools,
/// problem results, or order islands.
/// </summary>
internal static class CommerceAccessRefusal
{
    /// <summary>
    /// Copies the refusal field for field, so a 401 refusal from the guard stays 401, with its
    /// title becoming Error.
    /// </summary>
    public static ToolErrorResponse ForCatalog(CommerceToolRefusal refusal) =>
        new() { Message = refusal.Detail, StatusCode = refusal.StatusCode, Error = refusal.Title };

    /// <summary>
    /// An access denial always becomes 403 "Forbidden"; only the exception message is kept.
    /// </summary>
    public static ToolErrorResponse ForCatalog(CommerceAccessDeniedException exception) =>
        new() { Message = exception.Message, StatusCode = StatusCodes.Status403Forbidden, Error = "Forbidden" };

    public static IResult ForProblem(CommerceAccessDeniedException exception) =>
        Results.Problem(exception.Message, statusCode: StatusCodes.Status403Forbidden, title: "Forbidden");

    /// <summary>
    /// The refusal's status code and title are dropped: only Detail reaches the island, under the
    /// caller's title.
    /// </summary>
    public static IslandResponse ForIsland(CommerceToolRefusal refusal, string title) =>
        OrderIslandResponses.Error(title, refusal.Detail);
}
