using System.Windows;
using Miravex.PcCare.Core.Legal;

namespace Miravex.PcCare.App.Views;

/// <summary>A legal document (terms, privacy, refund policy) shown in a modal dialog, opened from the sign-in dialog
/// and checkout.</summary>
public partial class DocumentViewerDialog : Window
{
    public DocumentViewerDialog(LegalDocument document, Window? owner)
    {
        InitializeComponent();
        DialogScale.Apply(this);
        DataContext = document;
        // A hidden owner is dropped, so the viewer still opens when called before the main window
        // shows.
        Owner = owner is { IsVisible: true } ? owner : null;
        Loaded += (_, _) => Body.Focus(); // for keyboard and screen-reader users to read from
    }

    /// <summary>Opens the document of the given kind, modally over <paramref name="owner"/> or the main window.</summary>
    public static void Show(LegalDocumentKind kind, Window? owner = null) =>
        new DocumentViewerDialog(LegalDocuments.Get(kind), owner ?? Application.Current?.MainWindow).ShowDialog();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
