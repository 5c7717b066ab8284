/*
 * Keeps each secret in its own file, <folder>/<account>.bin, protected with Windows data
 * protection for the current user, so only this user on this machine can read it back.
 */
using System.IO;
using System.Security.Cryptography;
using DalviTo.Core;

namespace DalviTo.App;

public sealed class DpapiSecretStore(string folder) : ISecretStore
{
    string PathOf(string account) => Path.Combine(folder, account + ".bin");

    /// <summary>Null for an account with no file; a file that will not unprotect is Keychain.</summary>
    public byte[]? Read(string account)
    {
        var path = PathOf(account);
        try { return File.Exists(path) ? ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser) : null; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException) { throw ClientErrors.Raise(ClientError.Keychain, error); }
    }

    /// <summary>A failed write is Keychain, as in InMemorySecretStore.</summary>
    public void Write(byte[] data, string account)
    {
        try
        {
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(PathOf(account), ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException) { throw ClientErrors.Raise(ClientError.Keychain, error); }
    }

    public void Delete(string account) => File.Delete(PathOf(account));
}
