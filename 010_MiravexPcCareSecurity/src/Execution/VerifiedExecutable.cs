/*
 * Pairs a verifier's verdict on an executable with a disposable hold that Dispose releases; Path
 * is read from the identity.
 */
namespace Miravex.PcCare.Security.Execution;

public sealed class VerifiedExecutable : IDisposable
{
    readonly IDisposable _hold;

    public VerifiedExecutable(ExecutableIdentity identity, IDisposable hold)
    {
        Identity = identity;
        _hold = hold;
    }

    public ExecutableIdentity Identity { get; }

    public string Path => Identity.Path;

    public void Dispose()
    {
        _hold?.Dispose();
    }
}
