namespace Miravex.PcCare.Security.Operations;

/// <summary>The kind of security operation a record stands for.</summary>
public enum SecurityOperationKind
{
    /// <summary>
    /// Numbered from 0 in declaration order; reordering changes any stored integer value.
    /// </summary>
    QuickScan,
    FullScan,
    FolderScan,
    DefinitionUpdate,
    Mrt
}
