/*
 * Shows an upgrade offer in a window bound to that offer and records which button closed it. Each
 * click handler sets Choice before calling Close, so callers read Choice and DontShowAgain after
 * the window closes. Closing the window any other way leaves Choice at Dismissed, its default
 * value.
 */
using System.Windows;
using System.Windows.Controls;
using Miravex.PcCare.Reminders.Upgrade;

namespace Miravex.PcCare.App.Views;

public partial class UpgradeDialog : Window
{
    public static readonly string DontShowLabel = "Turn off subscription offers";

    public UpgradeDialog(UpgradeOffer offer)
    {
        InitializeComponent();
        DialogScale.Apply(this);
        Offer = offer;
        DataContext = offer;

        // Offers that hand off to checkout, and critical ones, default focus to the calmer action.
        Loaded += (_, _) => (offer.OffersCheckout || offer.Kind == OfferKind.Critical ? SecondaryButton : PrimaryButton).Focus();
    }

    public UpgradeOffer Offer { get; }

    public UpgradeDialogChoice Choice { get; private set; }

    /// <summary>
    /// The opt-out counts only when the offer shows it, so a checked box is ignored otherwise.
    /// </summary>
    public bool DontShowAgain => Offer.ShowsReminderOptOut && DontShowBox.IsChecked == true;

    private void Primary_Click(object sender, RoutedEventArgs e)
    {
        Choice = UpgradeDialogChoice.Primary;
        Close();
    }

    private void Secondary_Click(object sender, RoutedEventArgs e)
    {
        Choice = UpgradeDialogChoice.Secondary;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Choice = UpgradeDialogChoice.Dismissed;
        Close();
    }
}

public enum UpgradeDialogChoice { Dismissed, Primary, Secondary }
