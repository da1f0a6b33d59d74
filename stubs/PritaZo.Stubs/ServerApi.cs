/*
 * Stand-in for the server API: live status with an ETag and 304 for a matching If-None-Match,
 * reconnect verdicts from the ticket table, and the account behind a bearer token, which DELETE
 * forgets for the rest of the run. Data: api-status.json, tickets.json, accounts.json.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PritaZo.Stubs;

internal static class ServerApi
{
    private static readonly ConcurrentDictionary<string, bool> Forgotten = new();

    public static void MapServerApi(this WebApplication app, string data)
    {
        app.MapGet("/v1/servers/{id}/status", (string id, HttpContext context) =>
        {
            if (StubData.Read(data, "api-status.json")[id]?.DeepClone() is not JsonObject status) return Results.NotFound();
            // The game server stand-in is this same app, so a status without an address names it.
            status["address"] ??= context.Request.Host.Value;
            var body = JsonSerializer.SerializeToUtf8Bytes(status);
            var etag = "\"" + Convert.ToHexString(SHA256.HashData(body))[..16] + "\"";
            if (context.Request.Headers.IfNoneMatch == etag) return Results.StatusCode(304);
            context.Response.Headers.ETag = etag;
            return Results.Bytes(body, "application/json");
        });
        app.MapPost("/v1/servers/{id}/reconnect", async (string id, HttpRequest request) =>
        {
            var ticket = (await JsonNode.ParseAsync(request.Body))?["ticket"]?.GetValue<string>() ?? "";
            var entry = StubData.Read(data, "tickets.json")[ticket];
            var verdict = entry?["verdict"]?.GetValue<string>() ?? "unknown";
            var answer = new JsonObject { ["verdict"] = verdict, ["cause"] = entry?["cause"]?.DeepClone() };
            if (verdict == "allowed")
            {
                answer["validUntil"] = DateTimeOffset.UtcNow.AddSeconds(entry!["validForSeconds"]?.GetValue<int>() ?? 300).ToString("O");
                answer["waitForOnline"] = entry["waitForOnline"]?.GetValue<bool>() ?? false;
            }
            return Results.Json(answer);
        });
        app.MapGet("/v1/servers/{id}/me", (string id, HttpRequest request) =>
            Account(data, request) is { } account ? Results.Json(account) : Results.Unauthorized());
        app.MapDelete("/v1/servers/{id}/me", (string id, HttpRequest request) =>
        {
            if (Account(data, request) is null) return Results.Unauthorized();
            Forgotten[Token(request)] = true;
            return Results.NoContent();
        });
    }

    private static string Token(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : "";
    }

    private static JsonObject? Account(string data, HttpRequest request)
    {
        var token = Token(request);
        if (Forgotten.ContainsKey(token) || StubData.Read(data, "accounts.json")[token]?.DeepClone() is not JsonObject account) return null;
        account["updatedAt"] = DateTimeOffset.UtcNow.ToString("O");
        return account;
    }
}
