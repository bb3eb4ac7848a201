/*
 * Stand-in for the tool SDK's HTTP side: registers tool classes, lists them at GET /discovery, runs
 * a tool at POST /tools/{name} and its [OpalToolCallback] step at POST /tools/{name}/callbacks/{endpoint}.
 * The body is {"parameters": {...}, "auth": {"provider": ..., "credentials": {...}}}. A returned
 * IResult is executed; anything else is written as JSON, keeping a status the tool set.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Optimizely.Opal.Tools;

/// <summary>One registered tool method.</summary>
public sealed record OpalToolDescriptor(Type ToolType, MethodInfo Method, string Name);

public static class OpalToolEndpoints
{
    public static IServiceCollection AddOpalTool(this IServiceCollection services, Type toolType)
    {
        services.AddTransient(toolType);
        foreach (var method in toolType.GetMethods(BindingFlags.Public | BindingFlags.Instance))
        {
            if (method.GetCustomAttribute<OpalToolAttribute>() is { } tool)
            {
                services.AddSingleton(new OpalToolDescriptor(toolType, method, tool.Name ?? method.Name));
            }
        }
        return services;
    }

    public static IEndpointRouteBuilder MapOpalTools(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapGet("/discovery", (HttpContext http) =>
        {
            var options = SerializerOptions(http);
            return Results.Json(new { functions = Tools(http).Select(t => Describe(t, options)) }, options);
        });
        endpoints.MapPost("/tools/{name}", (string name, HttpContext http) =>
        {
            var tool = Tools(http).FirstOrDefault(t => t.Name == name);
            return RunAsync(http, tool?.ToolType, tool?.Method, callback: false);
        });
        endpoints.MapPost("/tools/{name}/callbacks/{endpoint}", (string name, string endpoint, HttpContext http) =>
        {
            var tool = Tools(http).FirstOrDefault(t => t.Name == name);
            var method = tool?.ToolType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == endpoint && m.GetCustomAttribute<OpalToolCallbackAttribute>() != null);
            return RunAsync(http, tool?.ToolType, method, callback: true);
        });
        return endpoints;
    }

    private static IEnumerable<OpalToolDescriptor> Tools(HttpContext http) =>
        http.RequestServices.GetServices<OpalToolDescriptor>();

    private static JsonSerializerOptions SerializerOptions(HttpContext http) =>
        http.RequestServices.GetRequiredService<IOptions<JsonOptions>>().Value.SerializerOptions;

    private static object Describe(OpalToolDescriptor tool, JsonSerializerOptions options)
    {
        var parameterType = tool.Method.GetParameters().Select(p => p.ParameterType).FirstOrDefault(IsInput);
        var authorization = tool.Method.GetCustomAttribute<OpalAuthorizationAttribute>();
        return new
        {
            name = tool.Name,
            description = tool.Method.GetCustomAttribute<DescriptionAttribute>()?.Description ?? string.Empty,
            parameters = parameterType?.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanWrite && p.GetCustomAttribute<System.Text.Json.Serialization.JsonIgnoreAttribute>() is null)
                .Select(p => new
                {
                    name = options.PropertyNamingPolicy?.ConvertName(p.Name) ?? p.Name,
                    type = JsonType(p.PropertyType),
                    description = p.GetCustomAttribute<DescriptionAttribute>()?.Description ?? string.Empty,
                    required = p.GetCustomAttribute<RequiredAttribute>() != null,
                }) ?? [],
            authRequirements = authorization is null ? null : new
            {
                provider = authorization.Provider,
                scopeBundle = authorization.ScopeBundle,
                required = authorization.Required || authorization.RequireSignIn,
            },
        };
    }

    private static string JsonType(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type == typeof(bool)) return "boolean";
        if (type == typeof(int) || type == typeof(long) || type == typeof(short)) return "integer";
        if (type == typeof(decimal) || type == typeof(double) || type == typeof(float)) return "number";
        if (type == typeof(string) || type.IsEnum || type == typeof(DateTime) || type == typeof(DateTimeOffset)) return "string";
        return typeof(System.Collections.IEnumerable).IsAssignableFrom(type) ? "array" : "object";
    }

    private static bool IsInput(Type type) =>
        !typeof(OpalToolContext).IsAssignableFrom(type) && type != typeof(CancellationToken);

    private static async Task RunAsync(HttpContext http, Type? toolType, MethodInfo? method, bool callback)
    {
        if (toolType is null || method is null)
        {
            await Results.Problem(callback ? "No such callback." : "No such tool.", statusCode: StatusCodes.Status404NotFound).ExecuteAsync(http);
            return;
        }

        var options = SerializerOptions(http);
        object?[] arguments;
        try
        {
            var body = await JsonSerializer.DeserializeAsync<ToolRequest>(http.Request.Body, options, http.RequestAborted) ?? new ToolRequest();
            var authorization = body.Auth is null ? null : new OpalAuthorizationData
            {
                Provider = body.Auth.Provider ?? "OptiID",
                Credentials = body.Auth.Credentials ?? new(),
            };
            arguments = method.GetParameters().Select(p =>
                p.ParameterType == typeof(OpalCallbackContext) ? new OpalCallbackContext { AuthorizationData = authorization, CancellationToken = http.RequestAborted }
                : p.ParameterType == typeof(OpalToolContext) ? new OpalToolContext { AuthorizationData = authorization, CancellationToken = http.RequestAborted }
                : p.ParameterType == typeof(CancellationToken) ? http.RequestAborted
                : body.Parameters is { ValueKind: JsonValueKind.Object } parameters ? parameters.Deserialize(p.ParameterType, options)
                : Activator.CreateInstance(p.ParameterType)).ToArray();
        }
        catch (JsonException ex)
        {
            await Results.Problem(ex.Message, statusCode: StatusCodes.Status400BadRequest, title: "Invalid request body").ExecuteAsync(http);
            return;
        }

        var tool = http.RequestServices.GetRequiredService(toolType);
        object? result;
        try
        {
            result = method.Invoke(tool, arguments);
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(ex.InnerException);
            throw;
        }
        if (result is Task task)
        {
            await task;
            result = method.ReturnType.IsGenericType ? task.GetType().GetProperty("Result")!.GetValue(task) : null;
        }

        if (result is IResult executable)
        {
            await executable.ExecuteAsync(http);
        }
        else
        {
            await http.Response.WriteAsJsonAsync(result, result?.GetType() ?? typeof(object), options, http.RequestAborted);
        }
    }

    private sealed class ToolRequest
    {
        public JsonElement? Parameters { get; set; }
        public ToolAuth? Auth { get; set; }
    }

    private sealed class ToolAuth
    {
        public string? Provider { get; set; }
        public Dictionary<string, string>? Credentials { get; set; }
    }
}
