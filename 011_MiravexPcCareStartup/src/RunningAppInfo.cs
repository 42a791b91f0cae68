namespace Miravex.PcCare.Startup;

/// <summary>Running-process counts for a startup app: all processes, and those with windows.</summary>
public sealed record RunningAppInfo(int Processes, int WithWindows);
