/*
 * Keeps secrets in a locked dictionary for tests. Arrays are copied on read and write, so callers
 * never share the stored bytes.
 */
using System.Text.Json;
using System.Security.Cryptography;

namespace DalviTo.Core;

public sealed class InMemorySecretStore : ISecretStore
{
    private readonly Dictionary<string, byte[]> _items = new();
    private readonly object _gate = new();

    public bool FailWrites { get; set; }
    public byte[]? Read(string account)
    {
        lock (_gate) { return _items.TryGetValue(account, out var value) ? (byte[])value.Clone() : null; }
    }
    public void Write(byte[] data, string account)
    {
        // Throws Keychain before the store is touched, leaving earlier values intact.
        if (FailWrites) throw ClientErrors.Raise(ClientError.Keychain);
        lock (_gate) _items[account] = (byte[])data.Clone();
    }
    public void Delete(string account) { lock (_gate) _items.Remove(account); }
    public IReadOnlyCollection<string> Accounts { get { lock (_gate) return _items.Keys.ToArray(); } }
}
