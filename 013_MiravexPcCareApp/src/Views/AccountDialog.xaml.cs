using System.Windows;
using System.Windows.Controls;
using Miravex.PcCare.App.ViewModels;

namespace Miravex.PcCare.App.Views;

/// <summary>Code-behind for <see cref="AccountDialog"/> — wires the view-model to the dialog's lifecycle
/// (close, focus, and button handlers). The dialog is driven by <see cref="AccountDialogViewModel"/>.</summary>
public partial class AccountDialog : Window
{
    private readonly AccountDialogViewModel _viewModel;

    public AccountDialog(AccountDialogViewModel viewModel)
    {
        InitializeComponent();
        // Scaling runs right after InitializeComponent, while Width and MinWidth still hold the
        // values set in XAML and before the window is shown.
        DialogScale.Apply(this);
        DataContext = _viewModel = viewModel;

        Window? owner = Application.Current?.MainWindow;
        // A hidden or absent main window is never made the owner; a null owner lets the dialog
        // open on its own.
        Owner = owner is { IsVisible: true } ? owner : null;

        // Setting DialogResult closes a modal dialog by itself; the explicit Close also covers a
        // window opened without ShowDialog.
        _viewModel.Completed += (_, _) => { DialogResult = true; Close(); };
        // The focus call is queued at Input priority, so it runs after the current layout and
        // binding updates rather than inside the view-model's call.
        _viewModel.FocusRequested += (_, field) => Dispatcher.BeginInvoke(new Func<bool?>(() => FieldFor(field)?.Focus()),
            System.Windows.Threading.DispatcherPriority.Input);

        Loaded += (_, _) =>
        {
            // Focus the mode's first field (the create form opens on Name; the others on email).
            (_viewModel.IsRegister ? NameBox : EmailBox).Focus();
        };
    }

    /// <summary>The text box a validation <c>FocusField</c> key refers to, if any.</summary>
    private TextBox? FieldFor(string field) => field switch
    {
        "Name" => NameBox,
        "Email" => EmailBox,
        "Phone" or "PhoneNumber" => PhoneBox,
        "Code" => CodeBox,
        _ => null,
    };

    private async void Primary_Click(object sender, RoutedEventArgs e)
    {
        // A second click during an in-flight request is ignored, so PrimaryAsync never runs twice
        // at once.
        if (_viewModel.IsBusy) return;
        await _viewModel.PrimaryAsync();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // While busy, Cancel and Esc leave the dialog open; setting DialogResult to false would
        // close it mid-request.
        if (!_viewModel.IsBusy) DialogResult = false;
    }

    private void Privacy_Click(object sender, RoutedEventArgs e) =>
        DocumentViewerDialog.Show(Core.Legal.LegalDocumentKind.PrivacyPolicy, this);
}
