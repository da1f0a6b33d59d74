/*
 * Reads the stand-ins' data files as JSON nodes, fresh on every call.
 */
using System.Text.Json.Nodes;

namespace PritaZo.Stubs;

internal static class StubData
{
    public static JsonObject Read(string folder, string file) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(folder, file)))?.AsObject() ?? [];
}
