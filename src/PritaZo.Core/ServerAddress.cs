/*
 * Turns a typed server address into an HTTP(S) origin plus the string the game client connects to.
 * It rejects credentials, paths, queries, fragments and stray characters, and fills in port 30120
 * for a bare host. The origin then builds the allowed resource URLs, the protocol link and the
 * console command, while CleanText and ValidateServer check server text and server entries.
 */
using System.Text.RegularExpressions;

namespace PritaZo.Core;

/// <summary>
/// Normalised server address:
/// Origin = http://host:port/ (trailing slash included)
/// ConnectTarget = host:port (default port when none was written), or the full URL for HTTPS
/// </summary>
public sealed record ServerAddress(Uri Origin, string ConnectTarget)
{
    /// <summary>Parses a host[:port] address or an HTTP(S) URL.</summary>
    public static ServerAddress Parse(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) throw new LauncherException("INVALID_ADDRESS", "서버 주소를 입력해 주세요.");
        input = input.Trim();
        // Rejected up front: lengths outside 3 to 300, any whitespace, quotes, and the characters
        // that would start user info, a query, a fragment or a backslash path.
        if (input.Length is < 3 or > 300 ||
            input.Any(char.IsWhiteSpace) ||
            input.Any(character => character is '"' or '\'' or '@' or '?' or '#' or '\\'))
        {
            throw new LauncherException("INVALID_ADDRESS", "서버 주소는 IP:포트 또는 HTTP(S) 접속 주소로 입력해 주세요.");
        }
        var hasScheme = input.Contains("://", StringComparison.Ordinal);

        if (!Uri.TryCreate(hasScheme ? input : "http://" + input, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https") ||
            uri.AbsolutePath != "/" ||
            uri.UserInfo.Length > 0 ||
            uri.Query.Length > 0 ||
            uri.Fragment.Length > 0 ||
            uri.Port is < 1 or > 65535 ||
            uri.HostNameType == UriHostNameType.Unknown)
        {
            throw new LauncherException("INVALID_ADDRESS", "서버 주소에 올바른 호스트와 포트를 입력해 주세요.");
        }

        // DNS names must start and end with a letter or digit, with at most 253 characters from
        // letters, digits, dots and hyphens; IdnHost converts an internationalised name to ASCII
        // first.
        if (uri.HostNameType == UriHostNameType.Dns &&
            !Regex.IsMatch(uri.IdnHost, "^[a-zA-Z0-9](?:[a-zA-Z0-9.-]{0,251}[a-zA-Z0-9])?$"))
        {
            throw new LauncherException("INVALID_ADDRESS", "서버 호스트 이름이 올바르지 않습니다.");
        }

        // Default port (30120) is written down when the address did not include one.
        if (!hasScheme && uri.IsDefaultPort && !HasExplicitPort(input))
        {
            // IsDefaultPort cannot tell a typed ':80' from no port at all, so HasExplicitPort
            // decides: 'host:80' keeps 80, while 'host' becomes host:30120.
            uri = new UriBuilder(uri) { Port = 30120 }.Uri;
        }

        var origin = new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
        var connectTarget = origin.Scheme == "https" ? origin.AbsoluteUri : $"{origin.Host}:{origin.Port}";
        return new ServerAddress(origin, connectTarget);
    }

    /// <summary>
    /// A bracketed IPv6 address has a port only after ']:'; otherwise exactly one colon means
    /// host:port, and several colons mean an unbracketed IPv6 address without one.
    /// </summary>
    private static bool HasExplicitPort(string input) =>
        input.StartsWith('[')
            ? input.Contains("]:", StringComparison.Ordinal)
            : input.Count(character => character == ':') == 1;

    /// <summary>info.json, dynamic.json (resource name). All targets belong to the same server.</summary>
    public Uri Resource(string resource)
    {
        if (resource is not ("info.json" or "dynamic.json"))
            throw new ArgumentException("Unsupported server resource.", nameof(resource));
        // The trailing slash on Origin makes the resource name append to the path instead of
        // replacing its last segment.
        return new Uri(Origin, resource);
    }

    /// <summary>fivem://connect/host:port or cfx:// — FiveM's own connection lines look exactly like this.</summary>
    public string ProtocolUri(string scheme)
    {
        if (scheme is not ("fivem" or "cfx")) throw new ArgumentException("Unsupported client protocol.");
        return $"{scheme}://connect/{ConnectTarget}";
    }

    /// <summary>FiveM console command: connect "http://host:port/" (quotes only needed for HTTPS).</summary>
    public string ConsoleCommand =>
        "connect " + (Origin.Scheme == "https" ? $"\"{ConnectTarget}\"" : ConnectTarget);

    /// <summary>Server-side text removes the FiveM/CitizenFX colour codes; control characters other than tab and newline are dropped.</summary>
    public static string CleanText(string? value, int maximumLength = 240)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // Removes ^0 to ^9 colour codes and ~word~ tokens, then drops control characters except
        // tab and newline.
        value = Regex.Replace(value, @"\^[0-9]|~[a-zA-Z0-9_]+~", "");
        value = new string([.. value.Where(character => !char.IsControl(character) || character is '\t' or '\n')]).Trim();
        // Trimming comes before the cut, so up to maximumLength characters of content are kept.
        return value.Length <= maximumLength ? value : value[..maximumLength];
    }

    public static void ValidateServer(ServerDefinition? server)
    {
        // Every failure here shares one message, even a bad id; the address is then checked by
        // Parse, which throws its own errors.
        if (server is null || string.IsNullOrEmpty(server.Id) ||
            !Regex.IsMatch(server.Id, "^[a-zA-Z0-9-]{1,64}$") ||
            string.IsNullOrWhiteSpace(server.Name) || server.Name.Length > 80 ||
            server.Name.Any(char.IsControl))
        {
            throw new LauncherException("INVALID_SERVER", "서버 이름은 1~80자로 입력해 주세요.");
        }
        Parse(server.Address);
    }
}
