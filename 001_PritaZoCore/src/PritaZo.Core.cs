using System;
using System.Linq;

namespace PritaZo.Core;
public sealed record ServerAddress(Uri Origin, string ConnectTarget)
{
  public static ServerAddress Parse(string input)
  {
    if (string.IsNullOrWhiteSpace(input)) throw new LauncherException("INVALID_ADDRESS", "서버 주소를 입력해 주세요.");
    input = input.Trim();
    if (input.Length < 3 || input.Length > 300 || input.Any(char.IsWhiteSpace) || input.Any(character => character is '"' or '\\' or '@' or '?' or '#' or '\'')) throw new LauncherException("INVALID_ADDRESS", "서버 주소는 IP:포트 또는 HTTP(S) 접속 주소로 입력해 주세요.");
    bool hasScheme = input.Contains("://", StringComparison.Ordinal);
    if (!Uri.TryCreate(hasScheme ? input : "http://" + input, UriKind.Absolute, out Uri? origin) || origin.Scheme is not ("http" or "https") || origin.AbsolutePath != "/" || origin.UserInfo.Length > 0 || origin.Query.Length > 0 || origin.Fragment.Length > 0 || origin.Port is < 1 or > 65535 || origin.HostNameType == UriHostNameType.Unknown) throw new LauncherException("INVALID_ADDRESS", "서버 주소에 올바른 호스트와 포트를 입력해 주세요.");
    // IdnHost is the ASCII form, so internationalized names are checked here as letters, digits,
    // dots and hyphens, at most 253 characters.
    if (origin.HostNameType == UriHostNameType.Dns && !System.Text.RegularExpressions.Regex.IsMatch(origin.IdnHost, "^[a-zA-Z0-9](?:[a-zA-Z0-9.-]{0,251}[a-zA-Z0-9])?$")) throw new LauncherException("INVALID_ADDRESS", "서버 호스트 이름이 올바르지 않습니다.");
    if (!hasScheme && origin.IsDefaultPort && !HasExplicitPort(input)) origin = new UriBuilder(origin) { Port = 30120 }.Uri;
    // Keeps only scheme, host and port with a trailing "/", so Resource resolves "info.json" at
    // the root.
    Uri normalized = new(origin.GetLeftPart(UriPartial.Authority) + "/");
    string target = normalized.Scheme == "https" ? normalized.AbsoluteUri : normalized.Host + ":" + normalized.Port;
    return new(normalized, target);
  }

  /// <summary>
  /// Bracketed hosts need "]:" to count as having a port; otherwise exactly one colon is required,
  /// so bare multi-colon input counts as portless.
  /// </summary>
  private static bool HasExplicitPort(string input) => input.StartsWith('[') ? input.Contains("]:", StringComparison.Ordinal) : input.Count(character => character == ':') == 1;

  public Uri Resource(string resource) => resource is "info.json" or "dynamic.json" ? new Uri(Origin, resource) : throw new ArgumentException("Unsupported server resource.", nameof(resource));
  public string ProtocolUri(string scheme) => scheme is "fivem" or "cfx" ? scheme + "://connect/" + ConnectTarget : throw new ArgumentException("Unsupported client protocol.");
  /// <summary>
  /// Only https targets are wrapped in double quotes.
  /// </summary>
  public string ConsoleCommand => "connect " + (Origin.Scheme == "https" ? "\"" + ConnectTarget + "\"" : ConnectTarget);
  public static string CleanText(string? value, int maximumLength = 240)
  {
    if (string.IsNullOrEmpty(value)) return "";
    // Strips caret-digit and tilde-wrapped tokens, e.g. "^1Hi ~r~there" becomes "Hi there".
    value = System.Text.RegularExpressions.Regex.Replace(value, @"\^[0-9]|~[a-zA-Z0-9_]+~", "");
    value = new string([.. value.Where(character => !char.IsControl(character) || character is '\t' or '\n')]).Trim();
    return value.Length <= maximumLength ? value : value[..maximumLength];
  }
  public static void ValidateServer(ServerDefinition? server)
  {
    if (server == null || string.IsNullOrEmpty(server.Id) || !System.Text.RegularExpressions.Regex.IsMatch(server.Id, "^[a-zA-Z0-9-]{1,64}$") || string.IsNullOrWhiteSpace(server.Name) || server.Name.Length > 80 || server.Name.Any(char.IsControl)) throw new LauncherException("INVALID_SERVER", "서버 이름은 1~80자로 입력해 주세요.");
    // Called only for its exception on a bad address.
    Parse(server.Address);
  }
}
