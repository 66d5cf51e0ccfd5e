// Stand-in for the licence server. It always refuses: no code is ever valid here, Remote Pro is
// never included, and the device grant is always "none". It holds no key and makes no token.
namespace SelbeNor.Stubs;

internal static class LicenseStub
{
    public static void Map(WebApplication app)
    {
        foreach (var path in new[] { "/v1/activate", "/v1/check", "/v1/devices/remove", "/v1/devices/rename" })
            app.MapPost(path, () => Results.Json(
                new { error = "invalid_code", message = "This activation code is not valid." }, statusCode: 404));
        app.MapPost("/v1/remote/{call}", (string call) => Results.Json(
            new { error = "pro_required", message = "Remote Pro needs an active Pro licence." }, statusCode: 403));
        app.MapPost("/v1/presence", () => Results.Json(new { grant = "none" }));
    }
}
