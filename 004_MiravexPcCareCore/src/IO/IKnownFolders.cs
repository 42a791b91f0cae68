/*
 * Supplies the temp, local app data and user profile paths, plus a list of folders marked as
 * protected.
 */
using Miravex.PcCare.Core.Configuration;

namespace Miravex.PcCare.Core.IO;

public interface IKnownFolders
{
    string TempPath { get; }

    string LocalAppData { get; }

    string UserProfile { get; }

    IReadOnlyList<string> ProtectedFolders { get; }
}
