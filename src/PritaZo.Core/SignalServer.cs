/*
 * The one server this launcher serves and the API that describes it. The API base comes from the
 * PRITAZO_API_BASE environment setting when present, so a run can point it at this machine's
 * stand-in. The connect address starts from a placeholder and is switched by the API's status or
 * by the saved settings.
 */
namespace PritaZo.Core;

public static class SignalServer
{
    public const string ApiServerId = "signal";

    public static Uri ApiBase { get; } = new((Environment.GetEnvironmentVariable("PRITAZO_API_BASE") ?? "https://api.portal.example").TrimEnd('/') + "/");

    private static ServerDefinition _definition = new(ApiServerId, "시그널", "play.portal.example:30120");

    public static ServerDefinition Definition => Volatile.Read(ref _definition);

    public static bool IsApiAddress(string? address)
    {
        if (address is null) return false;
        try
        {
            ServerAddress.Parse(address);
            return true;
        }
        catch (LauncherException)
        {
            return false;
        }
    }

    /// <summary>
    /// Switches Definition to an accepted address; true only when the address changed.
    /// </summary>
    public static bool UseApiAddress(string address)
    {
        if (!IsApiAddress(address)) return false;
        var current = Definition;
        if (current.Address == address) return false;
        return Interlocked.CompareExchange(ref _definition, current with { Address = address }, current) == current;
    }
}
