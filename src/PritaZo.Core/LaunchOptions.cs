/// <summary>
/// Holds a process-wide, nullable argument array in one static field.
/// </summary>
internal sealed class LaunchOptions
{
    internal static string[]? Arguments;
}
