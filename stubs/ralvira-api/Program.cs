// Stand-in for the Ralvira payables web API, not the real service: it serves under /api/Rest just
// the routes that RalviraController calls, keeps each account's records in a JSON state file and
// writes one line per change. Start: dotnet RalviraApiStandIn.dll --urls http://127.0.0.1:PORT --state FILE
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();

var json = new JsonSerializerOptions { WriteIndented = true };
string statePath = Path.GetFullPath(app.Configuration["state"] ?? "ralvira-api-state.json");
var accounts = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json"))).AsArray();
var state = File.Exists(statePath) ? JsonNode.Parse(File.ReadAllText(statePath)).AsObject() : new JsonObject();
var propertyTypes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { ["SyncAccountingGLs"] = 73, ["ResetSync"] = 136 };

// The caller's account by its x-api-key and x-api-password, with its records.
JsonObject Account(HttpContext context) => (JsonObject)context.Items["account"];

JsonObject Records(HttpContext context, string kind) => (JsonObject)(Account(context)[kind] ??= new JsonObject());

IResult Change(HttpContext context, string what, object result)
{
    lock (state)
    {
        File.WriteAllText(statePath, state.ToJsonString(json));
    }
    Console.WriteLine($"{context.Request.Method} {context.Request.Path} [{context.Request.Headers["x-api-key"]}] {what} -> {JsonSerializer.Serialize(result)}");
    return Results.Json(result);
}

int NextId(HttpContext context) => (int)(Account(context)["NextId"] = (int?)Account(context)["NextId"] + 1 ?? 1);

async Task<JsonObject> Body(HttpContext context) => JsonNode.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync()) as JsonObject;

// A record is kept under its key; one without the key or a required field is refused.
async Task<IResult> Keep(HttpContext context, string kind, string key, string required, Func<JsonObject, object> answer)
{
    var record = await Body(context);
    string id = (string)record?[key], need = required == null ? "x" : (string)record?[required];
    if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(need))
    {
        return Results.Text($"{kind} needs {key}{(required == null ? "" : " and " + required)}.", statusCode: 400);
    }
    var records = Records(context, kind);
    record["Id"] = (int?)records[id]?["Id"] ?? NextId(context);
    records[id] = record;
    return Change(context, $"{kind} {id}", answer(record));
}

IResult Remove(HttpContext context, string kind, string key, bool notFound)
{
    var records = Records(context, kind);
    var found = records.Select(r => r.Key).FirstOrDefault(k => k.Equals(key, StringComparison.OrdinalIgnoreCase));
    if (found == null) return notFound ? Results.Text($"No {kind} {key}.", statusCode: 404) : Results.Json(false);
    records.Remove(found);
    return Change(context, $"{kind} {key} removed", true);
}

// A key sent as one path segment: the server decodes all but an escaped slash.
string Segment(string value) => value.Replace("%2F", "/", StringComparison.OrdinalIgnoreCase);

// Keeps a handler's answer: a lambda of HttpContext alone would be taken as a RequestDelegate.
Delegate Answer(Func<HttpContext, Task<IResult>> handler) => handler;

JsonArray Preferences(HttpContext context) => (JsonArray)(Account(context)["SyncPreferences"] ??= new JsonArray(
    new JsonObject { ["Type"] = 73, ["Value"] = "true" }, new JsonObject { ["Type"] = 136, ["Value"] = "false" }));

app.Use(async (context, next) =>
{
    string key = context.Request.Headers["x-api-key"], password = context.Request.Headers["x-api-password"];
    var account = accounts.FirstOrDefault(a => (string)a["Key"] == key && (string)a["Password"] == password);
    if (account == null)
    {
        context.Response.StatusCode = 401;
        await context.Response.WriteAsync("Unknown API key or password.");
        return;
    }
    lock (state)
    {
        context.Items["account"] = state[key] ??= new JsonObject { ["CompanyName"] = (string)account["CompanyName"] };
    }
    await next();
});

var api = app.MapGroup("/api/Rest");
api.MapGet("/Status", (HttpContext c) => Results.Json(new { Service = "Ralvira payables API stand-in", Status = "OK", Account = (string)Account(c)["CompanyName"], Time = DateTime.UtcNow }));
api.MapGet("/Accounts", (HttpContext c) => Results.Json(new[] { new { AccountID = 1, CompanyName = (string)Account(c)["CompanyName"] } }));
api.MapGet("/SyncPreferences", (HttpContext c) => Results.Json(Preferences(c)));
api.MapPut("/SyncPreferences/{type}/{value}", (HttpContext c, string type, string value) =>
{
    int number = int.TryParse(type, out var n) ? n : propertyTypes.GetValueOrDefault(type);
    if (!propertyTypes.ContainsValue(number)) return Results.Text($"Unknown preference {type}.", statusCode: 400);
    var list = Preferences(c);
    var item = list.FirstOrDefault(p => (int)p["Type"] == number) ?? new JsonObject { ["Type"] = number };
    if (item.Parent == null) list.Add(item);
    item["Value"] = value;
    item["LastUpdated"] = DateTime.UtcNow;
    return Change(c, $"SyncPreferences {number}={value}", list);
});
api.MapPost("/Terms", Answer(c => Keep(c, "Terms", "Description", null, term => (int)term["Id"])));
api.MapDelete("/Terms/{description}", (HttpContext c, string description) => Remove(c, "Terms", Segment(description), false));
api.MapPut("/Vendors/v2", Answer(c => Keep(c, "Vendors", "VendorNumber", "CompanyName", vendor => (int)vendor["Id"])));
api.MapDelete("/Vendors/Number/{**number}", (HttpContext c, string number) => Remove(c, "Vendors", number, true));
api.MapPut("/ChartOfAccounts", Answer(c => Keep(c, "ChartOfAccounts", "FullGLCode", null, gl => (int)gl["Id"])));
api.MapDelete("/ChartOfAccounts/{code}", (HttpContext c, string code) => Remove(c, "ChartOfAccounts", Segment(code), false));
api.MapPost("/Log/{kind:regex(^(Error|Info)$)}", async (HttpContext c, string kind) =>
{
    var entry = await Body(c);
    entry["Received"] = DateTime.UtcNow;
    ((JsonArray)(Account(c)["Log" + kind] ??= new JsonArray())).Add(entry);
    return Change(c, $"Log {kind} {(string)entry["Activity"]}", true);
});

Console.WriteLine($"Ralvira API stand-in; state in {statePath}");
app.Run();
