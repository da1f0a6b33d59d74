/*
 * Creates a .lnk file through the shell link COM object. It sets the target, working directory,
 * description and icon index 0 through IShellLinkW, then saves the link through IPersistFile at
 * the full form of path.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace PritaZo.Update;

internal static partial class ShellShortcut
{
    public static void Create(string path, string target, string workingDirectory, string description, string icon)
    {
        var link = (IShellLinkW)new ShellLink();
        try
        {
            link.SetPath(target);
            link.SetWorkingDirectory(workingDirectory);
            link.SetDescription(description);
            link.SetIconLocation(icon, 0);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(Path.GetFullPath(path), true);
        }
        finally
        {
            // Releases the COM wrapper even when a setter or Save throws, so the object is not
            // kept alive until finalization.
            Marshal.FinalReleaseComObject(link);
        }
    }

    /// <summary>
    /// COM calls go by slot position, so the members must stay in the interface's declared order,
    /// unused getters included; removing or reordering one would call the wrong method.
    /// </summary>
    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int capacity, nint findData, uint flags);
        void GetIDList(out nint itemIdList);
        void SetIDList(nint itemIdList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder description, int capacity);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string description);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder directory, int capacity);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int capacity);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCommand);
        void SetShowCmd(int showCommand);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int capacity, out int iconIndex);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int iconIndex);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(nint window, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
    }
}
