/*
 * Stand-in for the FiveM game server (a game's server, not rebuilt): serves info.json from the
 * configured server vars and dynamic.json with the player count of data/game-server.json.
 */
using System.Text.Json.Nodes;

namespace PritaZo.Stubs;

internal static class GameServer
{
    public static void MapGameServer(this WebApplication app, string data)
    {
        app.MapGet("/info.json", () =>
        {
            var server = StubData.Read(data, "game-server.json");
            return Results.Json(new JsonObject
            {
                ["vars"] = server["vars"]?.DeepClone(),
                ["resources"] = server["resources"]?.DeepClone() ?? new JsonArray()
            });
        });
        app.MapGet("/dynamic.json", () =>
        {
            var server = StubData.Read(data, "game-server.json");
            var players = server["players"]?.AsArray() ?? [];
            return Results.Json(new JsonObject
            {
                ["hostname"] = server["vars"]?["sv_projectDesc"]?.DeepClone(),
                ["clients"] = players.Count,
                // FiveM writes the maximum as a string.
                ["sv_maxclients"] = server["vars"]?["sv_maxClients"]?.ToString()
            });
        });
    }
}
