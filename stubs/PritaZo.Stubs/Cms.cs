/*
 * Stand-in for the CMS: GET items/{collection} from data/cms.json, honouring
 * filter[status][_eq], sort (a leading minus sorts descending) and limit, answered as {"data": [...]}.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PritaZo.Stubs;

internal static class Cms
{
    public static void MapCms(this WebApplication app, string data)
    {
        app.MapGet("/items/{collection}", (string collection, HttpRequest request) =>
        {
            if (StubData.Read(data, "cms.json")[collection] is not JsonArray items) return Results.NotFound();
            IEnumerable<JsonNode?> rows = items;
            if (request.Query["filter[status][_eq]"].ToString() is { Length: > 0 } status)
                rows = rows.Where(row => row?["status"]?.ToString() == status);
            if (request.Query["sort"].ToString() is { Length: > 0 } sort)
            {
                var field = sort.TrimStart('-');
                var ordered = rows.Order(Comparer<JsonNode?>.Create((left, right) => Compare(left?[field], right?[field])));
                rows = sort.StartsWith('-') ? ordered.Reverse() : ordered;
            }
            if (int.TryParse(request.Query["limit"], out var limit) && limit >= 0) rows = rows.Take(limit);
            return Results.Json(new JsonObject { ["data"] = new JsonArray([.. rows.Select(row => row?.DeepClone())]) });
        });
    }

    private static int Compare(JsonNode? left, JsonNode? right) =>
        left?.GetValueKind() == JsonValueKind.Number && right?.GetValueKind() == JsonValueKind.Number
            ? left.GetValue<double>().CompareTo(right.GetValue<double>())
            : string.CompareOrdinal(left?.ToString(), right?.ToString());
}
