/*
 * Immutable request naming target server, launch mode and message.
 */
namespace PritaZo.Core;

public sealed record LaunchDispatch(string ServerName, string Mode, string Message);
