namespace Miravex.PcCare.Diagnostics.Network;

/// <summary>
/// Maps a connection's owning process id to the process name.
///
/// A process that cannot be named is omitted from the result, never an
/// empty string.
/// </summary>
public interface IProcessNameSource
{
    /// <summary>
    /// One snapshot of every named process on the PC, keyed by id. A process
    /// that refuses to be queried is simply absent — not an error, not a
    /// blank name.
    /// </summary>
    IReadOnlyDictionary<int, string> Snapshot();
}
