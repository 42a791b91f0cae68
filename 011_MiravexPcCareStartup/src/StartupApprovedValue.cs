namespace Miravex.PcCare.Startup;

/// <summary>
/// The 12-byte StartupApproved value: first byte 0x02/0x06 enabled, 0x03/0x07 disabled; bytes 4–11 hold the
/// FILETIME the item was disabled.
/// </summary>
public static class StartupApprovedValue
{
    /// <summary>
    /// Only the low bit decides: 0x02 and 0x06 read as enabled, 0x03 and 0x07 as disabled. Null or
    /// empty data gives null, meaning no recorded state.
    /// </summary>
    public static bool? IsEnabled(byte[]? data)
        => data is { Length: > 0 } ? (data[0] & 0b0000_0001) == 0 : null;

    public static byte[] Encode(bool enabled, DateTimeOffset now)
    {
        var data = new byte[12];
        data[0] = enabled ? (byte)0x02 : (byte)0x03;
        // Enabled values leave bytes 4–11 zero; only disabling records the time.
        if (!enabled) BitConverter.GetBytes(now.ToFileTime()).CopyTo(data, 4);
        return data;
    }
}
