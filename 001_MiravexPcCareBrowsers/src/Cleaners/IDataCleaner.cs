namespace Miravex.PcCare.Browsers.Cleaners;

/// <summary>One category of data for one engine family: measured first, then removed.</summary>
internal interface IDataCleaner
{
    DataCategory Category { get; }

    /// <summary>Reads only; nothing is changed.</summary>
    CategoryAnalysis Analyze(BrowserProfile profile, ResolvedRange range, CancellationToken cancellationToken);

    CategoryResult Clean(BrowserProfile profile, ResolvedRange range, CancellationToken cancellationToken);
}
