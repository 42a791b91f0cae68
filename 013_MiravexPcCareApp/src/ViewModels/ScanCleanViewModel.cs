/*
 * Runs a scan, review and clean page: the user picks cleanup categories, a cancellable scan lists
 * old temporary files, the user includes or excludes them, confirms, and the cleanup engine
 * deletes the included ones. Stage moves from Ready to Scanning, Results, Confirm, Cleaning and
 * Done, with Back, Start over and failure paths, and most commands can run only in certain stages.
 * Scan and cleanup share one nullable cancellation source that exists only while one of them runs.
 * Per-item callbacks keep the selection totals current, except during bulk changes, which recount
 * from all items. Both runs append a history entry and announce their outcome.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Miravex.PcCare.App.Mvvm;
using Miravex.PcCare.App.Services;
using Miravex.PcCare.Cleanup;
using Miravex.PcCare.Core.History;
using Miravex.PcCare.Core.Formatting;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Core.Settings;
using Miravex.PcCare.Core.IO;
using Miravex.PcCare.Scanning;

namespace Miravex.PcCare.App.ViewModels;

/// <summary>
/// UI-bound collections are filled by ShowScanResult and ShowCleanupResult and emptied by
/// ClearResults at the start of each scan.
/// </summary>
public sealed class ScanCleanViewModel : PageViewModel
{
    private readonly ITempFileScanner _scanner;
    private readonly ICleanupEngine _cleanup;
    private readonly IHistoryStore _history;
    private readonly ISettingsStore _settings;
    private readonly IKnownFolders _folders;
    private readonly StatusAnnouncer _status;
    private readonly IShellService _shell;
    private readonly IAppLog _log;
    private readonly UpgradePromptPresenter _prompts;
    /// <summary>
    /// Non-null only while a scan or cleanup is awaiting; CancelCommand reads it, and a null value
    /// disables cancelling.
    /// </summary>
    private CancellationTokenSource? _cts;

    private ScanStage _stage;
    /// <summary>
    /// Resolved once at construction; CleanAsync hands this same list to the cleanup request
    /// instead of resolving the categories again.
    /// </summary>
    private IReadOnlyList<ResolvedCategory> _resolved = Array.Empty<ResolvedCategory>();
    /// <summary>
    /// Null until the first scan finishes; the results headline texts are empty while it is null,
    /// and CleanAsync refuses to run without it.
    /// </summary>
    private TempScanResult? _scan;
    private int _includedCount;
    private long _includedBytes;
    private string _progressText = "";
    private string _progressDetail = "";
    private string _scanSummary = "";
    private string _resultHeadline = "";
    private string _resultDetail = "";
    private string? _driveChangeText;
    /// <summary>
    /// Latest cleanup report, or null before the first one arrives, which CleaningStageText shows
    /// as "Starting…" and CleanupProgressPercent shows as 0.
    /// </summary>
    private CleanupProgress? _cleanupProgress;
    /// <summary>
    /// True while SetInclusion changes many items, so OnItemChanged skips its per-item arithmetic
    /// and SetInclusion recounts once afterwards.
    /// </summary>
    private bool _batching;
    private bool _showFiles;
    /// <summary>
    /// Has no property setter, so RecoveredText and RecoveredSomething must be raised by hand after
    /// it changes.
    /// </summary>
    private long _recoveredBytes;
    /// <summary>
    /// Sentinel filter value meaning no category filter; it is also the permanent first entry of
    /// CategoryFilters.
    /// </summary>
    private string _categoryFilter = AllCategories;
    private const string AllCategories = "All categories";

    public override string Title => "Cleanup";
    public override string Subtitle => "Find old temporary files, review them, then clean the ones you choose.";
    public override string Glyph => "\uE74D";
    public override string Group => "Clean and maintain";

    public ObservableCollection<CategoryOption> Categories { get; } = [];
    public ObservableCollection<ScanItemViewModel> Items { get; } = [];
    public ICollectionView ItemsView { get; }
    public ObservableCollection<SkippedRow> Skipped { get; } = [];
    public ObservableCollection<InaccessibleLocation> Inaccessible { get; } = [];
    public ObservableCollection<ReasonCount> SkipReasons { get; } = [];
    public ObservableCollection<ReasonCount> CleanupSkipReasons { get; } = [];
    public ObservableCollection<SkippedRow> CleanupSkipped { get; } = [];
    public ObservableCollection<string> CategoryFilters { get; } = [AllCategories];
    public ObservableCollection<CategoryResult> ResultCategories { get; } = [];

    /// <summary>
    /// These two read a plain collection count, so they are raised explicitly after ShowScanResult
    /// rebuilds ResultCategories.
    /// </summary>
    public bool HasResultCategories => ResultCategories.Count > 0;
    public bool HasNoResultCategories => ResultCategories.Count == 0;

    public bool ShowFiles
    {
        get => _showFiles;
        // Set reports whether the value changed, so the dependent card and button texts are raised
        // only on a real toggle.
        set { if (Set(ref _showFiles, value)) { Raise(nameof(ShowCategoryCards), nameof(FilesButtonText)); } }
    }
    public bool ShowCategoryCards => !ShowFiles;
    public string FilesButtonText => ShowFiles ? "Back to categories" : "Review files";
    public ICommand ToggleFilesCommand { get; }

    public string RecoveredText => Format.Bytes(_recoveredBytes);
    public bool RecoveredSomething => _recoveredBytes > 0;

    public string CleaningStageText
    {
        get
        {
            var progress = _cleanupProgress;
            return progress is null ? "Starting…" : $"Checking and deleting approved files: {progress.Processed:N0} of {progress.Total:N0}";
        }
    }

    /// <summary>
    /// Eligible bytes come from the scan result, while the empty check uses the rows actually
    /// created in Items.
    /// </summary>
    public string ResultsHeadline => _scan is null
        ? ""
        : Items.Count == 0 ? "No old temporary files to remove" : "Found " + Format.Bytes(_scan.EligibleBytes) + " you can remove";
    public string ResultsDetail => _scan is null
        ? ""
        : $"{Format.Count(_scan.FilesExamined, "file")} checked · {Format.Count(_scan.SkippedTotal, "item")} skipped · {Format.Count(_scan.Inaccessible.Count, "folder")} couldn't be opened. Nothing has been deleted.";

    public AsyncRelayCommand ScanCommand { get; }
    public override ICommand CancelCommand { get; }
    public ICommand ReviewCommand { get; }
    public ICommand BackCommand { get; }
    public AsyncRelayCommand DeleteCommand { get; }
    public ICommand IncludeAllCommand { get; }
    public ICommand IncludeNoneCommand { get; }
    public ICommand OpenLocationCommand { get; }
    public ICommand StartOverCommand { get; }

    public ScanStage Stage
    {
        get => _stage;
        private set
        {
            if (Set(ref _stage, value))
            {
                Raise(nameof(IsReady), nameof(IsScanning), nameof(HasResults), nameof(IsConfirming),
                    nameof(IsCleaning), nameof(IsDone), nameof(IsBusy), nameof(ShowResultsList), nameof(CanChangeCategories));
                // Leaving the Results stage always falls back to the category cards, so a later
                // return to Results does not open on the file list.
                if (value != ScanStage.Results)
                {
                    ShowFiles = false;
                }
                // Makes WPF ask every command's CanExecute again, since the stage drives almost
                // all of them.
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public bool IsReady => Stage == ScanStage.Ready;
    public bool IsScanning => Stage == ScanStage.Scanning;
    public bool HasResults => Stage == ScanStage.Results;
    public bool IsConfirming => Stage == ScanStage.Confirm;
    public bool IsCleaning => Stage == ScanStage.Cleaning;
    public bool IsDone => Stage == ScanStage.Done;
    public bool IsBusy => Stage is ScanStage.Scanning or ScanStage.Cleaning;
    public bool ShowResultsList => Stage == ScanStage.Results;
    public bool CanChangeCategories => Stage is ScanStage.Ready or ScanStage.Results or ScanStage.Done;

    /// <summary>
    /// Read from the current settings on every access, so raising this property picks up a changed
    /// setting without caching.
    /// </summary>
    public int MinimumAgeDays => _settings.Current.ClampedFileAgeDays;

    public string AgeRuleText =>
        $"Files changed in the last {MinimumAgeDays} days are never included, because a program may still be using them. You can change this in Settings.";

    /// <summary>
    /// Built from AgeRuleText by dropping its Settings sentence and rewording its opening, so the
    /// day count shown here always matches the age rule text.
    /// </summary>
    public string RulesInfo =>
        "A file is offered only if it's inside one of the folders listed here (links to other folders are never followed), " +
        AgeRuleText.Replace(" You can change this in Settings.", "", StringComparison.Ordinal)
            .Replace("Files changed", "it wasn't changed", StringComparison.Ordinal) +
        " It isn't a system, read-only or online-only cloud file. " +
        "Right before deleting, PC Care checks each file again and skips it if it's in use or has changed. " +
        "Temporary files are normal; removing old ones simply frees disk space.";

    public int IncludedCount
    {
        get => _includedCount;
        // DeleteButtonText depends only on the count, while SelectionText depends on both count
        // and bytes.
        private set { if (Set(ref _includedCount, value)) { Raise(nameof(SelectionText), nameof(DeleteButtonText)); } }
    }

    public long IncludedBytes
    {
        get => _includedBytes;
        private set { if (Set(ref _includedBytes, value)) { Raise(nameof(SelectionText)); } }
    }

    public string SelectionText => Format.Count(IncludedCount, "file") + " selected (" + Format.Bytes(IncludedBytes) + ")";

    public string DeleteButtonText => $"_Clean selected files ({IncludedCount:N0})";

    public string ConfirmText
    {
        get
        {
            // Lists each category that has at least one included file, once, in the order its
            // first included item appears in Items.
            var names = Items.Where(i => i.IsIncluded).Select(i => i.CategoryName).Distinct().ToList();
            return $"You're about to delete {Format.Count(IncludedCount, "file")} ({Format.Bytes(IncludedBytes)}) from: {string.Join(", ", names)}.";
        }
    }

    public string ProgressText { get => _progressText; private set => Set(ref _progressText, value); }
    public string ProgressDetail { get => _progressDetail; private set => Set(ref _progressDetail, value); }
    public string ScanSummary { get => _scanSummary; private set => Set(ref _scanSummary, value); }
    public string ResultHeadline { get => _resultHeadline; private set => Set(ref _resultHeadline, value); }
    public string ResultDetail { get => _resultDetail; private set => Set(ref _resultDetail, value); }
    public string? DriveChangeText { get => _driveChangeText; private set => Set(ref _driveChangeText, value); }

    /// <summary>
    /// False both when no scan has run and when the last scan finished normally.
    /// </summary>
    public bool ScanWasCancelled => _scan?.Cancelled == true;

    /// <summary>
    /// A null report or a total of 0 gives 0 instead of dividing by zero; 30 processed of 120 gives
    /// 100.0 * 30 / 120 = 25.
    /// </summary>
    public double CleanupProgressPercent =>
        _cleanupProgress is not { Total: > 0 } p ? 0 : 100.0 * p.Processed / p.Total;

    public string CategoryFilter
    {
        get => _categoryFilter;
        // The view's filter reads _categoryFilter, so a new value only takes effect after this
        // Refresh.
        set { if (Set(ref _categoryFilter, value)) { ItemsView.Refresh(); } }
    }

    public string SkippedTabHeader => $"Skipped ({Skipped.Count:N0})";
    public string InaccessibleTabHeader => $"Couldn't open ({Inaccessible.Count:N0})";
    public string EligibleTabHeader => $"Eligible files ({Items.Count:N0})";

    public override Task OnNavigatedToAsync()
    {
        // The age rule text reads the settings on each access, so raising it on arrival shows any
        // change made while the page was away.
        Raise(nameof(MinimumAgeDays), nameof(AgeRuleText));
        return Task.CompletedTask;
    }

    public void ToggleItems(IEnumerable<ScanItemViewModel> items)
    {
        var rows = items.ToList();
        // Selection can change only while results are shown, and an empty selection is neither
        // announced nor applied.
        if (rows.Count == 0 || Stage != ScanStage.Results)
        {
            return;
        }
        // If any row is excluded, all rows become included; only when every row is already
        // included are they all excluded. With three rows of which two are included, all three end
        // up included.
        bool include = !rows.All(i => i.IsIncluded);
        SetInclusion(rows, include);
        _status.Announce(include ? Format.Count(rows.Count, "file") + " included." : Format.Count(rows.Count, "file") + " excluded.");
    }

    public ScanCleanViewModel(
        ITempFileScanner scanner,
        ICleanupEngine cleanup,
        IHistoryStore history,
        ISettingsStore settings,
        IKnownFolders folders,
        StatusAnnouncer status,
        IShellService shell,
        IAppLog log,
        UpgradePromptPresenter prompts)
    {
        _prompts = prompts;
        _scanner = scanner;
        _cleanup = cleanup;
        _history = history;
        _settings = settings;
        _folders = folders;
        _status = status;
        _shell = shell;
        _log = log;

        // The default view wraps Items, so the filter and the largest-first size sort apply to
        // what the list shows, not to Items itself.
        ItemsView = CollectionViewSource.GetDefaultView(Items);
        // Compares display names, because CategoryFilters is filled with the display names of the
        // scanned rows.
        ItemsView.Filter = o => _categoryFilter == AllCategories || ((ScanItemViewModel)o).CategoryName == _categoryFilter;
        ItemsView.SortDescriptions.Add(new SortDescription(nameof(ScanItemViewModel.Size), ListSortDirection.Descending));

        ScanCommand = new AsyncRelayCommand(ScanAsync, () =>
            Stage is ScanStage.Ready or ScanStage.Results or ScanStage.Done && Categories.Any(c => c.IsSelected));
        CancelCommand = new RelayCommand(() => _cts?.Cancel(),
            () => Stage is ScanStage.Scanning or ScanStage.Cleaning && _cts?.IsCancellationRequested == false);
        ReviewCommand = new RelayCommand(() => SetStage(ScanStage.Confirm),
            () => Stage == ScanStage.Results && IncludedCount > 0);
        BackCommand = new RelayCommand(() => SetStage(ScanStage.Results), () => Stage == ScanStage.Confirm);
        DeleteCommand = new AsyncRelayCommand(CleanAsync, () => Stage == ScanStage.Confirm && IncludedCount > 0);
        // Both bulk commands act on the filtered view, so only the rows of the chosen category
        // change, while the totals are recounted over all items.
        IncludeAllCommand = new RelayCommand(() => SetInclusion(ItemsView.Cast<ScanItemViewModel>(), true), () => Stage == ScanStage.Results);
        IncludeNoneCommand = new RelayCommand(() => SetInclusion(ItemsView.Cast<ScanItemViewModel>(), false), () => Stage == ScanStage.Results);
        // The parameter must be a row view model; anything else disables the command.
        OpenLocationCommand = new RelayCommand(p => { if (p is ScanItemViewModel i) { _shell.RevealInExplorer(i.FullPath); } }, p => p is ScanItemViewModel);
        StartOverCommand = new RelayCommand(() => SetStage(ScanStage.Ready), () => Stage is ScanStage.Results or ScanStage.Done);
        ToggleFilesCommand = new RelayCommand(() => ShowFiles = !ShowFiles, () => Stage == ScanStage.Results);

        LoadCategories();
    }

    private void LoadCategories()
    {
        // Rebuilds the options from the allowlist resolved against this PC's folders, in resolved
        // order.
        _resolved = CleanupAllowlist.Resolve(_folders);
        var selected = _settings.Current.SelectedCleanupCategories;
        Categories.Clear();
        foreach (var category in _resolved)
        {
            // A null saved list means no choice was ever saved, so each category's default
            // applies; a saved empty list leaves every category unselected.
            var isSelected = selected?.Contains(category.Id) ?? category.Definition.EnabledByDefault;
            Categories.Add(new CategoryOption(category, isSelected));
        }
    }

    private void SetStage(ScanStage stage)
    {
        Stage = stage;
        // ConfirmText is computed, so it is raised before it is read for the announcement.
        if (stage == ScanStage.Confirm)
        {
            Raise(nameof(ConfirmText));
            _status.Announce("Review before deleting. " + ConfirmText);
        }
    }

    private async Task ScanAsync()
    {
        var selected = Categories.Where(c => c.IsSelected).Select(c => c.Category).ToList();
        // The chosen category ids are saved before the scan starts, so they persist even if the
        // scan then fails.
        _settings.Current.SelectedCleanupCategories = selected.Select(c => c.Id).ToList();
        _settings.Save();

        // The old results are cleared before the stage changes, so the Scanning view never shows
        // the previous run's lists.
        ClearResults();
        Stage = ScanStage.Scanning;
        ProgressText = "Scanning… nothing is being deleted.";
        _status.Announce("Scan started. Nothing will be deleted during the scan.");

        using var cts = new CancellationTokenSource();
        // Publishing the source lets CancelCommand reach it; the finally block below clears the
        // field before the using declaration disposes the source.
        _cts = cts;
        var progress = new Progress<ScanProgress>(p =>
        {
            ProgressText = $"Looked at {Format.Count(p.FilesExamined, "file")}. Found {Format.Count(p.ItemsFound, "eligible file")} ({Format.Bytes(p.BytesFound)}).";
            ProgressDetail = p.CurrentFolder;
        });

        TimeSpan age = TimeSpan.FromDays(MinimumAgeDays);
        TempScanResult result;
        try
        {
            // Age is measured against the current UTC time, using the day setting read when the
            // scan starts.
            result = await _scanner.ScanAsync(selected, new TempScanOptions(age, DateTime.UtcNow, 64, 5000), progress, cts.Token);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are caught here; they return the page to Ready with no
            // results and no history entry.
            _log.Error("Scan failed", ex);
            Stage = ScanStage.Ready;
            _status.Announce("The scan couldn't finish: " + ex.Message);
            return;
        }
        finally
        {
            _cts = null;
        }

        // The result is stored before ShowScanResult runs, because the headline and detail
        // properties raised there read _scan.
        _scan = result;
        ShowScanResult(result);
        _history.Append(HistoryMapping.FromScan(result));
        Stage = ScanStage.Results;
        _status.Announce(ScanSummary);
    }

    private void ShowScanResult(TempScanResult result)
    {
        // Eligible rows look up their display name with the indexer, which requires every eligible
        // category id to be in the definitions, whereas skipped and inaccessible entries fall back
        // to the raw id.
        var names = CleanupAllowlist.Definitions.ToDictionary(d => d.Id, d => d.DisplayName);
        var now = DateTime.UtcNow;

        // All rows share one time reference, and each gets OnItemChanged as its inclusion
        // callback.
        var rows = result.EligibleFiles
            .Select(f => new ScanItemViewModel(f, names[f.CategoryId], now, OnItemChanged))
            .ToList();
        foreach (var row in rows) { Items.Add(row); }

        // The totals start as if every listed row were included.
        IncludedCount = rows.Count;
        IncludedBytes = rows.Sum(r => r.Size);

        foreach (var s in result.SkippedItems)
        {
            // A per-item detail text is shown in place of the generic reason text when the scanner
            // supplied one.
            Skipped.Add(new SkippedRow(s.FullPath, s.Detail ?? SkipReasonText.Describe(s.Reason, result.MinimumAgeDays),
                names.GetValueOrDefault(s.CategoryId, s.CategoryId)));
        }
        foreach (var location in result.Inaccessible)
        {
            // Copies each location with its category id replaced by a display name, falling back
            // to the stored value when it is not a known id.
            Inaccessible.Add(location with
            {
                CategoryIdOrRoot = names.GetValueOrDefault(location.CategoryIdOrRoot, location.CategoryIdOrRoot)
            });
        }
        // Reasons are listed most frequent first.
        foreach (var (reason, count) in result.SkipCounts.OrderByDescending(p => p.Value))
        {
            SkipReasons.Add(new ReasonCount(SkipReasonText.Describe(reason, result.MinimumAgeDays), count));
        }

        // Only categories that produced eligible rows become filter choices, appended after the
        // sentinel entry.
        foreach (var name in rows.Select(r => r.CategoryName).Distinct())
        {
            CategoryFilters.Add(name);
        }

        foreach (var option in Categories)
        {
            var summary = result.Categories.FirstOrDefault(c => c.CategoryId == option.Id);
            // Arms are tried in order: an unavailable reason wins over a missing folder, and a
            // category absent from the result has its text cleared.
            option.ResultText = summary switch
            {
                null => null,
                { UnavailableReason: { } reason } => reason,
                { RootExists: false } => "This folder doesn't exist on this PC, so there's nothing to clean.",
                _ => $"{Format.Count(summary.EligibleFiles, "eligible file")} ({Format.Bytes(summary.EligibleBytes)}) out of {Format.Count(summary.FilesExamined, "file")} checked."
            };
        }

        // A cancelled scan still shows its partial results, with this prefix as a warning.
        string cancelPrefix = result.Cancelled ? "The scan was cancelled, so these results are incomplete. " : "";
        ScanSummary = result.EligibleFiles.Count == 0
            ? $"{cancelPrefix}Scan complete. No eligible files were found. {Format.Count(result.FilesExamined, "file")} checked; {Format.Count(result.SkippedTotal, "file")} skipped."
            : $"{cancelPrefix}Scan complete. {Format.Count(result.EligibleFiles.Count, "file")} ({Format.Bytes(result.EligibleBytes)}) can be deleted. {Format.Count(result.SkippedTotal, "item")} skipped; {Format.Count(result.Inaccessible.Count, "folder")} couldn't be opened. Nothing has been deleted.";

        ResultCategories.Clear();
        foreach (var group in rows.GroupBy(r => r.CategoryName))
        {
            // Options are matched by display name; with no match, the card gets an empty
            // description and location.
            var option = Categories.FirstOrDefault(c => c.DisplayName == group.Key);
            ResultCategories.Add(new CategoryResult(
                group.Key,
                option?.Description ?? "",
                option?.Location ?? "",
                group.ToList(),
                SetInclusion));
        }

        // These properties are derived from the collections and _scan, so each has to be raised by
        // hand here.
        Raise(nameof(EligibleTabHeader), nameof(SkippedTabHeader), nameof(InaccessibleTabHeader),
            nameof(ScanWasCancelled), nameof(ConfirmText), nameof(HasResultCategories), nameof(HasNoResultCategories),
            nameof(ResultsHeadline), nameof(ResultsDetail));
    }

    private async Task CleanAsync()
    {
        // Files come from all Items, not the filtered view, so included files hidden by the
        // category filter are still deleted.
        var files = Items.Where(i => i.IsIncluded).Select(i => i.File).ToList();
        // Nothing is sent to the engine without a stored scan, because the age rule comes from
        // that scan.
        if (files.Count == 0 || _scan is null) { return; }

        Stage = ScanStage.Cleaning;
        ProgressText = "Deleting " + Format.Count(files.Count, "approved file") + "…";
        _status.Announce(ProgressText);

        using var cts = new CancellationTokenSource();
        _cts = cts;
        var progress = new Progress<CleanupProgress>(p =>
        {
            _cleanupProgress = p;
            Raise(nameof(CleanupProgressPercent), nameof(CleaningStageText));
            ProgressText = $"Checked {p.Processed:N0} of {p.Total:N0}. Deleted {Format.Count(p.Deleted, "file")} ({Format.Bytes(p.BytesFreed)}).";
            ProgressDetail = p.CurrentFile;
        });

        // The scan's own age rule is used, so a settings change between scan and cleanup does not
        // alter which files pass the re-check.
        TimeSpan age = TimeSpan.FromDays(_scan.MinimumAgeDays);
        var request = new CleanupRequest(files, _resolved, age);
        CleanupResult result;
        try
        {
            result = await _cleanup.ExecuteAsync(request, progress, cts.Token);
        }
        catch (Core.Entitlements.ToolsLockedException)
        {
            // The engine's own plan check refused before anything was touched, so the reviewed list
            // is shown again unchanged.
            Stage = ScanStage.Results;
            _status.Announce("Cleanup needs an active trial or subscription. Nothing was deleted.");
            return;
        }
        finally
        {
            _cts = null;
        }

        // The result texts are filled before the stage changes, so the Done view opens with them
        // in place.
        ShowCleanupResult(result);
        _history.Append(HistoryMapping.FromCleanup(result, HistoryEntryKind.ManualCleanup, _scan));
        Stage = ScanStage.Done;
        _status.Announce(ResultHeadline + " " + ResultDetail);
        // The callback lets the prompt presenter check whether the page is still on the Done stage
        // when it acts.
        _prompts.AfterManualCleanupAsync(result, () => Stage == ScanStage.Done);
    }

    /// <summary>
    /// Fills the Done stage texts and lists from a finished cleanup; both skip lists are emptied
    /// first so a repeat run never mixes outcomes.
    /// </summary>
    private void ShowCleanupResult(CleanupResult result)
    {
        var names = CleanupAllowlist.Definitions.ToDictionary(d => d.Id, d => d.DisplayName);
        CleanupSkipReasons.Clear();
        CleanupSkipped.Clear();

        // A cleanup blocked by another task reports nothing deleted and skips the byte totals,
        // skip lists and drive lines.
        if (result.BlockedByAnotherCleanup)
        {
            ResultHeadline = "Nothing was deleted.";
            ResultDetail = "Another PC Care task was already running (a scheduled cleanup, or a Microsoft security tool started from the Security page). Please try again when it has finished.";
            DriveChangeText = null;
            return;
        }

        // Set directly, without a setter, so its two dependent properties are raised on the next
        // line.
        _recoveredBytes = result.BytesFreed;
        Raise(nameof(RecoveredText), nameof(RecoveredSomething));
        ResultHeadline = $"Done. Space recovered: {Format.Bytes(result.BytesFreed)} ({Format.Count(result.FilesDeleted, "file")} removed).";
        var sentences = new List<string>();

        // Detail sentences appear only for non-zero cases, with singular or plural verbs; the
        // closing sentence about the freed amount is always added.
        if (result.Skipped.Count > 0)
        {
            sentences.Add(Format.Count(result.Skipped.Count, "file") + (result.Skipped.Count == 1 ? " was" : " were") + " left alone for the reasons below.");
        }
        if (result.Cancelled)
        {
            sentences.Add($"You cancelled, so {Format.Count(result.NotAttempted, "file")} {(result.NotAttempted == 1 ? "wasn't" : "weren't")} attempted.");
        }
        if (result.FoldersRemoved > 0)
        {
            sentences.Add(Format.Count(result.FoldersRemoved, "empty folder") + " left behind by those files " + (result.FoldersRemoved == 1 ? "was" : "were") + " also removed.");
        }
        sentences.Add("The amount freed is the total size of the files confirmed deleted.");
        ResultDetail = string.Join(" ", sentences);

        // Skip reasons are listed most frequent first, using the scan's age rule, or the current
        // setting if no scan is stored.
        foreach (var (reason, count) in result.SkipCounts.OrderByDescending(p => p.Value))
        {
            CleanupSkipReasons.Add(new ReasonCount(SkipReasonText.Describe(reason, _scan?.MinimumAgeDays ?? MinimumAgeDays), count));
        }
        // At most 5000 rows are listed, though the reason counts above still cover every skipped
        // file.
        foreach (var outcome in result.Skipped.Take(5000))
        {
            // With a detail, the reason is described with an age of 0 and the detail is appended
            // in parentheses; either way the skip reason must be present.
            CleanupSkipped.Add(new SkippedRow(outcome.FullPath,
                outcome.Detail is null
                    ? SkipReasonText.Describe(outcome.SkipReason!.Value, _scan?.MinimumAgeDays ?? MinimumAgeDays)
                    : SkipReasonText.Describe(outcome.SkipReason!.Value, 0) + " (" + outcome.Detail + ")",
                names.GetValueOrDefault(outcome.CategoryId, outcome.CategoryId)));
        }

        // Only drives with both a before and an after free-space value are reported; with none,
        // the text is empty rather than null.
        DriveChangeText = string.Join(" ", result.DriveChanges
            .Where(d => d.FreeBefore is not null && d.FreeAfter is not null)
            .Select(d => $"Free space on drive {d.Drive} went from {Format.Bytes(d.FreeBefore!.Value)} to {Format.Bytes(d.FreeAfter!.Value)}."));
        // The note about other programs is added only when at least one drive line exists.
        if (!string.IsNullOrEmpty(DriveChangeText))
        {
            DriveChangeText += " Other programs also use disk space, so this change can differ from the amount freed.";
        }
    }

    /// <summary>
    /// Adjusts the totals by one item's delta: excluding a 2 MB file lowers the count by 1 and the
    /// bytes by 2 MB. Only cards of that item's category refresh.
    /// </summary>
    private void OnItemChanged(ScanItemViewModel item, bool included)
    {
        // During SetInclusion the deltas are skipped, because that method recounts everything once
        // at the end.
        if (_batching) { return; }
        IncludedCount += included ? 1 : -1;
        IncludedBytes += included ? item.Size : -item.Size;
        foreach (var category in ResultCategories.Where(c => c.Name == item.CategoryName)) { category.Refresh(); }
    }

    /// <summary>
    /// Sets many items at once, then recounts the totals over all Items and refreshes every
    /// category card.
    /// </summary>
    private void SetInclusion(IEnumerable<ScanItemViewModel> items, bool isIncluded)
    {
        // The finally block resets the flag even if a setter throws, so later single toggles are
        // counted again.
        _batching = true;
        try
        {
            foreach (var item in items)
            {
                item.IsIncluded = isIncluded;
            }
        }
        finally
        {
            _batching = false;
        }
        // Recounting from all Items, not only the changed ones, keeps the totals correct when only
        // a filtered subset was changed.
        IncludedCount = Items.Count(i => i.IsIncluded);
        IncludedBytes = Items.Where(i => i.IsIncluded).Sum(i => i.Size);
        foreach (var category in ResultCategories)
        {
            category.Refresh();
        }
    }

    private void ClearResults()
    {
        Items.Clear();
        ResultCategories.Clear();
        _recoveredBytes = 0;
        _cleanupProgress = null;
        Skipped.Clear();
        Inaccessible.Clear();
        SkipReasons.Clear();
        CleanupSkipped.Clear();
        CleanupSkipReasons.Clear();
        // Removes entries from the end until only the sentinel entry remains.
        while (CategoryFilters.Count > 1) { CategoryFilters.RemoveAt(CategoryFilters.Count - 1); }
        // Setting the sentinel refreshes the view only if a category filter was active.
        CategoryFilter = AllCategories;
        IncludedCount = 0;
        IncludedBytes = 0;
        ProgressDetail = "";
        // Clears each category's result line so no card shows figures from an earlier scan.
        foreach (var option in Categories)
        {
            option.ResultText = null;
        }
    }
}
