using System;
using System.Windows;
using System.Windows.Input;
using Miravex.PcCare.App.Views.Controls;
using Miravex.PcCare.Core.Legal;

namespace Miravex.PcCare.App.Views;

public partial class WelcomeDialog : Window
{
    public WelcomeDialog(bool offersInitiallyChecked, bool showIntro = true)
    {
        InitializeComponent();
        DialogScale.Apply(this);
        OffersBox.IsChecked = offersInitiallyChecked;
        // Kept apart from OffersChosen so callers can tell whether the user changed the
        // preselected state.
        OffersPreselected = offersInitiallyChecked;
        if (!showIntro)
        {
            // The agreements-only path skips the intro.
            ShowAgreements();
        }

        // The cast gives both branches of the conditional a common type.
        Loaded += (_, _) => (showIntro ? (UIElement)GetStartedButton : AgreeBox).Focus();

        // Escape backs out, the same as the exit buttons.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Exit_Click(this, new RoutedEventArgs());
            }
        };
    }

    /// <summary>
    /// Swaps the intro panel out for the agreements, animated. Used by the get-started button,
    /// and when the intro is skipped outright.
    /// </summary>
    public void ShowAgreements()
    {
        IntroPanel.Visibility = Visibility.Collapsed;
        AgreementPanel.Visibility = Visibility.Visible;
        Motion.EnterPage(AgreementPanel);
    }

    private void GetStarted_Click(object sender, RoutedEventArgs e)
    {
        ShowAgreements();
        // The panel has to be on screen before it can take focus, hence the deferred call.
        Dispatcher.BeginInvoke(new Func<bool>(AgreeBox.Focus), System.Windows.Threading.DispatcherPriority.Input);
    }

    public bool Accepted { get; private set; }

    public bool OffersChosen { get; private set; }

    /// <summary>Whether the offers checkbox was checked when the dialog first opened.</summary>
    public bool OffersPreselected { get; }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        // "I Agree" does nothing until the licence box is ticked. The dialog stays open.
        if (AgreeBox.IsChecked != true)
        {
            return;
        }

        Accepted = true;
        // The offers choice is read only on acceptance; exiting leaves OffersChosen false.
        OffersChosen = OffersBox.IsChecked == true;
        Close();
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        // Exit, Escape and both exit buttons all end here as not accepted.
        Accepted = false;
        Close();
    }

    // Every document link opens in the app's own viewer. Each handler marks the click handled.
    private void License_Click(object sender, RoutedEventArgs e) => OpenDocument(LegalDocumentKind.LicenseAgreement, e);

    private void Refund_Click(object sender, RoutedEventArgs e) => OpenDocument(LegalDocumentKind.RefundPolicy, e);

    private void Privacy_Click(object sender, RoutedEventArgs e) => OpenDocument(LegalDocumentKind.PrivacyPolicy, e);

    private void OpenDocument(LegalDocumentKind kind, RoutedEventArgs e)
    {
        e.Handled = true;

        // Opened on the dispatcher so it doesn't start re-entering the click.
        Dispatcher.BeginInvoke(() => DocumentViewerDialog.Show(kind, this));
    }
}
