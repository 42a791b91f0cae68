namespace Miravex.PcCare.Messaging;

/// <summary>
///     Persists the messaging installation identity separately from the licence
///     activation credential.
/// </summary>
public interface IInstallationIdentityStore
{
    /// <summary>
    /// Returns null when no identity has been saved.
    /// </summary>
    InstallationIdentity? Load();

    void Save(InstallationIdentity identity);

    /// <summary>
    /// Removes only this identity; the licence activation credential is stored separately.
    /// </summary>
    void Delete();
}
