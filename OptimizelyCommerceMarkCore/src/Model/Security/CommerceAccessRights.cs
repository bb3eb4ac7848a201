/*
 * The access rights a caller holds on one commerce item: view, create, edit, delete and publish,
 * each as its own flag. None and All are the two fixed answers for content with no rights and
 * content that is not access-controlled.
 */
namespace Optimizely.Commerce.Mark.Core.Model.Security;

public sealed class CommerceAccessRights
{
    /// <summary>No right at all.</summary>
    public static CommerceAccessRights None => new();

    /// <summary>Every right.</summary>
    public static CommerceAccessRights All => new()
    {
        CanView = true,
        CanCreate = true,
        CanEdit = true,
        CanDelete = true,
        CanPublish = true,
    };

    public bool CanView { get; init; }
    public bool CanCreate { get; init; }
    public bool CanEdit { get; init; }
    public bool CanDelete { get; init; }
    public bool CanPublish { get; init; }
}
