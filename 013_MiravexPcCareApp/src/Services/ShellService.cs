using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Miravex.PcCare.Core.Logging;

namespace Miravex.PcCare.App.Services;

/// <summary>Opens things on the shell's behalf, and only ever safe things.</summary>
public sealed partial class ShellService : IShellService
{
    /// <summary>ASSOCF_IS_PROTOCOL: the query names a URI scheme, not a file extension.</summary>
    private const int AssocIsProtocol = 0x1000;

    /// <summary>ASSOCSTR_COMMAND: the command line registered for the scheme.</summary>
    private const int AssocStrCommand = 1;

    /// <summary>ASSOCSTR_PROGID: the ProgId registered for the scheme.</summary>
    private const int AssocStrProgId = 20;

    private readonly IAppLog log;

    public ShellService(IAppLog log) => this.log = log;

    /// <summary>
    ///     Opens a web address in the customer's browser. Only https://, http:// on localhost and mailto: are
    ///     allowed; anything else has no business being handed to the shell.
    /// </summary>
    /// <returns>Whether a browser was handed the address.</returns>
    public bool OpenUrl(Uri url)
    {
        // Plain http is let through only for loopback, so a local service can be opened while
        // anything leaving the machine must use https. Every other scheme, file: included, is
        // refused.
        bool allowed = url.Scheme == Uri.UriSchemeHttps || (url.Scheme == Uri.UriSchemeHttp && url.IsLoopback)
                                                        || url.Scheme == Uri.UriSchemeMailto;
        if (!allowed)
        {
            log.Warn($"Refused to open non-web URL {url}");
            return false;
        }

        // AbsoluteUri is the form handed over, so the shell gets the escaped, canonical text
        // rather than whatever the caller typed.
        return Start(url.AbsoluteUri);
    }

    /// <summary>
    ///     Opens File Explorer with the given file selected, or, if the file is gone, opens whatever folder
    ///     used to hold it.
    /// </summary>
    public bool RevealInExplorer(string filePath)
    {
        // A zero pidl is the signal that the path couldn't be resolved. That is taken as "the file
        // has gone" and handled by falling back to the folder.
        nint pidl = ILCreateFromPathW(filePath);
        if (pidl == nint.Zero)
        {
            // The file isn't there any more (quarantine cleanup, an antivirus restore elsewhere), so show
            // the folder it used to live in rather than failing silently.
            string? folder = Path.GetDirectoryName(filePath);
            // A bare file name or root path has no directory part. Then there is nothing to open
            // and the result is false.
            return folder is not null && OpenFolder(folder);
        }

        try
        {
            // With zero items and a null item array, the pidl itself is the item that gets
            // selected in its parent folder.
            int result = SHOpenFolderAndSelectItems(pidl, 0, nint.Zero, 0);
            if (result != 0)
            {
                // A failing HRESULT is logged in hex and reported as not opened. The finally block
                // still frees the pidl.
                log.Warn($"SHOpenFolderAndSelectItems failed: 0x{result:X8}");
                return false;
            }

            return true;
        }
        finally { ILFree(pidl); }
    }

    /// <summary>Opens Explorer on a folder, as long as the folder still exists.</summary>
    public bool OpenFolder(string folderPath)
        => Directory.Exists(folderPath) && Start(folderPath);

    /// <summary>True when there's an app registered to handle tel: links.</summary>
    public bool CanStartCall() => HasProtocolHandler("tel");

    /// <summary>Starts a call, if there's an app that starts calls.</summary>
    /// <returns>Whether a handler accepted the number.</returns>
    public bool StartCall(string phoneNumber)
    {
        // Only ASCII digits survive, so spaces, dashes, brackets and a leading + are all dropped.
        // For example "(555) 010-0199" becomes "5550100199".
        string digits = new(phoneNumber.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length == 10)
        {
            digits = "1" + digits; // make sure a US service desk number has its country code
        }

        // After the 10-digit case has been padded, 11 to 15 digits is the accepted range. Anything
        // shorter, such as a 7-digit local number, or longer is refused. So is a PC with no tel:
        // handler.
        if (digits.Length is < 11 or > 15 || !HasProtocolHandler("tel"))
        {
            return false;
        }

        // Always handed over in the +<digits> form tel: expects, whatever the support config contained.
        return Start("tel:+" + digits);
    }

