namespace Miravex.PcCare.Security.Execution;

/// <summary>
/// A verified tool and the fixed arguments it runs with. The runner disposes <see cref="Executable"/>, which
/// releases its hold, once the start has returned.
/// </summary>
public sealed record ToolCommand(VerifiedExecutable Executable, IReadOnlyList<string> Arguments);
