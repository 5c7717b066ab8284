/*
 * The encrypted temporary vault: what Append writes, SaveAsync gives back, and a changed frame
 * fails integrity and leaves no destination behind.
 */
using System.Security.Cryptography;
using DalviTo.Core;

namespace DalviTo.Core.Tests;

/// <summary>
/// Each test gets its own temporary folder and vault, and both are removed on dispose.
/// </summary>
public sealed class VaultTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("vault-").FullName;
    readonly EncryptedTemporaryFiles _vault;

    public VaultTests()
    {
        // Keys are kept in an in-memory secret store, so nothing outlives the test.
        _vault = new EncryptedTemporaryFiles(Path.Combine(_folder, "vault"), new InMemorySecretStore());
        _vault.LaunchCleanup();
    }

    public void Dispose()
    {
        // The vault is disposed before its folder is deleted.
        _vault.Dispose();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task AppendThenSaveGivesBackTheBytes()
    {
        // One byte count of a full chunk plus 999 forces the data across two frames.
        var data = RandomNumberGenerator.GetBytes(EncryptedTemporaryFiles.MaxChunk + 999);
        var file = _vault.Create();
        _vault.Append(data, file);
        var destination = Path.Combine(_folder, "out.pdf");

        // SaveAsync is given the expected SHA-256 as hex and the expected length, which it checks
        // while restoring the plaintext.
        await _vault.SaveAsync(file, destination, FileDigest.Hex(SHA256.HashData(data)), data.Length);

        Assert.Equal(data, File.ReadAllBytes(destination));
        // Two frames: one full chunk and a 999-byte tail, each with its 32 bytes of framing.
        Assert.Equal(data.Length + 2 * 32, new FileInfo(file).Length);
    }

    [Fact]
    public async Task ChangedFrameIsIntegrityAndLeavesNothing()
    {
        var data = RandomNumberGenerator.GetBytes(5000);
        var file = _vault.Create();
        _vault.Append(data, file);
        var stored = File.ReadAllBytes(file);
        // Flipping one stored bit inside the file must break authentication of the frame holding
        // it.
        stored[100] ^= 1;
        File.WriteAllBytes(file, stored);
        var destination = Path.Combine(_folder, "out.pdf");

        var error = await Assert.ThrowsAsync<ClientException>(() =>
            _vault.SaveAsync(file, destination, FileDigest.Hex(SHA256.HashData(data)), data.Length));

        Assert.Equal(ClientError.Integrity, error.Error);
        // On the failed check no partial output is left at the destination.
        Assert.False(File.Exists(destination));
    }

    [Fact]
    public void AppendRefusesAFileTheVaultDoesNotOwn()
    {
        _vault.Create();
        // A path the vault did not create is refused as a storage error, even though the vault
        // already holds another file.
        var error = Assert.Throws<ClientException>(() => _vault.Append(new byte[3], Path.Combine(_folder, "elsewhere")));
        Assert.Equal(ClientError.Storage, error.Error);
    }
}
