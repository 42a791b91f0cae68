namespace Miravex.PcCare.Security.Execution;

/// <summary>Verifies a specific tool executable before it may be launched elevated.</summary>
public interface IExecutableVerifier
{
    /// <param name="path">Exact full path the caller intends to launch (no wildcards).</param>
    /// <param name="expectedOriginalFileName">Compiled original filename recorded by the source that supplied this path.</param>
    VerifiedExecutable Verify(string path, string? expectedOriginalFileName);
}
