/*
 * Defines the commerce areas and a class-only attribute that tags a tool with its area.
 */
using System;

namespace Optimizely.Commerce.Mark.Tools;

/// <summary>
/// The commerce area a tool touches.
/// </summary>
internal enum CommerceToolScope
{
    Orders,
    Catalog,
    Marketing,
}

/// <summary>
/// Marks a tool class with the commerce area it belongs to, so that the tool
/// decides for itself who may call it.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
internal sealed class CommerceToolPermissionAttribute : Attribute
{
    /// <summary>
    /// Inherited = false, so a subclass of a tagged tool carries no scope unless it is tagged
    /// itself.
    /// </summary>
    public CommerceToolPermissionAttribute(CommerceToolScope scope)
    {
        Scope = scope;
    }

    public CommerceToolScope Scope { get; }
}
