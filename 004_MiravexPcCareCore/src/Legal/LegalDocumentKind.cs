/*
 * Lists four kinds of legal document: licence, terms, privacy and refund.
 */
using Miravex.PcCare.Core.Configuration;

namespace Miravex.PcCare.Core.Legal;

public enum LegalDocumentKind
{
    LicenseAgreement,
    TermsAndConditions,
    PrivacyPolicy,
    RefundPolicy,
}
