// Stand-in for the portal's web API and its content server, for the library's tests and example.
// It is not the real service: it keeps JSON documents keyed by path, seeded from data.json, and
// answers only the routes that the library calls, for requests that carry "Bearer <token>".
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var token = builder.Configuration["token"] ?? throw new InvalidOperationException("Start with --token <token>");
var app = builder.Build();
var store = new ConcurrentDictionary<string, JsonNode>(JsonSerializer.Deserialize<Dictionary<string, JsonNode>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!);

app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization != "Bearer " + token)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

// Documents under v2/{kind}/ whose name fields hold the text, ignoring case.
app.MapGet("v2/search/{kind}", (string kind, string q) =>
{
    var prefix = $"v2/{kind}/";
    var fields = kind == "users" ? new[] { "firstName", "lastName" } : new[] { "name", "machineName" };
    var results = new JsonArray();
    foreach (var (path, doc) in store.Where(e => e.Key.StartsWith(prefix) && e.Value is JsonObject).OrderBy(e => e.Key))
    {
        var matched = fields.Where(f => doc[f]?.ToString().Contains(q, StringComparison.OrdinalIgnoreCase) == true).ToArray();
        if (matched.Length == 0) continue;
        results.Add(new JsonObject
        {
            ["_id"] = path[prefix.Length..],
            ["data"] = doc.DeepClone(),
            ["highlights"] = new JsonArray(matched.Select(f => JsonValue.Create(f)).ToArray<JsonNode?>()),
            ["cursor"] = results.Count.ToString()
        });
    }
    return Results.Json(new JsonObject { ["results"] = results });
});

app.MapGet("v2/reports/createUrl/{type}/{id}/{report}", (HttpRequest request, string type, string id, string report) =>
    store.ContainsKey($"v2/{type}s/{id}")
        ? Results.Json(new { url = $"{request.Scheme}://{request.Host}/content/{type}/{id}/{report}{request.QueryString}" })
        : Results.NotFound());

// The content server: the report as JSON with format=json, else a list whose last entry is the download link.
app.MapGet("content/{type}/{id}/{report}", (HttpRequest request, string type, string id, string report) =>
    request.Query["format"] == "json"
        ? Results.Json(new
        {
            report,
            parameters = request.Query.ToDictionary(p => p.Key, p => p.Value.ToString()),
            document = store.GetValueOrDefault($"v2/{type}s/{id}")
        })
        : Results.Json(new[] { $"{type}/{id}/{report}", $"{request.Scheme}://{request.Host}/downloads/{type}/{id}/{report}.pdf{request.QueryString}" }));

app.MapGet("{**path}", (string path) => store.TryGetValue(path, out var doc) ? Results.Json(doc) : Results.NotFound());
app.MapPost("{**path}", (string path, JsonNode doc) => Results.Json(store[path] = doc));
app.MapDelete("{**path}", (string path) => store.TryRemove(path, out _) ? Results.Ok() : Results.NotFound());

app.Run();
