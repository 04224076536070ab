/*
 * Protects and unprotects byte arrays, each call taking an entropy array.
 */
using System.Security.Cryptography;

namespace ProgressBoard.Infrastructure.Project;

public interface IProjectStoreKeyProtector
{
    byte[] Protect(byte[] plaintext, byte[] entropy);
    byte[] Unprotect(byte[] protectedData, byte[] entropy);
}
