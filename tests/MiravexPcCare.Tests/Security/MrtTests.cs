/*
 * Checks MrtLogParser on sample MRT logs written into the rig's Windows folder, and how MrtService
 * uses the parsed runs. The parser splits the log into runs at each header. The service pairs a
 * run with a launch time, either recorded in the gate or passed to Interpret. It also reports
 * whether the MRT executable is found, verified and likely outdated.
 */
using System.Text;
using Miravex.PcCare.Security.Execution;
using Miravex.PcCare.Security.Mrt;

namespace Miravex.PcCare.Tests.Security;

public sealed class MrtTests : IDisposable
{
    /// <summary>
    /// Each run in a sample log begins with this dashed rule.
    /// </summary>
    private const string Rule = "---------------------------------------------------------------------------------------";

    /// <summary>
    /// A complete run: header, start line, run mode, results summary, finish line and return code
    /// 0.
    /// </summary>
    private const string CleanRun = Rule + "\r\n" +
        "Microsoft Windows Malicious Software Removal Tool v5.119, (build 5.119.23120.1)\r\n" +
        "Started On Tue Jan 09 03:10:11 2024\r\n\r\n" +
        "Engine: 1.1.23110.2\r\nRun Mode: Scan Run in Quiet Mode\r\n\r\n" +
        "Results Summary:\r\n----------------\r\nNo infection found.\r\nSuccessfully Submitted Heartbeat Report\r\n" +
        "Microsoft Windows Malicious Software Removal Tool Finished On Tue Jan 09 03:12:40 2024\r\n\r\n\r\n" +
        "Return code: 0 (0x0)\r\n";

    /// <summary>
    /// The day is padded with two spaces and there is no engine line. Return code 8 goes with a
    /// threat that was found and removed.
    /// </summary>
    private const string InfectedRun = Rule + "\r\n" +
        "Microsoft Windows Malicious Software Removal Tool v5.120, (build 5.120.24020.1)\r\n" +
        "Started On Fri Feb  9 14:00:05 2024\r\n\r\n" +
        "Run Mode: Interactive\r\n\r\n" +
        "Results Summary:\r\n----------------\r\nFound Trojan:Win32/Example and Removed!\r\n" +
        "Microsoft Windows Malicious Software Removal Tool Finished On Fri Feb  9 14:09:00 2024\r\n\r\n" +
        "Return code: 8 (0x8)\r\n";

    // A scanner that couldn't start writes its header and return code but no summary or finish line.
    private const string FailedRun = Rule + "\r\n" +
        "Microsoft Windows Malicious Software Removal Tool v5.121, (build 5.121.24030.1)\r\n" +
        "Started On Sat Mar 09 09:00:00 2024\r\n\r\n" +
        "Return code: 4 (0x4)\r\n";

    private readonly SecurityRig _rig = new();

    public void Dispose() => _rig.Dispose();

    /// <summary>
    /// The parser reads this debug\mrt.log path under the fake Windows folder.
    /// </summary>
    private string LogPath => Path.Combine(_rig.Locations.WindowsDirectory, "debug", "mrt.log");

