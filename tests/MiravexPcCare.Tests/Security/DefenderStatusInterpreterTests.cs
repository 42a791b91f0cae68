/*
 * Checks how DefenderStatusInterpreter turns the property bag from a status query into
 * availability, scan ability and values that are either known or unknown.
 */
using Miravex.PcCare.Security.Defender;

namespace Miravex.PcCare.Tests.Security;

public sealed class DefenderStatusInterpreterTests
{
    /// <summary>
    /// A null argument leaves its key out instead of storing null, so these rows test missing
    /// properties.
    /// </summary>
    private static DefenderStatus Read(string? mode, bool? antivirus, bool? service)
    {
        var properties = new Dictionary<string, object?>();
        if (mode is not null) properties["AMRunningMode"] = mode;
        if (antivirus is not null) properties["AntivirusEnabled"] = antivirus;
        if (service is not null) properties["AMServiceEnabled"] = service;
        return DefenderStatusInterpreter.Interpret(properties, StatusQueryProblem.None);
    }

    [Theory]
    [InlineData("Normal", true, true, DefenderAvailability.Active, true)]
    [InlineData(" passive mode ", null, null, DefenderAvailability.Passive, true)]
    [InlineData("EDR Block Mode", null, null, DefenderAvailability.Passive, true)]
    [InlineData("Normal", null, false, DefenderAvailability.NotRunning, false)]
    [InlineData("Normal", false, null, DefenderAvailability.NotRunning, false)]
    [InlineData(null, true, true, DefenderAvailability.Active, true)]
    [InlineData(null, null, true, DefenderAvailability.Unavailable, false)]
    [InlineData("Something New", null, null, DefenderAvailability.Unrecognized, true)]
    public void The_running_mode_and_service_state_decide_availability(string? mode, bool? antivirus, bool? service,
        DefenderAvailability expected, bool canScan)
    {
        // The rows show the following rules. The mode is trimmed and matched without regard to
        // case, and EDR block mode counts as passive. An explicit false for either flag means not
        // running, even in normal mode. With no mode, both flags true still read as active. An
        // unknown mode is Unrecognized but may still scan.
        var status = Read(mode, antivirus, service);

        Assert.Equal(expected, status.Availability);
        Assert.Equal(canScan, status.CanScan);
    }

    [Fact]
    public void A_failed_query_is_unavailable_with_its_reason_and_values_are_only_taken_as_reported()
    {
        // A query problem wins over any properties that did come back.
        var denied = DefenderStatusInterpreter.Interpret(new Dictionary<string, object?> { ["AMRunningMode"] = "Normal" }, StatusQueryProblem.AccessDenied);
        Assert.Equal(DefenderAvailability.Unavailable, denied.Availability);
        Assert.Contains("didn't allow", denied.Problem);
        Assert.Contains("(Timeout)", DefenderStatusInterpreter.Interpret(null, StatusQueryProblem.Failed, "Timeout").Problem);

        var status = DefenderStatusInterpreter.Interpret(new Dictionary<string, object?>
        {
            ["AMRunningMode"] = "Normal",
            ["RealTimeProtectionEnabled"] = "True",
            ["AntivirusSignatureLastUpdated"] = "2025-03-01T08:00:00Z",
            ["QuickScanEndTime"] = null,
        }, StatusQueryProblem.None);

        // The string "True" isn't taken as a boolean, so that value stays unknown, while a
        // timestamp string is parsed. A key present with null is known but empty; a missing key is
        // unknown.
        Assert.False(status.RealTimeProtectionEnabled.IsKnown);
        Assert.Equal(new DateTimeOffset(2025, 3, 1, 8, 0, 0, TimeSpan.Zero), status.SignaturesLastUpdated.Value);
        Assert.True(status.LastQuickScanEnd.IsKnown);
        Assert.Null(status.LastQuickScanEnd.Value);
        Assert.False(status.LastFullScanEnd.IsKnown);
    }
}
