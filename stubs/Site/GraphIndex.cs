/*
 * Stand-in for the GraphQL index service, built with the GraphQL package. It answers over the
 * documents the Site makes from the catalog content the platform stand-in holds at the time of the
 * query: roots Content and _Content take where and limit and return total and items; items are the
 * interface _IContent with one object type per catalog content kind. Where-filters take eq, in,
 * like and match (and _fulltext); introspection is the package's own.
 */
using System.Text.RegularExpressions;
using GraphQL;
using GraphQL.SystemTextJson;
using GraphQL.Types;

/// <summary>One indexed item: its kind (the object type it answers as) and its field values.</summary>
internal sealed record GraphDocument(string Kind, IReadOnlyDictionary<string, object?> Fields);

/// <summary>What a root answers: every match (for total) and how many items to give.</summary>
internal sealed record GraphPage(List<GraphDocument> Items, int Limit);

internal sealed record GraphRequest(string Query);

internal static class GraphIndex
{
    private static readonly string[] LinkFields = ["ContentLink", "ParentLink"];
    private static readonly string[] EntryFields = ["Code", "DisplayName", "SeoUri"];
    private static readonly Dictionary<string, string[]> Kinds = new()
    {
        ["CatalogContent"] = ["DefaultCurrency", "DefaultLanguage", "WeightBase", "LengthBase"],
        ["NodeContent"] = EntryFields,
        ["ProductContent"] = EntryFields,
        ["VariationContent"] = EntryFields,
        ["BundleContent"] = EntryFields,
        ["PackageContent"] = EntryFields,
    };
    private static readonly string[] TextFields = ["Name", "Code", "DisplayName", "SeoUri", "DefaultCurrency", "DefaultLanguage", "WeightBase", "LengthBase"];

    /// <summary>Serves the index at the path of the OptimizelyGraph:Endpoint setting; a query that can't run is a 400.</summary>
    public static void MapGraphIndex(this WebApplication app, Func<IEnumerable<GraphDocument>> documents)
    {
        var schema = BuildSchema(documents);
        // Requests are answered here without checking any key, whereas the Optimizely Graph
        // service requires an authentication key with each query.
        app.MapPost(new Uri(app.Configuration["OptimizelyGraph:Endpoint"]!).AbsolutePath, async (GraphRequest request, CancellationToken cancellationToken) =>
        {
            var result = await new DocumentExecuter().ExecuteAsync(options =>
            {
                options.Schema = schema;
                options.Query = request.Query;
                options.CancellationToken = cancellationToken;
            });
            return Results.Text(new GraphQLSerializer().Serialize(result), "application/json", statusCode: result.Executed ? 200 : 400);
        });
    }

    public static ISchema BuildSchema(Func<IEnumerable<GraphDocument>> documents)
    {
        var link = Object("ContentModelReference", ("Id", new IntGraphType()), ("ProviderName", new StringGraphType()));
        var language = Object("ContentLanguageModel", ("Name", new StringGraphType()), ("DisplayName", new StringGraphType()));
        var price = Object("PriceModel", ("Currency", new StringGraphType()), ("MarketId", new StringGraphType()), ("Price", new DecimalGraphType()));

        var content = new InterfaceGraphType { Name = "_IContent" };
        var common = new List<FieldType>
        {
            Field("Name", new StringGraphType()),
            Field("ContentType", new ListGraphType(new StringGraphType())),
            Field("ContentLink", link),
            Field("ParentLink", link),
            Field("Language", language),
            Field("Created", new DateTimeGraphType()),
            Field("Changed", new DateTimeGraphType()),
            Field("IsAvailable", new BooleanGraphType()),
            Field("_fulltext", new ListGraphType(new StringGraphType())),
        };
        common.ForEach(f => content.AddField(new FieldType { Name = f.Name, ResolvedType = f.ResolvedType }));

        var kinds = Kinds.Select(kind =>
        {
            var type = new ObjectGraphType { Name = kind.Key, IsTypeOf = o => o is GraphDocument d && d.Kind == kind.Key };
            common.ForEach(f => type.AddField(Field(f.Name, f.ResolvedType!)));
            foreach (var name in kind.Value) type.AddField(Field(name, new StringGraphType()));
            if (kind.Key == "VariationContent") type.AddField(Field("PricePerMarket", new ListGraphType(price)));
            type.AddResolvedInterface(content);
            content.AddPossibleType(type);
            return type;
        }).ToList();

        var stringFilter = Input("StringFilterInput", ("eq", new StringGraphType()), ("in", new ListGraphType(new StringGraphType())), ("like", new StringGraphType()), ("match", new StringGraphType()));
        var intFilter = Input("IntFilterInput", ("eq", new IntGraphType()), ("in", new ListGraphType(new IntGraphType())));
        var boolFilter = Input("BoolFilterInput", ("eq", new BooleanGraphType()));
        var linkFilter = Input("ContentModelReferenceWhereInput", ("Id", intFilter), ("ProviderName", stringFilter));
        var languageFilter = Input("ContentLanguageModelWhereInput", ("Name", stringFilter));
        var where = Input("ContentWhereInput",
            [.. TextFields.Select(f => (f, (IGraphType)stringFilter)),
             ("ContentType", stringFilter), ("ContentLink", linkFilter), ("ParentLink", linkFilter),
             ("Language", languageFilter), ("IsAvailable", boolFilter), ("_fulltext", stringFilter)]);

        var output = new ObjectGraphType { Name = "ContentOutput" };
        output.AddField(new FieldType { Name = "total", ResolvedType = new IntGraphType(), Resolver = Resolve(o => ((GraphPage)o!).Items.Count) });
        output.AddField(new FieldType
        {
            Name = "items",
            ResolvedType = new ListGraphType(content),
            Resolver = Resolve(o => ((GraphPage)o!).Items.Take(((GraphPage)o!).Limit)),
        });

        var query = new ObjectGraphType { Name = "Query" };
        foreach (var root in new[] { "Content", "_Content" })
        {
            query.AddField(new FieldType
            {
                Name = root,
                ResolvedType = output,
                Arguments = new QueryArguments(new QueryArgument(where) { Name = "where" }, new QueryArgument(new IntGraphType()) { Name = "limit" }),
                Resolver = Resolve((_, ctx) =>
                {
                    var filter = ctx.GetArgument<Dictionary<string, object?>>("where");
                    // Only where and limit are accepted here, and limit falls back to 20 when it
                    // is not given. The Optimizely Graph service also takes arguments such as
                    // skip, orderBy and locale. A query that uses them fails validation here, and
                    // MapGraphIndex answers it with a 400.
                    return new GraphPage(documents().Where(d => filter is null || Matches(d.Fields, filter)).ToList(), ctx.GetArgument("limit", 20));
                }),
            });
        }

        var schema = new Schema { Query = query, NameConverter = GraphQL.Conversion.DefaultNameConverter.Instance };
        kinds.ForEach(schema.RegisterType);
        return schema;
    }