    /// <summary>
    ///     True when Windows has something registered for this scheme: a ProgId other than "Undecided", or
    ///     failing that a command line to run.
    /// </summary>
    internal static bool HasProtocolHandler(string scheme)
    {
        // A 512-char buffer is assumed to be enough for a ProgId or a command line.
        char[] buffer = new char[512];
        uint length = (uint)buffer.Length;
        int hr = AssocQueryStringW(AssocIsProtocol, AssocStrProgId,
                                   scheme, null, buffer, ref length);
        // Only a successful ProgId lookup is inspected. Any failure falls through to the
        // command-line lookup below.
        if (hr == 0)
        {
            // outLength counts its own terminator, so strip it off before checking whether it's blank.
            string progId = new string(buffer, 0, (int)Math.Max(0, Math.Min(length, buffer.Length) - 1));
            // Windows answers with the literal string "Undecided" when nothing's in the frame for a scheme,
            // which isn't a handler - treating it as one just sends a PC with no dialler into StartCall for
            // a launch that can't work.
            if (progId.Length > 0 && !progId.Equals("Undecided", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // The length has to be reset, because the first call overwrote it with the size it
        // reported.
        length = (uint)buffer.Length;
        // A length of 1 would be the terminator alone, meaning an empty command, so that does not
        // count as a handler.
        return AssocQueryStringW(AssocIsProtocol, AssocStrCommand,
                                 scheme, null, buffer, ref length) == 0 && length > 1;
    }

    /// <summary>Opens the Startup apps settings pane (Windows 11).</summary>
    public bool OpenStartupSettings()
        => Start("ms-settings:startupapps");

    /// <summary>Opens the Notifications settings pane.</summary>
    public bool OpenNotificationSettings()
        => Start("ms-settings:notifications");

    /// <summary>Opens Windows Security.</summary>
    public bool OpenWindowsSecurity()
        => Start("ms-settings:windowsdefender");

    /// <summary>Opens a Windows settings page, but only one on the fixed list.</summary>
    public bool OpenSettingsPage(string page)
    {
        // The page is only ever started when it appears verbatim on the fixed list. Nothing from
        // the caller reaches the shell otherwise.
        if (!WindowsSettingsPages.All.Contains(page))
        {
            log.Warn($"Refused to open an unknown settings page {page}");
            return false;
        }

        return Start(page);
    }

    /// <summary>
    ///     Starts a program by path with no shell. Only existing .exe files are accepted.
    /// </summary>
    public bool StartProgram(string programPath, string? argument = null)
    {
        // The path has to exist and end in .exe. Any other file type is never run, even if it has
        // an association.
        if (!File.Exists(programPath) || !programPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            // With no shell involved, the path runs as a program and is never resolved through
            // file associations.
            var info = new ProcessStartInfo(programPath) { UseShellExecute = false };
            if (!string.IsNullOrEmpty(argument))
            {
                // Added as a single argument so quoting is handled by the runtime.
                info.ArgumentList.Add(argument);
            }

            using Process? _ = Process.Start(info);
            // Success only means the process was launched. Whether the program then stays running
            // isn't tracked.
            return true;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            log.Warn($"Couldn't start {Path.GetFileName(programPath)}: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// This is the shared shell launch. It reports failure as false plus a warning instead of
    /// throwing, so callers can fall back.
    /// </summary>
    private bool Start(string target)
    {
        try
        {
            // UseShellExecute is what makes bare URLs and URI schemes (http, tel, ms-settings) open the
            // right thing instead of trying to run them as if they were files.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            return true;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            log.Warn($"Couldn't open {target}: {e.Message}");
            return false;
        }
    }

    [LibraryImport("shell32.dll")]
    private static partial nint ILCreateFromPathW(
        [MarshalAs(UnmanagedType.LPWStr)] string path);

    [LibraryImport("shell32.dll")]
    private static partial int SHOpenFolderAndSelectItems(
        nint pidlFolder, uint cidl, nint apidl, uint flags);

    [LibraryImport("shell32.dll", EntryPoint = "ILFree")]
    private static partial void ILFree(nint pidl);

    [LibraryImport("shlwapi.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int AssocQueryStringW(
        int flags, int str, string assoc, string? extra, char[] outBuffer, ref uint outLength);
}
