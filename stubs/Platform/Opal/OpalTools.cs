/*
 * Stand-in for the assistant tool SDK (Optimizely.Opal.Tools): the attributes, contexts and island
 * types that the tools use. Written from the project's callers only; its HTTP side is in
 * OpalToolEndpoints.cs.
 */
namespace Optimizely.Opal.Tools;

[AttributeUsage(AttributeTargets.Method)]
public sealed class OpalToolAttribute(string? name = null) : Attribute
{
    public string? Name { get; set; } = name;
}

/// <summary>Marks the second step of a tool; the island action's Endpoint names the method.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class OpalToolCallbackAttribute : Attribute;

[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
public sealed class OpalAuthorizationAttribute(string provider = "OptiID", string? scopeBundle = null, bool required = false) : Attribute
{
    public string Provider { get; } = provider;
    public string? ScopeBundle { get; } = scopeBundle;
    public bool Required { get; } = required;
    public bool RequireSignIn { get; set; }
}

public class OpalAuthorizationData
{
    public string Provider { get; set; } = "OptiID";
    public Dictionary<string, string> Credentials { get; set; } = new();
}

public class OpalToolContext
{
    public OpalAuthorizationData? AuthorizationData { get; set; }
    public CancellationToken CancellationToken { get; set; }
}

public class OpalCallbackContext : OpalToolContext;

public class IslandResponse
{
    public string Type { get; set; } = "island";
    public IslandConfiguration Configuration { get; set; } = new();
}

public class IslandConfiguration
{
    public List<Island> Islands { get; set; } = new();
}

public class Island
{
    public List<IslandField> Fields { get; set; } = new();
    public List<IslandAction> Actions { get; set; } = new();
}

public class IslandField
{
    public string Name { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Type { get; set; } = "string";
    public string? Value { get; set; }
    public bool Hidden { get; set; }
}

public class IslandAction
{
    public string Name { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Operation { get; set; } = string.Empty;
    public string Endpoint { get; set; } = string.Empty;
}

public class ToolCallbackResponse
{
    public string? Message { get; set; }
    public string? Link { get; set; }
}
