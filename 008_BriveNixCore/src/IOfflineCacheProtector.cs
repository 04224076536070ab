/*
 * Defines a contract that turns clear bytes into protected bytes and back again.
 */
namespace BriveNix.Core;

public interface IOfflineCacheProtector
{
    byte[] Protect(ReadOnlySpan<byte> clear);
    byte[] Unprotect(ReadOnlySpan<byte> encrypted);
}
