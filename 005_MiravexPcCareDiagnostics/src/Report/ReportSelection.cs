namespace Miravex.PcCare.Diagnostics.Report;

/// <summary>Which sections to include and how to redact them.</summary>
public sealed record ReportSelection(bool Events, bool Connections, bool ScanResults,
    RedactionOptions Redaction);
