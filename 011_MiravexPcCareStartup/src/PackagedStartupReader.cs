/*
 * Builds the list of packaged-app startup tasks by joining three sources: installed packages under
 * the current user's AppModel repository, task records holding a State value under SystemAppData,
 * and each package's AppxManifest. Read scans packages and records first, then groups records by
 * family, parses each family's manifest once and keeps only tasks that manifest declares. Display
 * and publisher names go through Resolve, which turns ms-resource references into text with
 * SHLoadIndirectString and returns null so callers fall back. Each task's State is read again
 * through the IPackagedStartupStore the caller passes, not taken from the record scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Xml;
using Microsoft.Win32;

namespace Miravex.PcCare.Startup;

/// <summary>
/// The Settings → Apps → Startup list of packaged (Store/MSIX) apps with startup tasks.
/// Their AppxManifest names the executable that serves the task.
/// <para>Only <c>SystemAppData</c> records carrying a <c>State</c> value are read, and only
/// tasks that the app's manifest declares are listed.</para>
/// </summary>
public static partial class PackagedStartupReader
{
    private const string PackagesKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";
    private const string WindowsPublisherId = "cw5n1h2txyewy";

    /// <summary>Resolves a manifest <c>ms-resource:</c> reference to its text.</summary>
    [LibraryImport("shlwapi.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int SHLoadIndirectString(
        string source, [Out] char[] buffer, uint bufferLength, IntPtr reserved);

    /// <summary>
    /// Problems are appended to the caller's list rather than thrown; only a registry scan failing
    /// with one of the caught exception kinds ends the run early, returning an empty list.
    /// </summary>
    public static List<PackagedStartupTask> Read(IPackagedStartupStore store, List<string> problems)
    {
        var tasks = new List<PackagedStartupTask>();
        Dictionary<string, (string FullName, string RootFolder)> packages;
        List<(string Family, string TaskId)> records;
        // Both scans share one try, so if either fails nothing is listed rather than a partial
        // result.
        try
        {
            packages = ReadPackages();
            records = ReadRecords();
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            problems.Add("Couldn't read Microsoft Store apps' startup settings: " + ex.Message);
            return tasks;
        }

        var unreadable = 0;
        // Grouping case-insensitively means each manifest is parsed once however many tasks its
        // family has; the package lookup below is case-insensitive too.
        foreach (var group in records.GroupBy(r => r.Family, StringComparer.OrdinalIgnoreCase))
        {
            if (!packages.TryGetValue(group.Key, out var package))
            {
                // Left over from an uninstalled app.
                continue;
            }
            Manifest? manifest;
            try
            {
                manifest = Manifest.Load(Path.Combine(package.RootFolder, "AppxManifest.xml"));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException)
            {
                // Unreadable or malformed manifests are only counted here; a single summary
                // problem is added after the loop.
                unreadable++;
                continue;
            }
            // Load returns null when AppxManifest.xml does not exist, and such packages are
            // skipped without adding a problem.
            if (manifest == null)
            {
                continue;
            }

            foreach (var record in group)
            {
                // Task ids match case-insensitively because the manifest's task dictionary is
                // built with OrdinalIgnoreCase.
                if (!manifest.StartupTasks.TryGetValue(record.TaskId, out var declaration))
                {
                    continue;
                }
                // Each Resolve returns null for a blank or unresolvable value, so the chain ends
                // at the manifest's Identity Name, which is an empty string when the manifest has
                // no Identity element.
                var displayName = Resolve(package.FullName, declaration.DisplayName)
                                  ?? Resolve(package.FullName, manifest.DisplayName)
                                  ?? manifest.Name;
                var publisher = Resolve(package.FullName, manifest.PublisherDisplayName);
                // Forward slashes are converted before joining, e.g. "app/Tray.exe" under root R
                // becomes R\app\Tray.exe.
                var executable = declaration.Executable == null
                    ? null
                    : Path.Combine(package.RootFolder, declaration.Executable.Replace('/', '\\'));
                // This can be null even though ReadRecords saw an int State, for instance when the
                // store cannot read the key.
                var state = store.ReadState(group.Key, record.TaskId);
                // The component flag is set when the family name ends with an underscore followed
                // by WindowsPublisherId, compared case-insensitively.
                tasks.Add(new PackagedStartupTask(
                    group.Key, record.TaskId, displayName, publisher, executable,
                    state, group.Key.EndsWith("_" + WindowsPublisherId, StringComparison.OrdinalIgnoreCase)));
            }
        }

        if (unreadable > 0)
        {
            problems.Add($"Couldn't read the details of {unreadable} Microsoft Store app(s), so their startup settings aren't listed. Windows settings shows them.");
        }
        return tasks;
    }

    /// <summary>Family name → (package full name, install folder).</summary>
    private static Dictionary<string, (string FullName, string RootFolder)> ReadPackages()
    {
        var result = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
        using var packages = Registry.CurrentUser.OpenSubKey(PackagesKey);
        if (packages == null)
        {
            return result;
        }
        foreach (var fullName in packages.GetSubKeyNames())
        {
            var bits = fullName.Split('_');
            if (bits.Length != 5 || bits[3].Length > 0)
            {
                continue;
            }
            using var package = packages.OpenSubKey(fullName);
            if (package?.GetValue("PackageRootFolder") is string root && root.Length > 0)
            {
                // When several full names map to one family, the one enumerated last overwrites
                // earlier ones.
                result[bits[0] + "_" + bits[4]] = (fullName, root);
            }
        }
        return result;
    }

    /// <summary>Every record with a State, as (package family name, task id).</summary>
    private static List<(string Family, string TaskId)> ReadRecords()
    {
        var records = new List<(string, string)>();
        using var appData = Registry.CurrentUser.OpenSubKey(RegistryPackagedStartupStore.SystemAppDataKey);
        if (appData == null)
        {
            return records;
        }
        foreach (var family in appData.GetSubKeyNames())
        {
            using var taskKeys = appData.OpenSubKey(family);
            if (taskKeys == null)
            {
                continue;
            }
            foreach (var taskId in taskKeys.GetSubKeyNames())
            {
                using var fields = taskKeys.OpenSubKey(taskId);
                // Only a DWORD State reads back as int; a missing value or any other value kind
                // leaves that task out.
                if (fields?.GetValue("State") is int)
                {
                    records.Add((family, taskId));
                }
            }
        }
        return records;
    }

    /// <returns>The resolved text; null when it can't be resolved, which the caller handles
    /// with the next fallback.</returns>
    private static string? Resolve(string fullName, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        if (!value.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase))
        {
            return value;
        }
        // References rebuilt below use only the Name field of the full name, not the family name
        // with its publisher id.
        var family = fullName.Split('_')[0];
        var tail = value["ms-resource:".Length..];
        // A reference that already names its package is tried as written; otherwise under
        // /resources/, then directly under the package, then as written.
        var candidates = tail.StartsWith("//", StringComparison.Ordinal)
            ? new[] { $"@{{{fullName}?{value}}}" }
            : new[]
            {
                $"@{{{fullName}?ms-resource://{family}/resources/{tail}}}",
                $"@{{{fullName}?ms-resource://{family}/{tail}}}",
                $"@{{{fullName}?{value}}}",
            };
        // SHLoadIndirectString's return code decides success; any non-zero HRESULT moves on to the
        // next candidate, and the buffer is reused between tries.
        var buffer = new char[512];
        foreach (var candidate in candidates)
        {
            if (SHLoadIndirectString(candidate, buffer, (uint)buffer.Length, IntPtr.Zero) != 0)
            {
                continue;
            }
            // The text ends at the first NUL; if the buffer holds none, all 512 characters are
            // taken.
            var resolved = new string(buffer, 0, Array.IndexOf(buffer, '\0') is var nul && nul >= 0 ? nul : buffer.Length);
            // An empty result or one still starting with ms-resource: counts as unresolved, so the
            // next candidate is tried.
            if (resolved.Length > 0 && !resolved.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase))
            {
                return resolved;
            }
        }
        return null;
    }

    private sealed record StartupTaskInfo(string? DisplayName, string? Executable);

    /// <summary>The fields this tool uses, read from an AppxManifest.</summary>
    private sealed record Manifest(
        string Name,
        string? DisplayName,
        string? PublisherDisplayName,
        Dictionary<string, StartupTaskInfo> StartupTasks)
    {
        public static Manifest? Load(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            // DTD processing is prohibited and no resolver is set, so loading fetches no external
            // entities or documents.
            var document = new XmlDocument { XmlResolver = null };
            using (var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                document.Load(reader);
            }
            // Every lookup below matches on LocalName alone, so namespace prefixes and URIs in the
            // manifest make no difference.
            var nodes = document.GetElementsByTagName("*").Cast<XmlElement>().ToList();

            // Returns the trimmed text of the first element with this local name whose parent is a
            // Properties element, or null when there is none.
            string? Property(string localName)
                => nodes.FirstOrDefault(e => e.LocalName == localName && e.ParentNode is XmlElement { LocalName: "Properties" })
                    ?.InnerText.Trim();

            var identity = nodes.FirstOrDefault(e => e.LocalName == "Identity");
            var tasks = new Dictionary<string, StartupTaskInfo>(StringComparer.OrdinalIgnoreCase);
            // Category is compared case-insensitively; an extension repeating an earlier TaskId
            // overwrites that entry.
            foreach (var extension in nodes.Where(e => e.LocalName == "Extension"
                         && string.Equals(e.GetAttribute("Category"), "windows.startupTask", StringComparison.OrdinalIgnoreCase)))
            {
                // Only direct child elements of the extension are searched for StartupTask.
                var taskNode = extension.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "StartupTask");
                var taskId = taskNode?.GetAttribute("TaskId");
                if (string.IsNullOrEmpty(taskId))
                {
                    continue;
                }
                var executable = extension.GetAttribute("Executable");
                if (string.IsNullOrEmpty(executable))
                {
                    // Otherwise the task runs the executable of the application that holds it.
                    executable = (extension.ParentNode?.ParentNode as XmlElement)?.GetAttribute("Executable");
                }
                // taskNode cannot be null here, since a non-empty TaskId was just read from it.
                var display = taskNode!.GetAttribute("DisplayName");
                tasks[taskId] = new StartupTaskInfo(
                    string.IsNullOrEmpty(display) ? null : display,
                    string.IsNullOrEmpty(executable) ? null : executable);
            }
            return new Manifest(identity?.GetAttribute("Name") ?? "", Property("DisplayName"), Property("PublisherDisplayName"), tasks);
        }
    }
}
