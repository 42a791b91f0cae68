namespace Miravex.PcCare.Browsers.Sqlite;

/// <summary>Why a browser database couldn't be used.</summary>
public enum DatabaseProblem
{
    Missing,
    InUse,
    Damaged,
    AccessDenied,
    Unsupported,
}
