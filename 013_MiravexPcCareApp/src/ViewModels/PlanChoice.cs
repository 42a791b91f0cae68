using Miravex.PcCare.App.Mvvm;
using Miravex.PcCare.Core.Configuration;
using Miravex.PcCare.Licensing;

namespace Miravex.PcCare.App.ViewModels;

/// <summary>
/// One plan card on the Subscription page: what the configuration says about the plan until the
/// server's live answer replaces the price, and whether the person has picked it.
/// </summary>
public sealed class PlanChoice : ObservableObject
{
    private bool _isSelected;
    private string _display;
    private string _interval;
    private long? _amountCents;
    private string _currency;
    private YearlySavings? _savings;

    public PlanChoice(PlanOption option, bool isSelected)
    {
        Id = option.Id;
        Label = option.Label;
        _display = option.Display;
        _interval = option.Interval;
        _amountCents = option.AmountCents;
        _currency = option.Currency;
        _isSelected = isSelected;
    }

    /// <summary>Raised when this card becomes the selected one, so the page can clear the others.</summary>
    public event EventHandler? Selected;

    /// <summary>The server's plan id, the same in the configuration and at checkout.</summary>
    public string Id { get; }

    /// <summary>The card's name, e.g. "Monthly".</summary>
    public string Label { get; }

    /// <summary>The price as shown, e.g. "$5/month".</summary>
    public string Display { get => _display; private set => Set(ref _display, value); }

    /// <summary>"month" or "year".</summary>
    public string Interval
    {
        get => _interval;
        private set { if (Set(ref _interval, value)) Raise(nameof(IsYearly)); }
    }

    public bool IsYearly => Interval == "year";

    public long? AmountCents { get => _amountCents; private set => Set(ref _amountCents, value); }

    public string Currency { get => _currency; private set => Set(ref _currency, value); }

    /// <summary>What the yearly plan saves against twelve monthly payments; null on every other card.</summary>
    public YearlySavings? Savings
    {
        get => _savings;
        private set { if (Set(ref _savings, value)) Raise(nameof(HasSavings), nameof(SavingsBadge)); }
    }

    public bool HasSavings => Savings is not null;

    /// <summary>The "Best value" badge, shown only beside a savings figure.</summary>
    public string? SavingsBadge => Savings is null ? null : YearlySavings.Badge;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Only becoming selected is announced; a card being cleared raises nothing further.
            if (Set(ref _isSelected, value) && value)
            {
                Selected?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>Checks out this card's plan; set by the page once the card exists.</summary>
    public AsyncRelayCommand? SubscribeCommand { get; set; }

    /// <summary>Takes the price, currency and interval from the server's current answer for this plan.</summary>
    public void Update(PlanInfo live)
    {
        Display = live.Display;
        AmountCents = live.Amount;
        Currency = live.Currency;
        Interval = live.Interval;
    }

    public void SetSavings(YearlySavings? savings) => Savings = savings;
}
