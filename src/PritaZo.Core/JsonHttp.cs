/*
 * Shared JSON helpers: one serializer configuration for every message and stored record, tolerant
 * property readers that return null for any shape they do not accept, and a size-limited reader
 * that parses an HTTP response body.
 */
using System.Globalization;
using System.Text.Json;

namespace PritaZo.Core;

public static class JsonHttp
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web);

    public static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// A FiveM server writes some numbers as strings, so a string holding an integer counts too.
    /// </summary>
    public static int? Number(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value)) return null;
        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt32(out var number) => number,
            JsonValueKind.String when int.TryParse(value.GetString(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number) => number,
            _ => null
        };
    }

    /// <summary>
    /// Reads at most maximumBytes of the body, throwing LauncherException past that; a body cut off
    /// mid-read throws HttpRequestException and bad JSON throws JsonException.
    /// </summary>
    public static async Task<JsonDocument> ReadAsync(HttpResponseMessage response, int maximumBytes, CancellationToken cancellationToken)
    {
        if (response.Content.Headers.ContentLength > maximumBytes) throw TooLarge();
        using var body = new MemoryStream();
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var buffer = new byte[16 * 1024];
            int read;
            while ((read = await stream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                if (body.Length + read > maximumBytes) throw TooLarge();
                body.Write(buffer, 0, read);
            }
        }
        catch (IOException exception)
        {
            throw new HttpRequestException("서버 응답을 끝까지 받지 못했습니다.", exception);
        }
        return JsonDocument.Parse(body.ToArray());
    }

    private static LauncherException TooLarge() => new("RESPONSE_TOO_LARGE", "서버 응답이 허용된 크기를 넘었습니다.");
}
