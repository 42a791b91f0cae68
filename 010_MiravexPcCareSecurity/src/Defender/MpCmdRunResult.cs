/*
 * Turns the text and codes from a Defender command-line run into data the app can use. FindError
 * pulls the first eight-digit HRESULT out of the output. IsStartFailure sorts out the codes where
 * no request was made. Explain and Format turn a code into text people can read.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Miravex.PcCare.Security.Defender;

/// <summary>What happened when <c>MpCmdRun.exe -SignatureUpdate -MMPC</c> finished.</summary>
public static partial class MpCmdRunResult
{
    /// <summary>
    /// Process exit codes are ints, while the HRESULT constants below are uints because their top
    /// bit is set.
    /// </summary>
    public const int Success = 0;
    public const int AttentionOrError = 2;
    public const uint AccessDenied = 0x8007_0005;
    public const uint FileNotFound = 0x8007_0002;
    public const uint PathNotFound = 0x8007_0003;
    public const uint InvalidArgument = 0x8007_0667;
    public const uint ServiceNotRunning = 0x8001_06BA;
    public const uint ScanAborted = 0x8050_8018;
    public const uint RebootRequired = 0x8050_8022;

    /// <summary>
    /// Matches forms such as "hr = 0x80070005" or "[0x80508018" and captures exactly eight hex
    /// digits.
    /// </summary>
    [GeneratedRegex(@"(?:hr\s*=\s*|\[)0x(?<hr>[0-9A-Fa-f]{8})")]
    private static partial Regex ErrorPattern();

    /// <summary>The HRESULT from a failed run, or <c>null</c> when there isn't one.</summary>
    public static uint? FindError(string output)
    {
        // Null or empty output yields null without running the pattern.
        if (string.IsNullOrEmpty(output)) return null;
        var match = ErrorPattern().Match(output);
        // Eight hex digits always fit in a uint, so this parse cannot overflow; only the first
        // match in the output counts.
        return match.Success
            ? uint.Parse(match.Groups["hr"].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>Whether an HRESULT means the engine never managed to ask — nothing changed.</summary>
    public static bool IsStartFailure(uint hr) =>
        hr is FileNotFound or PathNotFound or AccessDenied or ServiceNotRunning or InvalidArgument;

    /// <summary>
    /// Pads to eight uppercase digits, so 5 becomes "0x00000005".
    /// </summary>
    public static string Format(uint hr) => $"0x{hr:X8}";

    /// <summary>Plain English for the codes people actually meet.</summary>
    public static string Explain(uint hr) => hr switch
    {
        FileNotFound or PathNotFound => "Microsoft Defender couldn't find the folder. It may have been moved, renamed or disconnected.",
        AccessDenied                 => "Windows didn't allow it without administrator approval, or an organization policy doesn't allow it.",
        ServiceNotRunning            => "The Microsoft Defender Antivirus service isn't running on this PC.",
        ScanAborted                  => "The scan was stopped before it finished.",
        RebootRequired               => "Microsoft Defender says Windows needs to restart to finish an earlier action.",
        InvalidArgument              => "Microsoft Defender didn't accept the request.",
        _                            => "Microsoft Defender reported an error.",
    };
}
