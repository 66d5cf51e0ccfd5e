// Stand-in host for the servers SelbeNor can't reach here: the Xtream panel, the account-sync
// server, the licence server and the secure-DNS service, on the loopback addresses given with
// --urls (several at once) and answering from the data file given with --data.
using System.Text.Json.Nodes;

namespace SelbeNor.Stubs;

public static class StubServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var dataPath = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json");
        var data = JsonNode.Parse(File.ReadAllText(dataPath))!.AsObject();
        var app = builder.Build();
        var sync = new SyncStub(data);
        app.MapGet("/player_api.php", (HttpContext http) => PanelStub.Answer(http, data));
        app.MapPost("/selbenor/v1/sync", (HttpRequest request) => sync.ProviderAsync(request));
        app.MapPost("/v1/sync", (HttpRequest request) => sync.CentralAsync(request));
        LicenseStub.Map(app);
        app.MapPost("/dns-query", (HttpRequest request) => SecureDnsStub.AnswerAsync(request, data));
        return app;
    }

    /// <summary>The data's account of this name, or null.</summary>
    internal static JsonObject? Account(JsonObject data, string? username) =>
        data["accounts"]?.AsArray().OfType<JsonObject>()
            .FirstOrDefault(account => (string?)account["username"] == username);
}
