/*
 * Marks a tool class as exempt from Commerce permission checks; the registry turns its Reason into
 * an Exempt declaration.
 */
using System;

namespace Optimizely.Commerce.Mark.Tools;

/// <summary>
/// Opts a tool out of the Commerce permission set, and records why.
///
/// An exemption is a security decision, not a default: the reason must say what the tool touches
/// instead of what it wants to avoid.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
internal sealed class NoCommercePermissionAttribute : Attribute
{
    public NoCommercePermissionAttribute(string reason)
    {
        // A null, empty or whitespace reason throws when reflection reads the attribute, not at
        // compile time.
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new ArgumentException(
                "An exemption must say why the tool needs no Commerce permission.",
                nameof(reason));
        }

        Reason = reason;
    }

    public string Reason { get; }
}
