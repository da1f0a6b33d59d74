/*
 * The Windows shell link COM class that ShellShortcut creates and drives through IShellLinkW.
 */
using System.Runtime.InteropServices;

namespace PritaZo.Update;

internal static partial class ShellShortcut
{
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink;
}
