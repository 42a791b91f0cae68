/*
 * View models for a WPF app. PlacementsViewModel asks the messaging service for the visible
 * placements and filters them by plan state and reminder settings into bound collections. It wraps
 * each chosen placement in a PlacementItem with open and hide commands and records it as shown. It
 * refreshes whenever messaging, the plan or the reminder settings report a change, and runs that
 * work on the UI thread. The remaining types back a scan screen: selectable categories, per-file
 * items that report inclusion changes through a callback, and per-category results that total
 * their items into sizes, counts and a tri-state inclusion.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Miravex.PcCare.App.Mvvm;
using Miravex.PcCare.App.Services;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Messaging;
using Miravex.PcCare.Reminders.Scheduling;

namespace Miravex.PcCare.App.ViewModels;

/// <summary>One campaign as the customer sees it.</summary>
public sealed class PlacementItem
{
    /// <summary>
    /// Holds the placement and two commands built by PlacementsViewModel.Replace; every other
    /// property is recomputed from Placement.Message on each read and raises no change
    /// notification.
    /// </summary>
    public PlacementItem(StoredPlacement placement, ICommand open, ICommand hide)
    {
        Placement = placement;
        OpenCommand = open;
        HideCommand = hide;
    }

    public StoredPlacement Placement { get; }

    public bool IsAd => Placement.Message.Promotional;
    public bool IsNotAd => !IsAd;
    public string Label => OfferLabels.For(Placement);
    public string Title => Placement.Message.Title;
    public string Body => Placement.Message.Body;

    /// <summary>The named advertiser, or null for own product.</summary>
    public string? Advertiser => IsAd ? OfferLabels.AdvertiserOf(Placement.Message) : null;

    public string? ImageUrl => Placement.Message.Image?.Url;
    public string? ImageAlt => Placement.Message.Image?.AltText;
    public bool HasImage => ImageUrl is not null;
    public Stretch ImageStretch =>
        Placement.Message.Image?.ShowWhole == true ? Stretch.Uniform : Stretch.UniformToFill;
    /// <summary>
    /// One Position string serves both axes, so "left" gives Left here and Center vertically; a
    /// missing image or an unrecognized value centers on both axes.
    /// </summary>
    public HorizontalAlignment ImageHorizontal => Placement.Message.Image?.Position switch
    {
        "left" => HorizontalAlignment.Left,
        "right" => HorizontalAlignment.Right,
        _ => HorizontalAlignment.Center,
    };
    public VerticalAlignment ImageVertical => Placement.Message.Image?.Position switch
    {
        "top" => VerticalAlignment.Top,
        "bottom" => VerticalAlignment.Bottom,
        _ => VerticalAlignment.Center,
    };
    public string? PrimaryLabel => Placement.Message.PrimaryAction?.Label;
    public bool HasAction => Placement.Message.PrimaryAction is not null;
    /// <summary>
    /// Falls back to "Hide" when the dismiss label is null, empty or only whitespace, so a label of
    /// "  " still shows "Hide".
    /// </summary>
    public string HideLabel => string.IsNullOrWhiteSpace(Placement.Message.DismissLabel)
        ? "Hide"
        : Placement.Message.DismissLabel!;
    /// <summary>
    /// With label L, advertiser A and title T this reads "L from A: T"; for own product, where
    /// Advertiser is null, it reads "L: T".
    /// </summary>
    public string AccessibleName
    {
        get
        {
            var by = Advertiser;
            return by is null
                ? $"{Label}: {Title}"
                : $"{Label} from {by}: {Title}";
        }
    }

    public ICommand OpenCommand { get; }
    public ICommand HideCommand { get; }
}

/// <summary>Everything customer-facing that didn't fit into a prompt of its own.</summary>
public sealed class PlacementsViewModel : ObservableObject
{
    private readonly MessagingService _messaging;
    private readonly PlanStatus _plan;
    private readonly ReminderStore _reminders;
    private readonly MessageActions _actions;
    private readonly IAppLog _log;

    public PlacementsViewModel(
        MessagingService messaging,
        PlanStatus plan,
        ReminderStore reminders,
        MessageActions actions,
        IAppLog log)
    {
        _messaging = messaging;
        _plan = plan;
        _reminders = reminders;
        _actions = actions;
        _log = log;

        // These events may fire off the UI thread, and Refresh mutates collections bound to the
        // UI, so OnUi marshals it; the first Refresh below runs synchronously on the constructing
        // thread.
        _messaging.Changed += (_, _) => OnUi(Refresh);
        _plan.Changed += (_, _) => OnUi(Refresh);
        _reminders.SettingsChanged += (_, _) => OnUi(Refresh);
        Refresh();
    }

    public ObservableCollection<PlacementItem> OverviewItems { get; } = new();
    public ObservableCollection<PlacementItem> FeaturedItems { get; } = new();
    public ObservableCollection<PlacementItem> SubscriptionItems { get; } = new();

    public void Refresh()
    {
        IReadOnlyList<StoredPlacement> all;
        try
        {
            // IO, timeout and access errors are logged at Info and treated as no placements; any
            // other exception escapes Refresh, including when it runs from an event handler.
            all = _messaging.VisiblePlacements(DateTimeOffset.UtcNow);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            _log.Info($"Placements unavailable ({ex.GetType().Name}).");
            all = Array.Empty<StoredPlacement>();
        }

        // Only the slots meant for customers without a paid plan, two at most.
        var shopAds = all.Where(p => p.Slot is "unpaid_primary" or "unpaid_secondary")
            .Take(2)
            .ToList();

        var hideOffers = _reminders.Settings.HidePaidOffers;
        // Expired has no arm here and falls to the default, so a lapsed customer gets an empty
        // overview and sees the unpaid ads only in SubscriptionItems; hideOffers matters only in
        // the Paid arm.
        List<StoredPlacement> overview = _plan.State switch
        {
            // A trial is the best time to hear about things.
            PlanState.Trial => shopAds.Where(p => !IsSubscriptionOffer(p)).ToList(),
            // Already paid: one update note at most, and no offers if the customer has hidden them.
            PlanState.Paid => all.Where(
                p => p.Slot == "paid_updates" && !IsSubscriptionOffer(p)
                     && (!hideOffers || !p.Message.Promotional)).Take(1).ToList(),
            // While the plan is unsettled, one non-promotional note at most.
            PlanState.ConfirmingPayment or PlanState.Checking or PlanState.Unknown =>
                all.Where(p => !p.Message.Promotional).Take(1).ToList(),
            _ => new List<StoredPlacement>(),
        };

        // The offers to come back are shown only on the screen about the
        // subscription, at the point a lapsed customer is thinking about it.
        var forgotten = _plan.State == PlanState.Expired
            ? shopAds
            : new List<StoredPlacement>();
        // Each Replace returns early when the campaign and version sequence is unchanged, so
        // repeated refreshes keep the existing items.
        Replace(OverviewItems, overview);
        Replace(SubscriptionItems, forgotten);

        // Every Refresh marks each selected placement as shown again, even when neither collection
        // changed.
        foreach (var p in overview.Concat(forgotten))
        {
            _messaging.MarkPlacementShown(p);
        }
    }

    /// <summary>The campaign the messaging service currently attributes actions to.</summary>
    public string? AttributedCampaign() => _messaging.AttributedCampaign();

    private static bool IsSubscriptionOffer(StoredPlacement p) => OfferLabels.IsSubscriptionOffer(p.Message);

    /// <summary>
    /// The comparison is order-sensitive over (CampaignId, Version) pairs; any difference in count,
    /// order or version clears and rebuilds the whole collection, which replaces every
    /// PlacementItem and its commands.
    /// </summary>
    private void Replace(ObservableCollection<PlacementItem> target, IReadOnlyList<StoredPlacement> items)
    {
        if (target.Select(t => (t.Placement.Message.CampaignId, t.Placement.Message.Version))
            .SequenceEqual(items.Select(i => (i.Message.CampaignId, i.Message.Version))))
        {
            return;
        }
        // Every new version of the same campaign is a different placement at the
        // same place — a changed one replaces it rather than repeating it.
        target.Clear();
        foreach (var item in items)
        {
            // Each foreach iteration has its own item variable, so each pair of lambdas acts on
            // its own placement.
            target.Add(new PlacementItem(
                item,
                new RelayCommand(() =>
                {
                    // The click is recorded before any destination opens, and it is recorded even
                    // when the message has no primary action.
                    _messaging.MarkPlacementClicked(item);
                    if (item.Message.PrimaryAction is { } action)
                    {
                        _actions.Open(action.Destination);
                    }
                }),
                new RelayCommand(() =>
                {
                    // Refreshing right after hiding removes the placement at once without waiting
                    // for a Changed event; if one follows, Replace sees no difference and keeps
                    // the items.
                    _messaging.HidePlacement(item);
                    Refresh();
                })));
        }
    }

    /// <summary>
    /// With no current Application, or when already on the dispatcher thread, the action runs
    /// inline; otherwise BeginInvoke queues it and the caller returns before it runs.
    /// </summary>
    private static void OnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.BeginInvoke(action);
        }
    }
}

/// <summary>A file that was left out, with the reason and its category.</summary>
public sealed record SkippedRow(string Path, string Reason, string CategoryName);

public sealed record ReasonCount(string Reason, int Count)
{
    /// <summary>
    /// Joins the formatted file count and the reason with ": ".
    /// </summary>
    public string Text => Core.Formatting.Format.Count(Count, "file") + ": " + Reason;
}

/// <summary>One selectable scanning category, with whatever it found.</summary>
public sealed class CategoryOption : ObservableObject
{
    private bool _isSelected;
    private string? _resultText;

    public CategoryOption(Scanning.ResolvedCategory category, bool selected)
    {
        Category = category;
        // An unavailable category can never start selected, whatever the caller asked for.
        _isSelected = selected && category.IsAvailable;
    }

    public Scanning.ResolvedCategory Category { get; }
    public string Id => Category.Id;
    public string DisplayName => Category.Definition.DisplayName;
    public string? Description => Category.Definition.Description;
    public string? Location => Category.RootPath ?? Category.Definition.LocationDescription;
    public bool IsAvailable => Category.IsAvailable;
    public string? UnavailableReason => Category.UnavailableReason;

    public bool IsSelected
    {
        get => _isSelected;
        // Setting true on an unavailable category stores false, so the setter enforces the same
        // rule as the constructor.
        set => Set(ref _isSelected, value && IsAvailable);
    }

    /// <summary>" Downloads — 142 MB in 17 files", once a scan has run.</summary>
    public string? ResultText { get => _resultText; set => Set(ref _resultText, value); }
}

/// <summary>One file in a scan result, selectable inside its category.</summary>
public sealed class ScanItemViewModel : ObservableObject
{
    private bool _isIncluded = true;
    /// <summary>
    /// Called with this item and its new value; CategoryResult owners use it to react to per-file
    /// inclusion changes.
    /// </summary>
    private readonly Action<ScanItemViewModel, bool> _changed;

    public ScanItemViewModel(
        Scanning.ScannedFile file,
        string categoryName,
        DateTime nowUtc,
        Action<ScanItemViewModel, bool> changed)
    {
        File = file;
        CategoryName = categoryName;
        _changed = changed;

        FileName = System.IO.Path.GetFileName(file.FullPath);
        // GetDirectoryName returns null for a root path, so Folder becomes an empty string.
        Folder = System.IO.Path.GetDirectoryName(file.FullPath) ?? "";
        // Both age values are fixed at construction from the supplied nowUtc and do not advance
        // afterwards; a newest timestamp later than nowUtc gives a negative AgeDays.
        AgeDays = (nowUtc - file.NewestTimestampUtc).TotalDays;
        AgeText = Core.Formatting.Format.Age(nowUtc - file.NewestTimestampUtc);
        SizeText = Core.Formatting.Format.Bytes(file.Length);
    }

    public Scanning.ScannedFile File { get; }
    public string CategoryName { get; }
    public string FileName { get; }
    public string Folder { get; }
    public string FullPath => File.FullPath;
    public long Size => File.Length;
    public string SizeText { get; }
    public double AgeDays { get; }
    public string AgeText { get; }
    public string Reason => File.Reason;
    public string IncludeLabel => "Include " + FileName + ", " + SizeText;

    public bool IsIncluded
    {
        get => _isIncluded;
        set
        {
            // _changed runs only when Set returns true, so assigning the current value again
            // triggers no callback.
            if (Set(ref _isIncluded, value))
            {
                _changed(this, value);
            }
        }
    }
}

/// <summary>One category's share of a scan result.</summary>
public sealed class CategoryResult : ObservableObject
{
    private readonly IReadOnlyList<ScanItemViewModel> _items;
    private readonly Action<IEnumerable<ScanItemViewModel>, bool> _setInclusion;

    public CategoryResult(
        string name,
        string? description,
        string? location,
        IReadOnlyList<ScanItemViewModel> items,
        Action<IEnumerable<ScanItemViewModel>, bool> setInclusion)
    {
        Name = name;
        Description = description;
        Location = location;
        _items = items;
        _setInclusion = setInclusion;
        // TotalBytes covers every item regardless of inclusion and is fixed here, while SizeText
        // sums only the included items on each read.
        TotalBytes = items.Sum(i => i.Size);
    }

    public string Name { get; }
    public string? Description { get; }
    public string? Location { get; }
    public long TotalBytes { get; }
    public int FileCount => _items.Count;
    public string SizeText => Core.Formatting.Format.Bytes(_items.Where(i => i.IsIncluded).Sum(i => i.Size));

    public string CountText
    {
        get
        {
            var included = _items.Count(i => i.IsIncluded);
            // With 3 of 10 files included this gives "3 of " plus the formatted count of 10; with
            // all included, or with no items at all, it gives just the formatted count.
            return included == _items.Count
                ? Core.Formatting.Format.Count(_items.Count, "file")
                : $"{included:N0} of {Core.Formatting.Format.Count(_items.Count, "file")}";
        }
    }

    /// <summary>The description, the location and the total size found.</summary>
    public string InfoText =>
        $"{Description} Location: {Location}. Total found: {Core.Formatting.Format.Bytes(TotalBytes)}.";

    /// <summary>For a list summary; no state suffix, by design.</summary>
    public string AccessibleName => $"{Name}, {SizeText}, {CountText}";

    /// <summary>Mixed state reads as null, for a tri-state checkbox.</summary>
    public bool? IsIncluded
    {
        get
        {
            // An empty category counts as fully included, because 0 equals the item count of 0.
            var included = _items.Count(i => i.IsIncluded);
            return included == _items.Count ? true
                : included == 0 ? false
                : null;
        }
        // Both true and null include every item, and only false excludes them all, so a tri-state
        // box cycling to the mixed state selects everything.
        set => _setInclusion(_items, value != false);
    }

    /// <summary>
    /// Nothing here observes the items, so the owner must call Refresh after inclusion changes for
    /// bindings to reread these computed values; InfoText is left out because it depends only on
    /// fixed values.
    /// </summary>
    public void Refresh() => Raise(nameof(IsIncluded), nameof(SizeText), nameof(CountText),
        nameof(AccessibleName));
}
