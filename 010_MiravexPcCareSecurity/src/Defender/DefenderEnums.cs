namespace Miravex.PcCare.Security.Defender;

/// <summary>Which situation the device is in. Orthogonal to (not a subcase of) health or whether a scan can run.</summary>
public enum DefenderAvailability
{
    /// <summary>The engine is running and actively enforcing.</summary>
    Active,

    /// <summary>Another antivirus is active and Defender runs passively.</summary>
    Passive,

    /// <summary>Installed but stopped or disabled.</summary>
    NotRunning,

    /// <summary>A readable state we recognize as neither running nor planned-to-run.</summary>
    Unrecognized,

    /// <summary>Defender isn't installed or its status can't be read.</summary>
    Unavailable
}

/// <summary>The kind of scan one operation performs.</summary>
public enum DefenderScanKind
{
    /// <summary>
    /// Numbered from 0 in declaration order (Quick = 0). Inserting or reordering changes any value
    /// stored or compared as an integer.
    /// </summary>
    Quick,
    Full,
    Folder
}

/// <summary>What a finished Defender scan's own result lines reported.</summary>
public enum ScanOutcomeKind
{
    /// <summary>Completed and the result says no threat action was taken.</summary>
    NoThreatsReported,

    /// <summary>Completed and the result reports threat action.</summary>
    ThreatsReported,

    /// <summary>Completed, but the result reports threat actions that still need attention.</summary>
    CompletedNeedsAttention,

    /// <summary>Completed, but its exit result couldn't be confirmed.</summary>
    CompletedResultUnavailable,

    /// <summary>Couldn't start (denied or failed); nothing observed.</summary>
    CouldNotStart,

    /// <summary>The runner couldn't report an outcome for some other reason.</summary>
    OutcomeUnavailable
}

/// <summary>What the definition-update operation reported when it finished.</summary>
public enum UpdateOutcomeKind
{
    /// <summary>Newer definitions were installed.</summary>
    Updated,

    /// <summary>The definitions were already current.</summary>
    NoNewerVersion,

    /// <summary>Completed, but the resulting version couldn't be confirmed.</summary>
    CompletedUnverified,

    /// <summary>The update reported a failure.</summary>
    Failed,

    /// <summary>Couldn't start (denied, not found, or failed); nothing observed.</summary>
    CouldNotStart
}

/// <summary>Why the live current-status reader couldn't produce a reading. It says which kind of thing went
/// unknown this time.</summary>
public enum StatusQueryProblem
{
    /// <summary>The query ran.</summary>
    None,

    /// <summary>Windows has no Defender to read.</summary>
    NotInstalled,

    /// <summary>The reader was denied access.</summary>
    AccessDenied,

    /// <summary>Couldn't be reached, or said something we don't recognize.</summary>
    Failed
}

/// <summary>The lifecycle state recorded for one Defender finding.</summary>
public enum FindingState
{
    /// <summary>
    /// Active is 0, so default(FindingState) reads as Active, not Unknown. Values are numbered in
    /// declaration order.
    /// </summary>
    Active,
    Quarantined,
    Removed,
    Blocked,
    Allowed,
    ActionFailed,
    Unknown
}
