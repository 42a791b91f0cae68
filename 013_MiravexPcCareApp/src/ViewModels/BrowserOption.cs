using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Miravex.PcCare.App.Mvvm;
using Miravex.PcCare.App.Services;
using Miravex.PcCare.Browsers;
using Miravex.PcCare.Cleanup;

namespace Miravex.PcCare.App.ViewModels;

/// <summary>One browser row in the options list, with its profiles nested underneath.</summary>
/// <remarks>
/// Keeping a plain row per browser with the profiles beneath it lets the view show a
/// browser carrying several accounts as one block, rather than the same icon repeated
/// once per profile with no way to tell which rows belong together.
/// </remarks>
public sealed class BrowserOption : ObservableObject
{
    private bool _isRunning;
    private string _state = "";

    public BrowserOption(
        DetectedBrowser detected,
        string? executable,
        bool isDefault,
        IShellService shell,
        Action<string> report)
    {
        Definition = detected.Definition;
        Problem = detected.Problem;
        Executable = executable;
        IsDefault = isDefault;
        Icon = FileIcons.For(executable);
        Pages = BrowserLocator.PagesFor(detected.Definition);

        Profiles = new ObservableCollection<ProfileOption>(detected.Profiles.Select(p => new ProfileOption(p)));

        // The browser itself has no "apply" of its own, but its row still needs to say
        // whether anything under it is chosen, so every change to a profile refreshes
        // the browser's switch and its selection text.
        foreach (var option in Profiles)
        {
            // The handler reacts to every property a profile raises, not only its selection, so
            // the browser's text is refreshed more often than strictly needed.
            option.PropertyChanged += (_, _) => Raise(nameof(IsSelected), nameof(SelectionText));
        }

        // Every open command is disabled while no executable was found, and OpenPage checks again
        // in case it is called anyway.
        OpenCommand = new RelayCommand(() => OpenPage(null, ""), () => Executable is not null);
        OpenSettingsCommand = new RelayCommand(() => OpenPage(Pages.Settings, "its settings"), () => Executable is not null);
        OpenDownloadsCommand = new RelayCommand(() => OpenPage(Pages.Downloads, "its downloads"), () => Executable is not null);
        OpenPrivacyCommand = new RelayCommand(() => OpenPage(Pages.Privacy, "its privacy settings"), () => Executable is not null);
        return;

        void OpenPage(string? page, string what)
        {
            // A failed start and a missing executable get the same message, pointing the user to
            // the Start menu rather than giving a reason.
            if (Executable is null || !shell.StartProgram(Executable, page))
            {
                report($"{Name} couldn't be opened from PC Care. Open it from the Start menu instead.");
                return;
            }

            // A null page opens the browser on its own, so the "what" text is only used when a
            // specific page was asked for.
            report(page is null
                ? $"Opened {Name}."
                : $"Opened {what} in {Name}. Changes there are made in {Name}, not in PC Care.");
        }
    }

    public BrowserDefinition Definition { get; }
    public string Name => Definition.Name;
    public string? Problem { get; }
    public string? Executable { get; }
    public bool IsDefault { get; }
    public System.Windows.Media.ImageSource? Icon { get; }
    public bool HasIcon => Icon is not null;
    public BrowserPages Pages { get; }

    public ObservableCollection<ProfileOption> Profiles { get; }

    public bool HasSeveralProfiles => Profiles.Count > 1;

    /// <summary>
    /// Whether there is anything here to pick at all. A browser with no profiles has
    /// nothing for a tri-state switch to act on, so the switch is disabled against it.
    /// </summary>
    public bool CanSelect => Profiles.Count > 0;

    public ICommand OpenCommand { get; }

    public ICommand OpenSettingsCommand { get; }

    public ICommand OpenDownloadsCommand { get; }

    public ICommand OpenPrivacyCommand { get; }

    /// <summary>
    /// The state of the whole browser, which doubles as the state of the switch next to it.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Derived rather than stored: the profiles are the real state, and keeping a separate
    /// flag for the browser would only be another thing to fall out of step with them.
    /// </para>
    /// <para>
    /// <see langword="null"/> (the indeterminate state) while some profiles are chosen and
    /// others aren't, so the switch can show it is in between instead of pretending one way
    /// or the other.
    /// </para>
    /// </remarks>
    public bool? IsSelected
    {
        get
        {
            // Profiles.All is true on an empty list, so the count check keeps a browser with no
            // profiles at false instead of showing it as fully chosen.
            if (Profiles.All(p => p.IsSelected) && Profiles.Count > 0)
            {
                return true;
            }

            // None chosen gives false and some chosen gives null; all chosen was already caught
            // above.
            return Profiles.Any(p => p.IsSelected) ? null : false;
        }
        set
        {
            // Clicking the browser's switch chooses or clears every profile under it.
            // Only an explicit "off" clears them; anything else chooses them all, since
            // only the profiles themselves can put the browser in between.
            var wanted = value != false;
            foreach (var option in Profiles)
            {
                option.IsSelected = wanted;
            }

            // Each profile change already raises these once per profile; this raise covers the
            // case where the browser has no profiles, so nothing else would fire.
            Raise(nameof(IsSelected), nameof(SelectionText));
        }
    }

    public string SelectionText
    {
        get
        {
            var chosen = Profiles.Count(p => p.IsSelected);
            // With one profile the count would read "1 of 1", so a single profile gets a plain
            // selected or not selected instead.
            if (Profiles.Count > 1)
            {
                return $"{chosen:N0} of {Profiles.Count:N0} profiles selected";
            }

            // With no profiles, chosen is 0, so this reads "Not selected".
            return chosen == 1 ? "Selected" : "Not selected";
        }
    }

    /// <summary>
    /// The profiles on one line, for the write-up below the browser's name.
    /// </summary>
    /// <remarks>
    /// A single profile is named on its own. Up to three are all listed; beyond that the
    /// first two are named and the rest are counted.
    /// </remarks>
    public string ProfilesLine
    {
        get
        {
            // For example, five profiles named A to E give "5 profiles: A, B and 3 more".
            return Profiles.Count switch
            {
                0 => "No profiles found",
                1 => $"Profile: {Profiles[0].DisplayName}",
                <= 3 => $"{Profiles.Count:N0} profiles: " + string.Join(", ", Profiles.Select(p => p.DisplayName)),
                _ => $"{Profiles.Count:N0} profiles: " + string.Join(", ", Profiles.Take(2).Select(p => p.DisplayName)) + $" and {Profiles.Count - 2:N0} more",
            };
        }
    }

    public string State
    {
        get => _state;
        set => Set(ref _state, value);
    }

    public bool IsRunning
    {
        get => _isRunning;
        set
        {
            // StatusChip is only raised when the running flag actually changes, so repeated writes
            // of the same value don't refresh the chip.
            if (Set(ref _isRunning, value))
            {
                Raise(nameof(StatusChip));
            }
        }
    }

    public string StatusChip => IsRunning ? "Open" : "Closed";

    /// <summary>
    /// The name for this browser's expander control, read aloud in full.
    /// </summary>
    public string DetailsName => $"{Name} details: profiles and settings";
}
