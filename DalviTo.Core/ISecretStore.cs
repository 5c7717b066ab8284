/*
 * Declares synchronous read, write and delete of byte secrets, each keyed by an account string.
 */
namespace DalviTo.Core;

/// <summary>
/// Storage-only secret capability. `account` is a lookup key.
/// </summary>
public interface ISecretStore {
    byte[] Read(string account);
    void Write(byte[] data, string account);
    void Delete(string account);
}
