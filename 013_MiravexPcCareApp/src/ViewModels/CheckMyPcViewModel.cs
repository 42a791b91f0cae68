using System.Linq;
using System.Windows;
using System.Windows.Input;
using Miravex.PcCare.App.Mvvm;
using Miravex.PcCare.App.Services;
using Miravex.PcCare.App.Views;
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Core.Formatting;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Diagnostics.Inventory;

namespace Miravex.PcCare.App.ViewModels;

/// <summary>One numbered step of a sequence, with where it stands.</summary>
public sealed record StepItem(int Number, string Name, StepState State, int Total)
{
    public bool IsCurrent => State == StepState.Current;

    public bool IsDone => State == StepState.Done;

    /// <summary>The whole step, as a screen reader should announce it.</summary>
    public string AccessibleName => $"Step {Number} of {Total}, {Name}" + State switch
    {
        StepState.Done => ", done",
        StepState.Current => ", current",
        _ => "",
    };
}

/// <summary>One row of an inventory list, already in display form.</summary>
public sealed record InventoryRow(string Label, string Value)
{
    /// <summary>The whole row, as a screen reader should announce it.</summary>
    public string AccessibleName => $"{Label}: {Value}";
}

/// <summary>One volume, ready for a meter and its figures.</summary>
public sealed record VolumeRow(string Name, string Type, string FileSystem, string Total, string Used, string Free, double UsedFraction)
{
    /// <summary>The whole volume, as a screen reader should announce it.</summary>
    public string AccessibleName => $"{Name}, {Type}, {FileSystem}: {Total} total, {Used} used, {Free} free";
}

/// <summary>
/// Check My PC. Collects the machine's identity, hardware and Windows details from built-in, passive
/// Windows sources (<see cref="SystemInventoryService"/>) and shows — or copies, or saves — them.
/// </summary>
/// <remarks>
/// Nothing is sent anywhere automatically. The inventory is read the first time the page is shown and again on demand.
/// The view-model holds no Windows types — rows and values are strings already — so the tab can be
/// exercised without WMI. Reading the inventory is done by <see cref="SystemInventoryService"/>.
/// </remarks>
public sealed class CheckMyPcViewModel : PageViewModel
{
    private readonly SystemInventoryService _inventory;
    private readonly IDialogService _dialogs;
    private readonly StatusAnnouncer _status;
    private readonly IAppLog _log;
    private PcInventory? _current;
    private bool _isLoading;
    private string? _error;

    /// <summary>Static, built-in, passive Windows sources — collected on load, re-collected on demand, nothing written or sent.</summary>
    public CheckMyPcViewModel(SystemInventoryService inventory, IDialogService dialogs, StatusAnnouncer status, IAppLog log)
    {
        _inventory = inventory;
        _dialogs = dialogs;
        _status = status;
        _log = log;

        // Refresh is blocked while a read is running, so two reads never overlap. Copy and export
        // stay disabled until one read has succeeded.
        RefreshNowCommand = new AsyncRelayCommand(LoadAsync, () => !IsLoading);
        CopySummaryCommand = new RelayCommand(CopySummary, () => _current is not null);
        ExportCommand = new RelayCommand(Export, () => _current is not null);
    }

    /// <summary>The machine at a glance.</summary>
    public IReadOnlyList<InventoryRow> Summary { get; private set; } = Array.Empty<InventoryRow>();

    /// <summary>The physical storage devices.</summary>
    public IReadOnlyList<InventoryRow> Disks { get; private set; } = Array.Empty<InventoryRow>();

    /// <summary>The volumes, with their space.</summary>
    public IReadOnlyList<VolumeRow> Volumes { get; private set; } = Array.Empty<VolumeRow>();

    /// <summary>The graphics adapters.</summary>
    public IReadOnlyList<InventoryRow> Graphics { get; private set; } = Array.Empty<InventoryRow>();

    /// <summary>The firmware details.</summary>
    public IReadOnlyList<InventoryRow> Firmware { get; private set; } = Array.Empty<InventoryRow>();