    /// <summary>
    /// GetBytes writes no byte order mark, so the preamble is prepended by hand. ASCII has no
    /// preamble, which gives the 8-bit case.
    /// </summary>
    private void WriteLog(string text, Encoding encoding)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
        File.WriteAllBytes(LogPath, [.. encoding.GetPreamble(), .. encoding.GetBytes(text)]);
    }

    [Fact]
    public void The_log_is_split_into_runs_with_their_results()
    {
        // Three runs back to back, in UTF-16 with a byte order mark.
        WriteLog(CleanRun + InfectedRun + FailedRun, Encoding.Unicode);

        var log = MrtLogParser.Read(LogPath);

        Assert.Equal(MrtLogStatus.Found, log.Status);
        Assert.Equal(3, log.Runs.Count);
        var (clean, infected, failed) = (log.Runs[0], log.Runs[1], log.Runs[2]);

        Assert.Equal("5.119", clean.ToolVersion);
        // Comparing the DateTime drops the offset, so only the wall-clock time parsed from the log
        // is checked.
        Assert.Equal(new DateTime(2024, 1, 9, 3, 10, 11), clean.StartedAt!.Value.DateTime);
        Assert.Equal("Scan Run in Quiet Mode", clean.RunMode);
        // Summary lines skip the dashed underline and stop before the finish line.
        Assert.Equal(["No infection found.", "Successfully Submitted Heartbeat Report"], clean.SummaryLines);
        Assert.True(clean.IsComplete);
        Assert.False(clean.ReportsInfection);

        Assert.Equal(new DateTime(2024, 2, 9, 14, 9, 0), infected.FinishedAt!.Value.DateTime);
        Assert.Equal(["Found Trojan:Win32/Example and Removed!"], infected.SummaryLines);
        Assert.Equal(8, infected.ReturnCode);
        Assert.True(infected.ReportsInfection);

        Assert.Equal(4, failed.ReturnCode);
        Assert.Empty(failed.SummaryLines);
        // Without a finish line the run isn't complete. Latest is the last run in file order, and
        // it is the same instance.
        Assert.False(failed.IsComplete);
        Assert.Same(failed, log.Latest);
    }

    [Fact]
    public void A_missing_empty_or_foreign_log_says_so_and_an_8_bit_log_still_reads()
    {
        // No file gives NoLog and a zero-length file gives Empty. Text without the tool's header
        // is Unrecognized and has a Problem, even though it contains a return code line.
        Assert.Equal(MrtLogStatus.NoLog, MrtLogParser.Read(LogPath).Status);

        WriteLog("", Encoding.ASCII);
        Assert.Equal(MrtLogStatus.Empty, MrtLogParser.Read(LogPath).Status);

        WriteLog("Some other program's notes\r\nReturn code: 0\r\n", Encoding.ASCII);
        var foreign = MrtLogParser.Read(LogPath);
        Assert.Equal(MrtLogStatus.Unrecognized, foreign.Status);
        Assert.NotNull(foreign.Problem);

        WriteLog(CleanRun, Encoding.ASCII);
        Assert.Equal(0, Assert.Single(MrtLogParser.Read(LogPath).Runs).ReturnCode);
    }

    [Fact]
    public void The_last_run_is_labelled_by_whether_PC_Care_started_it()
    {
        WriteLog(CleanRun + InfectedRun, Encoding.Unicode);
        var mrt = _rig.Mrt(new FakeVerifier(true));

        // The latest run began at 14:00:05. Before any launch is recorded, it is labelled as not
        // started by this app.
        var (_, before) = mrt.GetLastRun();
        Assert.False(before!.IsFromLastPcCareLaunch);
        Assert.Contains("not started from PC Care", before.Label);

        // A launch recorded five seconds before that run started ties the run to it.
        _rig.Gate.RecordMrtLaunch(new DateTimeOffset(new DateTime(2024, 2, 9, 14, 0, 0)));
        var (_, after) = mrt.GetLastRun();
        Assert.True(after!.IsFromLastPcCareLaunch);
        Assert.Equal(8, after.Run.ReturnCode);
    }

    [Fact]
    public void A_closed_MRT_is_matched_to_the_logged_run_inside_its_launch_window()
    {
        WriteLog(CleanRun + InfectedRun, Encoding.Unicode);
        var log = MrtLogParser.Read(LogPath);
        // The window runs from 13:59:30 to ten minutes later and holds the infected run's 14:00:05
        // start, so that run is matched. A day later nothing falls inside the window, yet the log
        // itself still counts as found.
        var launched = new DateTimeOffset(new DateTime(2024, 2, 9, 13, 59, 30));
        var exited = new ToolRunResult(ToolRunStatus.Exited, 8);

        var matched = MrtService.Interpret(exited, launched, launched.AddMinutes(10), log);
        Assert.Equal(MrtLaunchKind.Closed, matched.Kind);
        Assert.Equal("MRT finished.", matched.Headline);
        Assert.Equal(8, matched.Run!.ReturnCode);

        var unmatched = MrtService.Interpret(exited, launched.AddDays(1), launched.AddDays(1).AddMinutes(10), log);
        Assert.Null(unmatched.Run);
        Assert.Equal(MrtLogStatus.Found, unmatched.LogStatus);

        // A declined elevation is reported without reading the log, so null is accepted here.
        Assert.Equal(MrtLaunchKind.Declined,
            MrtService.Interpret(new ToolRunResult(ToolRunStatus.ElevationDeclined), launched, launched, null!).Kind);
    }

    [Fact]
    public void MRT_is_offered_only_when_found_and_verified_and_an_old_file_reads_as_outdated()
    {
        // Existence comes from the fake file set. The file is also written to disk so its write
        // time can be set 90 days back.
        var path = Path.Combine(_rig.Locations.WindowsDirectory, "System32", TrustedToolLocator.MrtFileName);
        var missing = _rig.Mrt(new FakeVerifier(true));
        Assert.Equal(MrtAvailability.NotInstalled, missing.GetInfo().Availability);

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "");
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-90));
        _rig.Locations.Files.Add(path);

        var forged = _rig.Mrt(new FakeVerifier(false));
        Assert.Equal(MrtAvailability.NotVerified, forged.GetInfo().Availability);

        // The version resource string is cut to major and minor, giving "5.120".
        var verifier = new FakeVerifier(true, "5.120.24040.1 (WinBuild)");
        var info = _rig.Mrt(verifier).GetInfo();
        Assert.Equal(MrtAvailability.Available, info.Availability);
        Assert.Equal("5.120", info.Version);
        // A 90-day-old file is likely outdated now, but not 30 days after its date. GetInfo
        // disposed its verification hold exactly once.
        Assert.True(info.IsLikelyOutdated(DateTimeOffset.Now));
        Assert.False(info.IsLikelyOutdated(info.FileDate!.Value.AddDays(30)));
        Assert.Equal(1, verifier.HoldsReleased);
    }
}
