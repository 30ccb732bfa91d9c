// Stand-in for TaxJar's API v2 (https://api.taxjar.com/v2/ and the sandbox): token check, categories, nexus regions,
// rates and taxes computed from rates.json (config key RatesFile), order and refund transactions kept in memory.
// It also hosts the licence-server stand-in (LicenseServer.cs). Run with --urls http://127.0.0.1:5002.
using System.Text.Json.Nodes;
using TaxJarApi;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => Json.Apply(o.SerializerOptions));
var app = builder.Build();

var data = RateData.Load(Path.Combine(AppContext.BaseDirectory, app.Configuration["RatesFile"] ?? "rates.json"));

app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/v2"))
    {
        var header = context.Request.Headers.Authorization.ToString().Trim();
        var space = header.IndexOf(' ');
        var scheme = space > 0 ? header[..space] : string.Empty;
        var token = space > 0 ? header[(space + 1)..].Trim() : null;
        if (!(scheme.Equals("Token", StringComparison.OrdinalIgnoreCase) || scheme.Equals("Bearer", StringComparison.OrdinalIgnoreCase))
            || !data.Tokens.Contains(token))
        {
            await Json.Error(401, $"Not authorized for route '{context.Request.Method} {context.Request.Path}'").ExecuteAsync(context);
            return;
        }
    }
    await next();
});

app.MapGet("/v2/categories", () => Results.Ok(new { data.Categories }));
app.MapGet("/v2/nexus/regions", () => Results.Ok(new { Regions = data.NexusRegions }));
app.MapGet("/v2/rates/{zip}", (string zip, string country) => TaxCalculator.Rate(data, zip, country));
app.MapPost("/v2/taxes", (TaxRequest request) => TaxCalculator.Taxes(data, request));
MapTransactions("orders", "order", canUpdate: true);
MapTransactions("refunds", "refund", canUpdate: false);
app.MapLicenseServer();

app.Run();

// Transactions are kept by id; answers echo the stored transaction as {"order":{...}} or {"refund":{...}}.
void MapTransactions(string route, string name, bool canUpdate)
{
    var store = new Dictionary<string, JsonObject>();
    IResult Answer(JsonObject transaction, int status = 200) =>
        Results.Json(new JsonObject { [name] = transaction.DeepClone() }, statusCode: status);

    app.MapPost($"/v2/transactions/{route}", (JsonObject body) =>
    {
        // Only transaction_id is checked and the body is stored as sent, whereas TaxJar itself
        // also rejects a transaction that lacks required fields such as transaction_date, amount,
        // shipping or sales_tax.
        var id = body["transaction_id"]?.ToString();
        if (string.IsNullOrEmpty(id))
            return Json.Error(400, "transaction_id is missing");
        lock (store)
        {
            if (!store.TryAdd(id, body))
                return Json.Error(422, "Provider tranx already imported for your user account");
            return Answer(body, 201);
        }
    });

    if (canUpdate)
        app.MapPut($"/v2/transactions/{route}/{{id}}", (string id, JsonObject body) =>
        {
            lock (store)
            {
                if (!store.TryGetValue(id, out var stored))
                    return Json.NotFound();
                foreach (var (key, value) in body)
                    stored[key] = value?.DeepClone();
                stored["transaction_id"] = id;
                return Answer(stored);
            }
        });

    app.MapDelete($"/v2/transactions/{route}/{{id}}", (string id) =>
    {
        lock (store)
            return store.Remove(id, out var stored) ? Answer(stored) : Json.NotFound();
    });
}

public partial class Program;
