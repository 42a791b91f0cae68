/*
 * Wraps one browser profile for a selectable list, showing its display name, giving screen readers
 * a name that joins the browser and profile names, and holding a selection flag that raises change
 * notifications.
 */
using Miravex.PcCare.App.Mvvm;
using Miravex.PcCare.Browsers;
using Miravex.PcCare.Licensing;
namespace Miravex.PcCare.App.ViewModels;

/// <summary>One browser profile in a selectable list.</summary>
public sealed class ProfileOption : ObservableObject
{
    public ProfileOption(BrowserProfile profile) => Profile = profile;

    public BrowserProfile Profile { get; }
    public string DisplayName => Profile.DisplayName;
    public string AccessibleName => $"{Profile.Browser.Name}, profile {Profile.DisplayName}";

    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
}
