/*
 * Exception carrying a launcher error code alongside its message.
 */
namespace PritaZo.Core;

public sealed class LauncherException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
