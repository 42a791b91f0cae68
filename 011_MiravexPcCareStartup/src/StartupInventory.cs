using System;
using System.Collections.Generic;
using System.Text;

namespace Miravex.PcCare.Startup;

/// <summary>
/// What the "what starts with Windows" page shows for one refresh.
/// </summary>
public sealed record StartupInventory
{
    /// <summary>
    /// Initializes a new instance of the <see cref="StartupInventory"/> record.
    /// </summary>
    /// <param name="Entries">The items that were read, unsorted.</param>
    /// <param name="Problems">
    /// Things a reader could not read. Never null; empty when everything was read.</param>
    /// <param name="CollectedAt">When this was read.</param>
    /// <param name="HiddenBuiltInTasks">
    /// How many Microsoft-built tasks were left out because they were not asked for.</param>
    public StartupInventory(IReadOnlyList<StartupEntry> Entries,
        IReadOnlyList<string> Problems,
        DateTimeOffset CollectedAt,
        int HiddenBuiltInTasks)
    {
        // The parameters are kept exactly as given, and nothing here checks them. The "never null"
        // promise for Problems holds only if every caller passes a list.
        this.Entries = Entries;
        this.Problems = Problems;
        this.CollectedAt = CollectedAt;
        // HiddenBuiltInTasks is a count of left-out tasks and is not checked here. Zero means
        // nothing was hidden, or that built-in tasks were asked for.
        this.HiddenBuiltInTasks = HiddenBuiltInTasks;
    }

    /// <summary>
    /// What Windows says is set to start with it.
    /// </summary>
    public IReadOnlyList<StartupEntry> Entries { get; init; }

    /// <summary>
    /// Things a reader could not read. Never <see langword="null"/>.
    /// </summary>
    public IReadOnlyList<string> Problems { get; init; }

    /// <summary>
    /// When this was read.
    /// </summary>
    public DateTimeOffset CollectedAt { get; init; }

    /// <summary>
    /// How many Microsoft-built tasks were left out because they were not asked for.
    /// </summary>
    public int HiddenBuiltInTasks { get; init; }

    /// <summary>
    /// The out parameters keep the constructor's capitalised names and order, so positional
    /// deconstruction such as var (entries, problems, at, hidden) = inventory matches the four
    /// constructor arguments.
    /// </summary>
    public void Deconstruct(out IReadOnlyList<StartupEntry> Entries,
        out IReadOnlyList<string> Problems,
        out DateTimeOffset CollectedAt,
        out int HiddenBuiltInTasks)
    {
        Entries = this.Entries;
        Problems = this.Problems;
        CollectedAt = this.CollectedAt;
        HiddenBuiltInTasks = this.HiddenBuiltInTasks;
    }

    /// <summary>
    /// The output is "StartupInventory { ", then the members, then " }". The space before the
    /// closing brace is added only when PrintMembers reports that it wrote something.
    /// </summary>
    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append("StartupInventory { ");
        if (PrintMembers(sb))
        {
            sb.Append(' ');
        }

        sb.Append('}');

        return sb.ToString();
    }
}
