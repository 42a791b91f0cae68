namespace Miravex.PcCare.Core.Legal;

public sealed record LegalDocument(LegalDocumentKind Kind, string Title, string Version, string Text);

/// <summary>The legal texts shipped inside this assembly, at the versions AgreementStore records.</summary>
public static class LegalDocuments
{
    public static LegalDocument Get(LegalDocumentKind kind)
    {
        (string title, string version, string resource) = kind switch
        {
            LegalDocumentKind.LicenseAgreement => ("License Agreement", "LT-2026-10-06-R1", "LicenseTerms.txt"),
            LegalDocumentKind.TermsAndConditions => ("Terms and Conditions", "LT-2026-10-06-R1", "LicenseTerms.txt"),
            LegalDocumentKind.PrivacyPolicy => ("Privacy Policy", "PP-2026-10-06-R2", "PrivacyPolicy.txt"),
            LegalDocumentKind.RefundPolicy => ("Refund Policy", "RC-2026-10-06-R2", "RefundPolicy.txt"),
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };

        using Stream stream = typeof(LegalDocuments).Assembly.GetManifestResourceStream("Miravex.PcCare.Core.Legal." + resource)
            ?? throw new InvalidOperationException($"The {title} text is missing from the build.");
        using var reader = new StreamReader(stream);
        return new LegalDocument(kind, title, version, reader.ReadToEnd());
    }
}
