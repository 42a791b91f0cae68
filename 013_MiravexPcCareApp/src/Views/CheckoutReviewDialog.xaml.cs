/*
 * Fills a pre-payment summary from a plan, an optional receipt address and optional yearly
 * savings, then hands the user's decision back through DialogResult. All text is set once in the
 * constructor and never refreshed. The legal links open each document modally with this dialog as
 * owner.
 */
using System.Windows;
using Miravex.PcCare.Core.Configuration;
using Miravex.PcCare.Core.Legal;
using Miravex.PcCare.Licensing;

namespace Miravex.PcCare.App.Views;

/// <summary>Pre-payment summary for a self-serve purchase (plan, price, renewal, tax, receipts).</summary>
public partial class CheckoutReviewDialog : Window
{
    public CheckoutReviewDialog(Miravex.PcCare.Licensing.PlanInfo plan, string? receiptEmail, YearlySavings? savings = null)
    {
        InitializeComponent();
        DialogScale.Apply(this);
        Window? owner = Application.Current?.MainWindow;
        // The main window becomes the owner only while it is visible; otherwise the dialog has no
        // owner.
        Owner = owner is { IsVisible: true } ? owner : null;

        // Example: Name "Pro" with Label "Yearly" gives "Pro — Yearly"; a blank Label shows just
        // "Pro".
        PlanName.Text = string.IsNullOrWhiteSpace(plan.Label) ? plan.Name : $"{plan.Name} — {plan.Label}";
        Price.Text = plan.Display;
        System.Windows.Automation.AutomationProperties.SetName(Price, $"Price: {plan.Display}");

        // The estimated yearly saving, shown only for a yearly plan.
        if (savings != null && plan.Interval == "year")
        {
            // Unless both conditions hold, Savings and Equivalent keep the visibility set in the
            // markup.
            Savings.Text = savings.Headline;
            Equivalent.Text = savings.Equivalent;
            Savings.Visibility = Visibility.Visible;
            Equivalent.Visibility = Visibility.Visible;
        }

        Renewal.Text = plan.Renewal;
        Cancellation.Text = plan.Cancellation;
        Tax.Text = plan.TaxMayApply
            ? "Sales tax or VAT may be added on the payment page where it applies. The total is shown there before you pay."
            : "The payment page shows the total before you pay.";
        // Only null selects the generic wording; any other string, even a blank one, is placed
        // into the sentence.
        Receipts.Text = receiptEmail is null
            ? "3. Receipts and subscription messages are emailed to your account's address."
            : $"3. Receipts and subscription messages are emailed to {receiptEmail}.";

        Loaded += (_, _) => CancelButton.Focus(); // lands on the safe action
    }

    /// <summary>
    /// Setting DialogResult closes a dialog opened with ShowDialog, which then returns this value.
    /// </summary>
    private void Continue_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Terms_Click(object sender, RoutedEventArgs e) => DocumentViewerDialog.Show(LegalDocumentKind.TermsAndConditions, this);
    private void Privacy_Click(object sender, RoutedEventArgs e) => DocumentViewerDialog.Show(LegalDocumentKind.PrivacyPolicy, this);
    private void Refund_Click(object sender, RoutedEventArgs e) => DocumentViewerDialog.Show(LegalDocumentKind.RefundPolicy, this);
}