    public override string Title => "Check My PC";

    public override string Subtitle => "Your PC's hardware and Windows details.";

    public override string Glyph => "\uE7F8";

    public override string Group => "My computer";

    public override ICommand RefreshCommand => RefreshNowCommand;

    /// <summary>Re-read the PC's inventory now, even if it was read moments ago.</summary>
    public AsyncRelayCommand RefreshNowCommand { get; }

    /// <summary>Copy the full summary, computer name included, to the clipboard.</summary>
    public ICommand CopySummaryCommand { get; }

    /// <summary>Save the full summary to a text file the person asks for.</summary>
    public ICommand ExportCommand { get; }

    /// <summary>True while the inventory is being read.</summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            // Refresh's CanExecute depends on IsLoading, so WPF is asked to re-query commands
            // whenever it flips. This greys the refresh button out during a read and enables it
            // again afterwards.
            if (Set(ref _isLoading, value)) CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>Set when the inventory could not be read at all.</summary>
    public string? Error
    {
        get => _error;
        private set => Set(ref _error, value);
    }

    /// <summary>Something has been read to show.</summary>
    public bool HasData => _current is not null;

    /// <summary>When the figures were read, in words; empty until they have been.</summary>
    public string CollectedText
        => _current is null
            ? ""
            : "Read " + Format.Relative(_current.CollectedAt, DateTimeOffset.Now) + " on this PC. Nothing was sent anywhere.";

    /// <summary>What Windows said it couldn't provide, honestly; empty when everything was there.</summary>
    public string UnavailableText
    {
        get
        {
            // A null or empty unavailable list yields an empty string, so the line can be hidden.
            if (_current is null || _current.Unavailable is not { Count: > 0 }) return "";
            return "Windows didn't provide: " + string.Join("; ", _current.Unavailable) + ".";
        }
    }

    public override async Task OnNavigatedToAsync()
    {
        // Only the first visit reads automatically. Later visits keep the figures already shown,
        // and the IsLoading guard stops a second read starting if the page is re-entered mid-read.
        if (_current is null && !IsLoading) await LoadAsync();
    }

