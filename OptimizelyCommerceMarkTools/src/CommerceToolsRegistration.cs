/*
 * Scans an assembly for classes that expose public methods marked as Opal tools, and records for
 * each one whether it is gated by a Commerce permission scope, exempt with a stated reason, or
 * undeclared. Declarations found in the scan are kept in a fixed read-only map. Types that were
 * not in the scan are declared on demand and cached in a concurrent dictionary. Both paths use the
 * same Declare rule, so a type gets the same outcome either way.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Optimizely.Opal.Tools;

namespace Optimizely.Commerce.Mark.Tools;

/// <summary>
/// One tool from the Commerce tool assembly, and the authorization declaration that decides how it is guarded.
/// </summary>
internal sealed class CommerceToolDeclaration
{
    /// <summary>
    /// Private so that only the factories can build a declaration, which keeps Scope set only for
    /// Gated and Reason set only for Exempt.
    /// </summary>
    private CommerceToolDeclaration(Type toolType, CommerceToolDeclarationKind kind, CommerceToolScope? scope, string? reason)
    {
        ToolType = toolType;
        Kind = kind;
        Scope = scope;
        Reason = reason;
    }

    public Type ToolType { get; }

    public CommerceToolDeclarationKind Kind { get; }

    public CommerceToolScope? Scope { get; }

    public string? Reason { get; }

    public static CommerceToolDeclaration Gated(Type toolType, CommerceToolScope scope) =>
        new(toolType, CommerceToolDeclarationKind.Gated, scope, null);

    public static CommerceToolDeclaration Exempt(Type toolType, string reason) =>
        new(toolType, CommerceToolDeclarationKind.Exempt, null, reason);

    public static CommerceToolDeclaration Undeclared(Type toolType) =>
        new(toolType, CommerceToolDeclarationKind.Undeclared, null, null);
}

/// <summary>
/// Declares the permission scope for every guarded Commerce tool.
/// </summary>
internal sealed class CommerceToolRegistry
{
    /// <summary>
    /// Scans the assembly that holds the registry type itself, once, when this static property is
    /// initialized.
    /// </summary>
    public static CommerceToolRegistry Default { get; } = new(typeof(CommerceToolRegistry).Assembly);

    private readonly IReadOnlyDictionary<Type, CommerceToolDeclaration> _byType;
    /// <summary>
    /// Holds declarations for types outside the scan. GetOrAdd may run Declare more than once under
    /// contention, but every run gives the same result for a type.
    /// </summary>
    private readonly ConcurrentDictionary<Type, CommerceToolDeclaration> _resolved = new();

    public CommerceToolRegistry(Assembly toolAssembly)
    {
        var declarations = new Dictionary<Type, CommerceToolDeclaration>();
        foreach (var type in toolAssembly.GetTypes())
        {
            // Public instance and static methods both count, and one OpalTool attribute anywhere
            // on the class is enough to include it.
            var hasOpalMethod = type
                .GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public)
                .Any(static method => method.GetCustomAttribute<OpalToolAttribute>() != null);
            if (hasOpalMethod)
            {
                declarations[type] = Declare(type);
            }
        }

        _byType = declarations;
        Declarations = declarations.Values.ToList();
    }

    public IReadOnlyCollection<CommerceToolDeclaration> Declarations { get; }

    /// <summary>
    /// A scanned type comes from the fixed map. Any other type is declared on its first request and
    /// reused after that.
    /// </summary>
    public CommerceToolDeclaration For(Type toolType) =>
        _byType.TryGetValue(toolType, out var declaration)
            ? declaration
            : _resolved.GetOrAdd(toolType, Declare);

    private static CommerceToolDeclaration Declare(Type tool)
    {
        var permission = tool.GetCustomAttribute<CommerceToolPermissionAttribute>();
        var exemption = tool.GetCustomAttribute<NoCommercePermissionAttribute>();

        // A class that carries both attributes counts as undeclared rather than letting either
        // attribute win.
        if (permission != null && exemption != null)
        {
            return CommerceToolDeclaration.Undeclared(tool);
        }

        if (permission != null)
        {
            return CommerceToolDeclaration.Gated(tool, permission.Scope);
        }

        // With no attribute at all the tool is undeclared. An exempt tool keeps its reason text.
        return exemption != null
            ? CommerceToolDeclaration.Exempt(tool, exemption.Reason)
            : CommerceToolDeclaration.Undeclared(tool);
    }
}

/// <summary>
/// The add-on's registration: every declared tool type goes to the tool SDK, beside the guard and
/// the services the tools share.
/// </summary>
public static class CommerceToolsServiceCollectionExtensions
{
    public static IServiceCollection AddCommerceMarkTools(this IServiceCollection services)
    {
        services.AddHttpClient();
        services.AddMemoryCache();
        services.AddHttpContextAccessor();
        services.AddScoped<Optimizely.Commerce.Mark.Core.OptiIdTokenHelper>();
        services.AddScoped<Optimizely.Commerce.Mark.Core.GraphApiClient>();
        services.AddScoped<CommerceToolGuard>();
        foreach (var declaration in CommerceToolRegistry.Default.Declarations)
        {
            services.AddOpalTool(declaration.ToolType);
        }

        return services;
    }
}
