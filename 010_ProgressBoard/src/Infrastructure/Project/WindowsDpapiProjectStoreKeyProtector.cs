/*
 * Wraps and unwraps store keys with Windows DPAPI at machine scope, so any account on that
 * computer that supplies the same entropy can unwrap them.
 */
using System.Security.Cryptography;

namespace ProgressBoard.Infrastructure.Project;
internal sealed class WindowsDpapiProjectStoreKeyProtector : IProjectStoreKeyProtector
{
 public byte[] Protect(byte[] plaintext,byte[] entropy)=>ProtectedData.Protect(plaintext,entropy,DataProtectionScope.LocalMachine);
 public byte[] Unprotect(byte[] protectedData,byte[] entropy)=>ProtectedData.Unprotect(protectedData,entropy,DataProtectionScope.LocalMachine);
}