    private async Task LoadAsync()
    {
        IsLoading = true;
        // Clear any earlier error so a retry doesn't show a stale message while it runs.
        Error = null;
        _status.Announce("Reading this PC's details…");

        try
        {
            // _current is replaced only when a read succeeds. If a read fails, the earlier
            // inventory and its rows stay on screen beside the error.
            _current = await _inventory.CollectAsync(CancellationToken.None);
            Apply(_current);
            _status.Announce("This PC's details are up to date.");
        }
        catch (ToolsLockedException)
        {
            Error = "Check My PC needs an active trial or subscription.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or TimeoutException)
        {
            _log.Warn("Check My PC couldn't read the PC's details: " + ex.Message);
            Error = "PC Care couldn't read this PC's details right now. Please try again.";
        }
        finally
        {
            IsLoading = false;
            // Raised in finally so HasData, the relative "Read …" time and the unavailable list
            // refresh on success and failure alike. CollectedText is only recomputed when raised
            // here.
            Raise(nameof(HasData), nameof(CollectedText), nameof(UnavailableText));
        }
    }

    private void Apply(PcInventory pc)
    {
        Summary = new[]
        {
            new InventoryRow("Manufacturer", InventoryText.Value(pc.Manufacturer)),
            new InventoryRow("Model", InventoryText.Value(pc.Model)),
            new InventoryRow("Computer name", InventoryText.Value(pc.ComputerName)),
            new InventoryRow("Processor", InventoryText.Processor(pc)),
            new InventoryRow("Memory (RAM)", InventoryText.Bytes(pc.MemoryBytes)),
            new InventoryRow("Windows", InventoryText.Windows(pc)),
            new InventoryRow("Time since restart", InventoryText.Uptime(pc.Uptime)),
        };

        // An empty device list shows a single "Unavailable" row, not an empty section.
        Disks = pc.Disks.Count == 0
            ? new[] { new InventoryRow("Storage devices", "Unavailable") }
            : pc.Disks.Select(d => new InventoryRow(InventoryText.Value(d.Model), $"{InventoryText.Bytes(d.SizeBytes)} · type {InventoryText.Value(d.MediaType)} · connection {InventoryText.Value(d.BusType)}")).ToList();

        Volumes = pc.Volumes.Select(v =>
        {
            // A blank label shows just the volume name, with no trailing space.
            string label = string.IsNullOrWhiteSpace(v.Label) ? v.Name : $"{v.Name} {v.Label}";
            // Meter fill is used divided by total, e.g. 125 GB used of 500 GB gives 0.25. A
            // missing or zero total, or a missing used figure, gives 0, and the clamp keeps the
            // result within 0–1.
            return new VolumeRow(
                label,
                v.DriveType,
                InventoryText.Value(v.FileSystem),
                InventoryText.Bytes(v.TotalBytes),
                InventoryText.Bytes(v.UsedBytes),
                InventoryText.Bytes(v.FreeBytes),
                v.TotalBytes is > 0 && v.UsedBytes is { } used ? Math.Clamp((double)used / v.TotalBytes.Value, 0, 1) : 0);
        }).ToList();

        // Dedicated memory is appended only when it is known and above zero. A missing or zero
        // value is left out, not shown as "0".
        Graphics = pc.Graphics.Count == 0
            ? new[] { new InventoryRow("Graphics", "Unavailable") }
            : pc.Graphics.Select(g => new InventoryRow(InventoryText.Value(g.Name), $"driver {InventoryText.Value(g.DriverVersion)}" + (g.DedicatedMemoryBytes is { } m && m > 0 ? " · " + Format.Bytes(m) + " dedicated memory" : ""))).ToList();

        // Vendor and version are joined with blanks skipped. When both are blank, the row reads
        // "Unavailable".
        string firmware = string.Join(" ", new[] { pc.FirmwareVendor, pc.FirmwareVersion }.Where(s => !string.IsNullOrWhiteSpace(s)));
        Firmware = new InventoryRow[]
        {
            new("Firmware type", InventoryText.Value(pc.FirmwareType)),
            new("Firmware (BIOS/UEFI) version", firmware is { Length: > 0 } ? firmware : "Unavailable"),
            new("Firmware date", pc.FirmwareDate?.ToString("d", System.Globalization.CultureInfo.CurrentCulture) ?? "Unavailable"),
        };

        // These lists have plain private setters with no notification, so the view is told once,
        // after all five are rebuilt.
        Raise(nameof(Summary), nameof(Disks), nameof(Volumes), nameof(Graphics), nameof(Firmware));
    }

    private void CopySummary()
    {
        if (_current is null) return;
        // Clipboard access can fail with a COMException, for example when another process holds
        // the clipboard. That failure is announced rather than thrown.
        try
        {
            // true always includes the computer name here. Export instead lets the person choose.
            System.Windows.Clipboard.SetText(InventoryText.Summary(_current, true));
            _status.Announce("Summary copied. It's only on your clipboard; nothing was sent.");
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            _status.Announce("The summary couldn't be copied. Please try again.");
        }
    }

    private void Export()
    {
        // The inventory is captured now, so the preview keeps rendering this snapshot even if a
        // refresh replaces _current while the dialog is open.
        var pc = _current;
        if (pc is null) return;
        var view = new ReportPreviewDialog(
            "Export Check My PC",
            include => InventoryText.Summary(pc, include),
            "Include the computer name",
            $"PC Care - Check My PC {DateTime.Now:yyyy-MM-dd HHmm}.txt",
            _dialogs,
            _log);
        view.ShowDialog();
        // SavedPath stays null when the person cancels, so nothing is announced.
        if (view.SavedPath is { } saved) _status.Announce("Saved to " + saved + ". It hasn't been sent anywhere.");
    }
}
