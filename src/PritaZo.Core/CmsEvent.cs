/*
 * Defines the immutable record for one content event and its images.
 */
using System.Text.Encodings.Web;

namespace PritaZo.Core;

public sealed record CmsEvent(string Id, string Title, string Status, string Color, string Image, string ImageLarge);
