// Stand-in for an Xtream Codes panel's player_api.php: the sign-in answer and the catalogue actions,
// from the accounts and catalogue of the data file. An account can name user agents the panel
// refuses (403) and an action it rate-limits (429 with Retry-After).
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace SelbeNor.Stubs;

internal static class PanelStub
{
    /// <summary>Status words a panel uses for an account it no longer serves.</summary>
    internal static readonly string[] Refused = ["Expired", "Disabled", "Banned"];

    public static IResult Answer(HttpContext http, JsonObject data)
    {
        var query = http.Request.Query;
        var action = (string?)query["action"];
        var account = StubServer.Account(data, query["username"]);
        var agent = http.Request.Headers.UserAgent.ToString();
        if (account?["blockUserAgents"]?.AsArray().Any(blocked => agent.Contains((string)blocked!, StringComparison.OrdinalIgnoreCase)) == true)
            return Results.Text("Forbidden", statusCode: 403);
        if (account?["limit"] is JsonObject limit && (string?)limit["action"] == action)
        {
            http.Response.Headers.RetryAfter = ((int?)limit["retryAfter"] ?? 60).ToString();
            return Results.Text("Too Many Requests", statusCode: 429);
        }

        var signedIn = account is not null && (string?)account["password"] == (string?)query["password"];
        var status = signedIn ? (string?)account!["status"] ?? "Active" : "";
        // A wrong login, or an account the panel refuses, gets the sign-in answer whatever it asked.
        if (action is null || !signedIn || Refused.Contains(status)) return Results.Json(SignIn(http, account!, signedIn, status));

        var id = (string?)query["vod_id"] ?? (string?)query["series_id"] ?? "";
        JsonNode? answer = action switch
        {
            "get_live_categories" => data["categories"]?["live"],
            "get_vod_categories" => data["categories"]?["movie"],
            "get_series_categories" => data["categories"]?["series"],
            "get_live_streams" => data["live"],
            "get_vod_streams" => data["movies"],
            "get_series" => data["series"],
            "get_vod_info" => data["vodInfo"]?[id] ?? new JsonObject { ["info"] = new JsonArray() },
            "get_series_info" => data["seriesInfo"]?[id] ?? new JsonObject { ["episodes"] = new JsonArray() },
            _ => null,
        };
        return Results.Json(answer?.DeepClone() ?? new JsonArray());
    }

    private static JsonObject SignIn(HttpContext http, JsonObject account, bool signedIn, string status)
    {
        if (!signedIn) return new JsonObject { ["user_info"] = new JsonObject { ["auth"] = 0 } };
        // The end date is counted from now, so the data says "in 3 days" rather than a date.
        var expires = (int?)account["expiresInDays"] is { } days
            ? DateTimeOffset.UtcNow.AddDays(days).ToUnixTimeSeconds().ToString() : "";
        // Every address this stand-in listens on is one of the server's addresses.
        var addresses = http.RequestServices.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses;
        return new JsonObject
        {
            ["user_info"] = new JsonObject
            {
                ["username"] = (string?)account["username"],
                ["auth"] = 1,
                ["status"] = status,
                ["exp_date"] = expires,
                ["max_connections"] = ((int?)account["maxConnections"] ?? 1).ToString(),
                ["active_cons"] = ((int?)account["activeConnections"] ?? 0).ToString(),
            },
            ["server_info"] = new JsonObject
            {
                ["url"] = http.Request.Host.Host,
                ["selbenor_addresses"] = new JsonArray([.. addresses.Select(address => JsonValue.Create(address))]),
            },
        };
    }
}
