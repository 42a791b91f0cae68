using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Miravex.PcCare.App.Views;

/// <summary>A small question dialog with any number of buttons, replacing <c>MessageBox.Show</c> so the
/// confirmations and sign-in prompts match the rest of the app. The last button is the Cancel choice
/// (<c>Esc</c> activates it).</summary>
public partial class ChoiceDialog : Window
{
    /// <summary>Shows the dialog and returns the index of the button that closed it.</summary>
    public static int Show(string title, string body, string? detail, params string[] buttons)
    {
        Window? mainWindow = Application.Current?.MainWindow;
        Window? owner = mainWindow is { IsVisible: true } ? mainWindow : null;
        // With no visible main window the dialog centres on the screen, since CenterOwner needs an
        // owner.
        var dialog = new ChoiceDialog(title, body, detail, buttons) { Owner = owner };
        if (owner is null) dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.ShowDialog();
        // Closing by the title bar or Alt+F4 leaves Choice at -1; Esc returns the last index.
        return dialog.Choice;
    }

    /// <summary>The index of the clicked button (in the order they were passed to <see cref="Show"/>).</summary>
    public int Choice { get; private set; } = -1;

    private ChoiceDialog(string title, string body, string? detail, IReadOnlyList<string> buttons)
    {
        InitializeComponent();
        DialogScale.Apply(this);
        Title = "Miravex PC Care";
        Heading.Text = title;
        Body.Text = body;
        Detail.Text = detail ?? "";
        Detail.Visibility = string.IsNullOrWhiteSpace(detail) ? Visibility.Collapsed : Visibility.Visible;
        AutomationProperties.SetName(this, title);

        // With no buttons Choice can only be -1; with one button that button is both primary and
        // Cancel.
        for (int i = 0; i < buttons.Count; i++)
        {
            // Each click handler captures its own copy of the index; capturing i would give every
            // button the final value of the loop variable.
            int index = i;
            var button = new Button { Content = buttons[i], Margin = new Thickness(10, 0, 0, 8), MinWidth = 120,
                                      IsCancel = i == buttons.Count - 1 };
            // FindResource throws if "Button.Primary" is not in scope.
            if (i == 0) button.Style = (Style)FindResource("Button.Primary"); // the dialog's main action
            button.Click += (_, _) => { Choice = index; Close(); };
            Buttons.Children.Add(button);
        }
        Loaded += (_, _) =>
        {
            // Focus starts on the last (Cancel) button, so Enter does not trigger the main action.
            var last = Buttons.Children.Count > 0 ? Buttons.Children[^1] as Button : null; // the Cancel button
            last?.Focus();
        };
    }
}
