/*
 * Turns content-management JSON into event, shop and video records. Each reader takes up to 120
 * object entries from the root "data" array through Items. Entries without an id or a non-empty
 * cleaned title are dropped. Other fields that fail validation become null, empty or default
 * values, so bad input never throws. Image fields go through Image and then AssetUrl. Store items
 * are then sorted by their Order.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PritaZo.Core;

public sealed record CmsStoreItem(
	string Id,
	string Title,
	long Price,
	string[] Categories,
	string? Image,
	string? ImageLarge,
	string? Description,
	string[] Tags,
	bool Hot,
	bool LimitedCount,
	bool LimitedTime,
	bool Limited,
	long? Discount,
	long? OriginPrice,
	int Order
);

public sealed record CmsVideo(
	string Id,
	string Title,
	string VideoId,
	string Thumbnail,
	string? Created
);

public static partial class SignalCmsProtocol
{
	public static string Origin => SiteLinks.CmsOrigin;

	/// <summary>
	/// An asset id must be in hyphenated 8-4-4-4-12 hex form; any other id produces no link.
	/// </summary>
	[GeneratedRegex("^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$", RegexOptions.CultureInvariant)]
	private static partial Regex AssetPattern();

	[GeneratedRegex("^#[0-9a-fA-F]{6}$", RegexOptions.CultureInvariant)]
	private static partial Regex ColorPattern();

	[GeneratedRegex("^[a-z0-9_-]{1,24}$", RegexOptions.CultureInvariant)]
	private static partial Regex CategoryPattern();

	[GeneratedRegex("^[A-Za-z0-9_-]{11}$", RegexOptions.CultureInvariant)]
	private static partial Regex VideoIdPattern();

	/// <summary>
	/// Only the start is anchored, so a value like "2024-05-01T10:00" matches and ReadVideos keeps
	/// its first ten characters.
	/// </summary>
	[GeneratedRegex("^[0-9]{4}-[0-9]{2}-[0-9]{2}", RegexOptions.CultureInvariant)]
	private static partial Regex DatePattern();

	/// <summary>
	/// The id is lowercased. GIF and WebP assets get the bare link. Every other type, including an
	/// unknown one, gets a resized WebP link at quality 82, for example
	/// "?width=960&amp;quality=82&amp;format=webp".
	/// </summary>
	public static string? AssetUrl(string? id, int width, string? type = null)
	{
		return id is null || !AssetPattern().IsMatch(id)
			? null
			: type is "image/gif" or "image/webp"
				? $"{Origin}/assets/{id.ToLowerInvariant()}"
				: $"{Origin}/assets/{id.ToLowerInvariant()}?width={width}&quality=82&format=webp";
	}

	/// <summary>
	/// An object main_image yields both its id and its type. Any other form is read as a bare id
	/// with no type, so AssetUrl resizes it.
	/// </summary>
	private static (string? Id, string? Type) Image(JsonElement item)
	{
		return item.TryGetProperty("main_image", out JsonElement image) && image.ValueKind == JsonValueKind.Object
			? (JsonHttp.Text(image, "id"), JsonHttp.Text(image, "type"))
			: (JsonHttp.Text(item, "main_image"), null);
	}

	public static IReadOnlyList<CmsEvent> ReadEvents(JsonElement root)
	{
		return Items(root)
			.Select(item =>
			{
				string? id = JsonHttp.Text(item, "id");
				string title = ServerAddress.CleanText(JsonHttp.Text(item, "title"), 60);
				var image = Image(item);
				string? color = JsonHttp.Text(item, "active_color");
				// Any status other than "progress" becomes "end". The colour is kept only in
				// "#rrggbb" form.
				return id is null || title.Length == 0
					? null
					: new CmsEvent(
						ServerAddress.CleanText(id, 64),
						title,
						JsonHttp.Text(item, "event_status") == "progress" ? "progress" : "end",
						color is not null && ColorPattern().IsMatch(color) ? color : null,
						AssetUrl(image.Id, 960, image.Type),
						AssetUrl(image.Id, 1920, image.Type)
					);
			})
			.OfType<CmsEvent>()
			.ToArray();
	}

	public static IReadOnlyList<CmsStoreItem> ReadStore(JsonElement root)
	{
		return Items(root)
			.Select((item, index) =>
			{
				string? id = JsonHttp.Text(item, "id");
				string title = ServerAddress.CleanText(JsonHttp.Text(item, "title"), 60);
				if (id is null || title.Length == 0)
				{
					return null;
				}
				var image = Image(item);
				string description = ServerAddress.CleanText(JsonHttp.Text(item, "description"), 200);
				return new CmsStoreItem(
					ServerAddress.CleanText(id, 64),
					title,
					Long(item, "price") ?? 0,
					Strings(item, "category").Where(value => CategoryPattern().IsMatch(value)).Distinct().Take(8).ToArray(),
					AssetUrl(image.Id, 960, image.Type),
					AssetUrl(image.Id, 1600, image.Type),
					description.Length > 0 ? description : null,
					Strings(item, "tags").Select(tag => ServerAddress.CleanText(tag, 20)).Where(tag => tag.Length > 0).Take(6).ToArray(),
					Flag(item, "hot"),
					Flag(item, "limited_count"),
					Flag(item, "limited_time"),
					Flag(item, "limited"),
					Long(item, "discount"),
					Long(item, "origin_price"),
					item.TryGetProperty("sort", out JsonElement sort) && sort.ValueKind == JsonValueKind.Number && sort.TryGetInt32(out int value) ? value : index
				);
			})
			.OfType<CmsStoreItem>()
			.OrderBy(item => item.Order)
			.ToArray();
	}

	public static IReadOnlyList<CmsVideo> ReadVideos(JsonElement root)
	{
		return Items(root)
			.Select(item =>
			{
				string? id = JsonHttp.Text(item, "id");
				string title = ServerAddress.CleanText(JsonHttp.Text(item, "title"), 80);
				// The id is trimmed before the exact 11-character check.
				string? video = JsonHttp.Text(item, "video_id")?.Trim();
				if (id is null || title.Length == 0 || video is null || !VideoIdPattern().IsMatch(video))
				{
					return null;
				}
				string? created = JsonHttp.Text(item, "created");
				return new CmsVideo(
					ServerAddress.CleanText(id, 64),
					title,
					video,
					$"https://i.ytimg.com/vi/{video}/hqdefault.jpg",
					created is not null && DatePattern().IsMatch(created) ? created[..10] : null
				);
			})
			.OfType<CmsVideo>()
			.ToArray();
	}

	private static IEnumerable<JsonElement> Items(JsonElement root)
	{
		// A root that is not an object, or a "data" value that is missing or not an array, gives
		// an empty sequence.
		return root.ValueKind != JsonValueKind.Object ||
			!root.TryGetProperty("data", out JsonElement data) ||
			data.ValueKind != JsonValueKind.Array
				? Array.Empty<JsonElement>()
				: data.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object).Take(120);
	}

	/// <summary>
	/// Array entries that are not strings are skipped. A single string is split on commas and each
	/// part is trimmed, so "a, b" gives "a" and "b".
	/// </summary>
	private static IEnumerable<string> Strings(JsonElement item, string name)
	{
		return !item.TryGetProperty(name, out JsonElement value)
			? []
			: value.ValueKind switch
			{
				JsonValueKind.Array => value.EnumerateArray().Where(entry => entry.ValueKind == JsonValueKind.String).Select(entry => entry.GetString()!),
				JsonValueKind.String => value.GetString()!.Split(',').Select(entry => entry.Trim()),
				_ => [],
			};
	}

	/// <summary>
	/// Only a JSON true counts, so "true" or 1 reads as false.
	/// </summary>
	private static bool Flag(JsonElement item, string name) =>
		item.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.True;

	/// <summary>
	/// Only whole numbers from 0 to 1,000,000,000 are accepted. Anything else is null, which
	/// ReadStore turns into a price of 0.
	/// </summary>
	private static long? Long(JsonElement item, string name)
	{
		return item.TryGetProperty(name, out JsonElement value) &&
			   value.ValueKind == JsonValueKind.Number &&
			   value.TryGetInt64(out long result) &&
			   result is >= 0 and <= 1_000_000_000
			? result
			: null;
	}
}
