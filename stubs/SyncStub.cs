// Stand-in for the account-sync server: the provider's endpoint (signed in with the panel account)
// and the central one (keyed by the account key). It keeps each account's entries, the newest per
// key, and answers with those changed since the request's cursor.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelbeNor.Stubs;

internal sealed class SyncStub(JsonObject data)
{
    private readonly object _gate = new();
    private long _sequence;
    /// <summary>Per account, per entry key: the entry and the sequence it was stored at.</summary>
    private readonly Dictionary<string, Dictionary<string, (JsonObject Entry, long Sequence)>> _accounts = [];

    public async Task<IResult> ProviderAsync(HttpRequest request)
    {
        var body = await ReadAsync(request);
        if (body is null) return Results.BadRequest();
        var account = StubServer.Account(data, (string?)body["username"]);
        if (account is null || (string?)account["password"] != (string?)body["password"]) return Results.StatusCode(401);
        // A provider that never set up sync has no such endpoint.
        if ((bool?)account["providerSync"] == false) return Results.NotFound();
        if (PanelStub.Refused.Contains((string?)account["status"])) return Results.StatusCode(403);
        return Exchange("provider|" + (string?)body["username"], body);
    }

    public async Task<IResult> CentralAsync(HttpRequest request)
    {
        var body = await ReadAsync(request);
        var key = (string?)body?["account"];
        if (body is null || key is not { Length: 64 } || !key.All(char.IsAsciiHexDigitLower)) return Results.BadRequest();
        return Exchange("central|" + key, body);
    }

    private static async Task<JsonObject?> ReadAsync(HttpRequest request)
    {
        try
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
            return body is not null && (int?)body["version"] == 1 ? body : null;
        }
        catch (JsonException) { return null; }
    }

    private IResult Exchange(string bucket, JsonObject body)
    {
        var cursor = (long?)body["cursor"] ?? 0;
        lock (_gate)
        {
            if (!_accounts.TryGetValue(bucket, out var stored)) _accounts[bucket] = stored = [];
            foreach (var entry in body["entries"]?.AsArray().OfType<JsonObject>() ?? [])
            {
                var key = KeyOf(entry);
                var at = (long?)entry["updatedAt"] ?? 0;
                // The newer change wins; an equal one is taken again, as the client resends it.
                if (key is null || stored.TryGetValue(key, out var held) && (long?)held.Entry["updatedAt"] > at) continue;
                stored[key] = ((JsonObject)entry.DeepClone(), ++_sequence);
            }
            var changed = stored.Values.Where(held => held.Sequence > cursor).OrderBy(held => held.Sequence).ToList();
            return Results.Json(new JsonObject
            {
                ["version"] = 1,
                ["cursor"] = changed.Count > 0 ? changed[^1].Sequence : cursor,
                ["features"] = new JsonArray("favorites", "hidden"),
                ["entries"] = new JsonArray([.. changed.Select(held => held.Entry.DeepClone())]),
            });
        }
    }

    /// <summary>What an entry is about: "movie:42" for viewing, "favorite:movie:42" or
    /// "hidden:live:News" for the library.</summary>
    private static string? KeyOf(JsonObject entry) => (string?)entry["kind"] switch
    {
        "movie" or "episode" or "live" => $"{entry["kind"]}:{entry["id"]}",
        "favorite" => $"favorite:{entry["type"]}:{entry["id"]}",
        "hidden" => $"hidden:{entry["type"]}:{entry["category"]}",
        _ => null,
    };
}