    /// <summary>Every filter must hold; a nested filter (ContentLink: { Id: ... }) applies to the nested value.</summary>
    private static bool Matches(IReadOnlyDictionary<string, object?> fields, IDictionary<string, object?> filter) =>
        filter.All(condition =>
        {
            if (condition.Key == "_fulltext")
            {
                return TextFields.Any(f => fields.TryGetValue(f, out var v) && Holds(v, (IDictionary<string, object?>)condition.Value!));
            }

            var operators = (IDictionary<string, object?>)condition.Value!;
            fields.TryGetValue(condition.Key, out var value);
            return value is IReadOnlyDictionary<string, object?> nested ? Matches(nested, operators) : Holds(value, operators);
        });

    private static bool Holds(object? value, IDictionary<string, object?> operators) =>
        operators.All(op =>
        {
            var values = value is IEnumerable<string> list ? list.Cast<object?>() : [value];
            return values.Any(v => op.Key switch
            {
                "eq" => Equals(Normalize(v), Normalize(op.Value)),
                "in" => ((IEnumerable<object?>)op.Value!).Select(Normalize).Contains(Normalize(v)),
                "like" => v is string s && Regex.IsMatch(s, "^" + Regex.Escape((string)op.Value!).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline),
                "match" => v is string s && s.Contains((string)op.Value!, StringComparison.OrdinalIgnoreCase),
                _ => false,
            });
        });

    private static object? Normalize(object? value) => value switch
    {
        string s => s.ToUpperInvariant(),
        int or long or short => Convert.ToInt64(value),
        _ => value,
    };

    private static FieldType Field(string name, IGraphType type) => new()
    {
        Name = name,
        ResolvedType = type,
        Resolver = Resolve(o => o switch
        {
            GraphDocument d => d.Fields.GetValueOrDefault(name),
            IReadOnlyDictionary<string, object?> fields => fields.GetValueOrDefault(name),
            _ => null,
        }),
    };

    private static ObjectGraphType Object(string name, params (string Name, IGraphType Type)[] fields)
    {
        var type = new ObjectGraphType { Name = name };
        foreach (var (fieldName, fieldType) in fields) type.AddField(Field(fieldName, fieldType));
        return type;
    }

    private static InputObjectGraphType Input(string name, params (string Name, IGraphType Type)[] fields)
    {
        var type = new InputObjectGraphType { Name = name };
        foreach (var (fieldName, fieldType) in fields) type.AddField(new FieldType { Name = fieldName, ResolvedType = fieldType });
        return type;
    }

    private static GraphQL.Resolvers.FuncFieldResolver<object?> Resolve(Func<object?, object?> resolve) => new(ctx => resolve(ctx.Source));

    private static GraphQL.Resolvers.FuncFieldResolver<object?> Resolve(Func<object?, IResolveFieldContext, object?> resolve) => new(ctx => resolve(ctx.Source, ctx));
}
