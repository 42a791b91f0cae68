/*
 * Fakes and a rig for the security services. SecurityRig holds one temp folder, fake locations,
 * fake process liveness, a state file and a SecurityOperationGate on a fixed clock. Its Defender
 * and Mrt factories build services that share that gate, so tests can read what a service left in
 * the gate and in the state file. FakeRunner and FakeVerifier record their calls for later
 * assertions.
 */
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Core.Storage;
using Miravex.PcCare.Security.Defender;
using Miravex.PcCare.Security.Execution;
using Miravex.PcCare.Security.Mrt;
using Miravex.PcCare.Security.Operations;

namespace Miravex.PcCare.Tests.Security;

/// <summary>
/// One instance serves as both the status source and the detection source, returning the values it
/// was built with.
/// </summary>
internal sealed class FakeDefender(DefenderStatus status, DetectionHistory history)
    : IDefenderStatusSource, IDefenderDetectionSource
{
    public DefenderStatus ReadStatus() => status;
    public DetectionHistory ReadDetections() => history;

    /// <summary>
    /// The smallest status that reads as Active: normal mode and signature version 1.1.
    /// </summary>
    public static DefenderStatus Active() => DefenderStatusInterpreter.Interpret(
        new Dictionary<string, object?> { ["AMRunningMode"] = "Normal", ["AntivirusSignatureVersion"] = "1.1" },
        StatusQueryProblem.None);
}

/// <summary>Answers one result and remembers that it was asked.</summary>
internal sealed class FakeRunner(ToolRunResult result) : IToolRunner
{
    public List<ToolCommand> Runs { get; } = [];

    public Task<ToolRunResult> RunAsync(ToolCommand command, Action<ToolProcessInfo>? onStarted = null, CancellationToken stopWaiting = default)
    {
        Runs.Add(command);
        // Reports the fixed process id 4242, so code that records the started process has a value.
        onStarted?.Invoke(new ToolProcessInfo(4242, null));
        return Task.FromResult(result);
    }

    /// <summary>
    /// Elevated runs go through RunAsync, so Runs holds both kinds and showWindow is ignored.
    /// </summary>
    public Task<ToolRunResult> RunElevatedAsync(ToolCommand command, bool showWindow = false, Action<ToolProcessInfo>? onStarted = null, CancellationToken stopWaiting = default)
        => RunAsync(command, onStarted, stopWaiting);
}

/// <summary>
/// Every Verify call gives the same verdict and version. Verified lists the paths asked about, and
/// HoldsReleased counts disposed holds.
/// </summary>
internal sealed class FakeVerifier(bool trusted, string version = "5.120.24040.1") : IExecutableVerifier
{
    public List<string> Verified { get; } = [];
    public int HoldsReleased { get; private set; }

    public VerifiedExecutable Verify(string path, string? expectedOriginalFileName)
    {
        Verified.Add(path);
        // The reason is empty when trusted; otherwise it is the text the scan tests look for.
        return new VerifiedExecutable(
            new ExecutableIdentity(trusted, path, "CN=Microsoft Corporation", version, trusted ? "" : "It isn't signed by Microsoft."),
            new Hold(this));
    }

    private sealed class Hold(FakeVerifier owner) : IDisposable
    {
        /// <summary>
        /// Each Dispose call counts, so disposing one hold twice counts twice.
        /// </summary>
        public void Dispose() => owner.HoldsReleased++;
    }
}

/// <summary>Windows' folders under a test root; only the listed files exist.</summary>
internal sealed class FakeLocations(string root) : ISystemLocations
{
    /// <summary>
    /// Paths match without regard to case, as on Windows file systems.
    /// </summary>
    public HashSet<string> Files { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Links { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Directories { get; } = [];

    public string WindowsDirectory => Path.Combine(root, "Windows");
    public string ProgramData => Path.Combine(root, "ProgramData");
    public string? ProgramFiles64 { get; set; } = Path.Combine(root, "Program Files");
    public bool Is64BitProcess { get; set; } = true;
    public bool Is64BitOperatingSystem { get; set; } = true;
    public string? DefenderServiceImagePath { get; set; }

    public string PlatformFolder(string version) => Path.Combine(ProgramData, "Microsoft", "Windows Defender", "Platform", version);

    public bool FileExists(string path) => Files.Contains(path);
    public bool IsReparsePoint(string path) => Links.Contains(path);
    /// <summary>
    /// Returns only direct children, meaning entries whose parent folder equals the given path.
    /// </summary>
    public IEnumerable<string> GetDirectories(string path) =>
        Directories.Where(d => string.Equals(Path.GetDirectoryName(d), path, StringComparison.OrdinalIgnoreCase));
}

/// <summary>Processes are alive only when listed; this process is 100.</summary>
internal sealed class FakeLiveness : IProcessLiveness
{
    public HashSet<int> Alive { get; } = [];
    /// <summary>
    /// Process 100 stands for this process and has no start time. IsAlive ignores the start time.
    /// </summary>
    public (int ProcessId, DateTimeOffset? StartedAt) Current => (100, null);
    public bool IsAlive(int processId, DateTimeOffset? startedAt) => Alive.Contains(processId);
}

/// <summary>
/// Only GetUtcNow is overridden, so every reading of this clock gives the same moment.
/// </summary>
internal sealed class FixedClock(DateTimeOffset now) : TimeProvider
{
    public override DateTimeOffset GetUtcNow() => now;
}

/// <summary>Everything a security service needs, on fakes and a state file in a temp folder.</summary>
internal sealed class SecurityRig : IDisposable
{
    /// <summary>
    /// A fixed moment shared by the rig's clocks and by the tests.
    /// </summary>
    public static readonly DateTimeOffset Now = new(2025, 3, 10, 12, 0, 0, TimeSpan.Zero);

    public TempFolder Temp { get; } = new();
    public FakeLocations Locations { get; }
    public FakeLiveness Liveness { get; } = new();
    public SecurityOperationGate Gate { get; }
    public LockedJsonFile<SecurityState> State { get; }

    /// <summary>
    /// Locations and State need the temp path, and the gate needs the state file, the liveness fake
    /// and the clock, hence this order.
    /// </summary>
    public SecurityRig()
    {
        Locations = new FakeLocations(Temp.Path);
        State = new LockedJsonFile<SecurityState>(Temp.File("security.json"));
        Gate = new SecurityOperationGate(State, Liveness, new FixedClock(Now));
    }

    /// <summary>
    /// A new locator is built on each use over the same Locations, so files a test adds later are
    /// still seen.
    /// </summary>
    public TrustedToolLocator Locator => new(Locations);

    public DefenderService Defender(FakeDefender defender, IExecutableVerifier verifier, IToolRunner runner, IToolAccess? access = null) =>
        new(defender, defender, Locator, verifier, runner, Gate, new QuietLog(), new FixedClock(Now), toolAccess: access);

    /// <summary>
    /// No clock is passed here. Without a given runner, one that exits with no code is used.
    /// </summary>
    public MrtService Mrt(IExecutableVerifier verifier, IToolRunner? runner = null, IToolAccess? access = null) =>
        new(Locator, verifier, runner ?? new FakeRunner(new(ToolRunStatus.Exited)), Gate, Locations, new QuietLog(), toolAccess: access);

    public void Dispose() => Temp.Dispose();
}
