/*
 * Defines the immutable record for one content event and its images.
 */
namespace PritaZo.Core;

public sealed record CmsEvent(string Id, string Title, string Status, string Color, string Image, string ImageLarge);
