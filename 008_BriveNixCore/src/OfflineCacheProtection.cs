/*
 * Stores a signed lease as UTF-8 passed through an injected protector and reverses it on load, so
 * cached bytes are only as bound as the protector makes them.
 */
using System.Text;

namespace BriveNix.Core;

public interface IOfflineCacheProtector
{
    byte[] Protect(ReadOnlySpan<byte> plaintext);
    byte[] Unprotect(ReadOnlySpan<byte> encrypted);
}

public sealed class BoundOfflineCache
{
    private readonly IOfflineCacheProtector _protector;

    public BoundOfflineCache(IOfflineCacheProtector protector) => _protector = protector;

    public byte[] Save(string signedLease) =>
        _protector.Protect(Encoding.UTF8.GetBytes(signedLease));

    public string Load(ReadOnlySpan<byte> encrypted) =>
        Encoding.UTF8.GetString(_protector.Unprotect(encrypted));
}
