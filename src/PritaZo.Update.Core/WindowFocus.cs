/*
 * Lets another process bring its window to the front, so a launcher that is signalled to show
 * itself may take the foreground from the process that signalled it (user32).
 */
using System.Runtime.InteropServices;

namespace PritaZo.Update;

public static class WindowFocus
{
    private const int AnyProcess = -1;

    public static void AllowAny() => AllowSetForegroundWindow(AnyProcess);

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);
}
