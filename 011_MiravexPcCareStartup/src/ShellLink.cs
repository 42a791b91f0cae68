using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Miravex.PcCare.Startup;

/// <summary>
/// Reads where a shortcut (.lnk) points, through the Shell's own ShellLink object, without
/// starting anything.
/// </summary>
internal static class ShellLink
{
    private static readonly Guid ShellLinkClassId = new("00021401-0000-0000-C000-000000000046");
    private const uint SlgpRawPath = 0x4;
    private const int StgmRead = 0;
    private const int MaxPath = 32768;

    /// <summary>
    /// The shortcut's target, environment variables expanded, and its arguments; (null, null)
    /// when the shortcut can't be read or points at no file (for example a Store app link).
    /// </summary>
    public static (string? Target, string? Arguments) Resolve(string lnkPath)
    {
        var type = Type.GetTypeFromCLSID(ShellLinkClassId, throwOnError: false);
        if (type is null)
        {
            return (null, null);
        }

        object? link = null;
        try
        {
            link = Activator.CreateInstance(type)!;
            ((IPersistFile)link).Load(lnkPath, StgmRead);

            var shell = (IShellLinkW)link;
            var path = new StringBuilder(MaxPath);
            // The raw path keeps environment variables as written, so they are expanded here
            // rather than resolved against another account's folders.
            shell.GetPath(path, path.Capacity, IntPtr.Zero, SlgpRawPath);
            var target = path.ToString();
            if (string.IsNullOrWhiteSpace(target))
            {
                return (null, null);
            }

            var arguments = new StringBuilder(MaxPath);
            shell.GetArguments(arguments, arguments.Capacity);
            return (Environment.ExpandEnvironmentVariables(target), arguments.ToString());
        }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or IOException or InvalidCastException)
        {
            return (null, null);
        }
        finally
        {
            if (link is not null) Marshal.FinalReleaseComObject(link);
        }
    }

    /// <summary>
    /// IShellLinkW in vtable order; only GetPath and GetArguments are called, but every slot
    /// before them must be declared.
    /// </summary>
    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maxChars, IntPtr findData, uint flags);
        void GetIDList(out IntPtr idList);
        void SetIDList(IntPtr idList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxChars);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int maxChars);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int maxChars);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
    }
}
