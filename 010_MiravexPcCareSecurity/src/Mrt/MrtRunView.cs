namespace Miravex.PcCare.Security.Mrt;

/// <summary>
/// The latest run in MRT's log, whether PC Care started it, and the caption that says which run it is.
/// </summary>
public sealed record MrtRunView(MrtRun Run, bool IsFromLastPcCareLaunch, string Label);
