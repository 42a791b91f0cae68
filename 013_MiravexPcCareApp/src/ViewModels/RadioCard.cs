using System.Windows;
using Miravex.PcCare.App.Mvvm;
using Miravex.PcCare.Controls;

namespace Miravex.PcCare.App.ViewModels;

/// <summary>One card that can switch one wireless radio, and the "open its Windows settings" half of the same card.</summary>
public sealed partial class RadioCard : ObservableObject
{
    private readonly MyPcControlsViewModel _owner;
    private bool _isChanging;
    /// <summary>
    /// Starts unavailable with no on/off value, so the card reads "Unavailable" and can't change
    /// until a real status arrives.
    /// </summary>
    private ToggleStatus _status = new(ControlAvailability.Unavailable, null, "");
    private string _extra = "";

    public RadioCard(MyPcControlsViewModel owner, RadioType type, string name, string glyph, string settingsPage)
    {
        _owner = owner;
        Type = type;
        Name = name;
        Glyph = glyph;
        OpenSettingsCommand = new RelayCommand(() => owner.OpenSettings(settingsPage, name));
    }

    public RadioType Type { get; }
    public string Name { get; }
    public string Glyph { get; }
    public System.Windows.Input.ICommand OpenSettingsCommand { get; }

    public ToggleStatus Status
    {
        get => _status;
        set
        {
            if (Set(ref _status, value))
            {
                Raise(nameof(IsOn), nameof(CanChange), nameof(StatusText), nameof(Explanation),
                      nameof(HasExplanation), nameof(IsKnown), nameof(ShowStatusText));
            }
        }
    }

    /// <summary>
    /// The words beside the switch. While it is a switch they would say the same thing twice, so they only show
    /// for the two states a switch cannot carry: changing, and unknown.
    /// </summary>
    public bool ShowStatusText => !IsKnown || IsChanging;

    public bool CanChange => Status.CanChange && !IsChanging;

    public string StatusText => IsChanging ? "Changing…"
        : Status.IsOn is { } on ? (on ? "On" : "Off") : "Unavailable";

    public string Explanation => PcControls.Explain(Status.Availability, Status.Detail);
    /// <summary>
    /// The explanation is hidden for an unknown state even when Explain returns text.
    /// </summary>
    public bool HasExplanation => Status.Availability != ControlAvailability.Unknown && Explanation.Length > 0;

    /// <summary>Some radios say something else worth saying, about the connection or the mode it is in.</summary>
    public string Extra
    {
        get => _extra;
        set => Set(ref _extra, value);
    }

    public bool IsOn
    {
        // An unknown state shows the switch as off.
        get => Status.IsOn ?? false;
        set
        {
            // A change is only requested when the value differs and the radio allows changing. The
            // call is not awaited, and the owner is expected to update Status and IsChanging.
            if (value != IsOn && CanChange)
            {
                _owner.ChangeRadioAsync(this, value);
            }

            // The binding just rewrote the switch; raising afterwards puts it back to what the status says, rather
            // than leaving it showing a state the PC may never reach.
            Application.Current?.Dispatcher.BeginInvoke(() => Raise(nameof(IsOn)));
        }
    }

    public bool IsChanging
    {
        get => _isChanging;
        set
        {
            if (Set(ref _isChanging, value))
            {
                Raise(nameof(CanChange), nameof(StatusText), nameof(ShowStatusText));
            }
        }
    }
}
