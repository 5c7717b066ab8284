/*
 * Moves files between local disk and presigned S3 URLs: whole-file PUT uploads, single-part PUTs
 * that return an ETag, and GET downloads streamed into an encrypted temporary vault. Each transfer
 * first passes Validate, which checks the grant's expiry against the injected clock and limits the
 * URL to HTTPS S3 hosts. It then builds its message through Request, which filters the grant's
 * headers. Failed statuses become ClientError values through Refusal, and results are checked
 * against the declared SHA-256 and byte count.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace DalviTo.Core;

public interface IFileTransferring
{
    Task UploadAsync(FileDigest file, UploadResponse authorization, CancellationToken cancellation = default);
    Task<string> DownloadAsync(DeliveryResponse delivery, EncryptedTemporaryFiles vault, CancellationToken cancellation = default);
    /// <summary>
    /// The default body fails every call with InvalidRequest, so an implementer that does not
    /// override it rejects part uploads.
    /// </summary>
    public Task<string> UploadPartAsync(FileDigest file, long offset, PartAuthorization part, CancellationToken cancellation = default) =>
        Task.FromException<string>(ClientErrors.Raise(ClientError.InvalidRequest));
}

public sealed class S3Transfers(
    HttpClient? client = null,
    long maximumResultBytes = 107_374_182_400,
    Func<DateTimeOffset>? clock = null) : IFileTransferring, IDisposable
{
    private static readonly string[] ForbiddenHeaders = ["authorization", "cookie", "proxy-authorization", "host"];
    /// <summary>
    /// Dispose releases this client, whether it was passed in or created here.
    /// </summary>
    private readonly HttpClient _client = client ?? PrivateHttp.CreateClient(TimeSpan.FromHours(1));
    /// <summary>
    /// The default, 107,374,182,400 bytes, is 100 GiB, the largest declared result DownloadAsync
    /// accepts.
    /// </summary>
    private readonly long _maximumResultBytes = maximumResultBytes;
    private readonly Func<DateTimeOffset> _clock = clock ?? (() => DateTimeOffset.UtcNow);

    internal static void Validate(Uri url, DateTimeOffset expires, DateTimeOffset now)
    {
        if (expires <= now)
            throw ClientErrors.Raise(ClientError.Expired);
        var virtualHost = "s3." + BackendConfiguration.Region + ".amazonaws.com";
        var host = url.Host.ToLowerInvariant();
        // Needs https on the default port or 443 with no user info, and a host equal to
        // s3.<region>.amazonaws.com or s3.amazonaws.com, or ending in a dot plus one of them.
        // Because of the dot, a host such as xs3.amazonaws.com fails.
        var authorized = url.Scheme == "https" && string.IsNullOrEmpty(url.UserInfo) && (url.IsDefaultPort || url.Port == 443)
            && (host == virtualHost || host.EndsWith("." + virtualHost, StringComparison.Ordinal)
                || host == "s3.amazonaws.com" || host.EndsWith(".s3.amazonaws.com", StringComparison.Ordinal));
        if (!authorized)
            throw ClientErrors.Raise(ClientError.InvalidResponse);
    }

    internal static HttpRequestMessage Request(Uri url, string method,
        IReadOnlyDictionary<string, string> headers, HttpContent? content)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), url) { Content = content };
        foreach (var (name, value) in headers)
        {
            // A forbidden name in any casing, or a CR or LF in a name or value, rejects the whole
            // grant rather than being dropped.
            if (ForbiddenHeaders.Contains(name.ToLowerInvariant())
                || name.Contains('\r') || name.Contains('\n') || value.Contains('\r') || value.Contains('\n'))
                throw ClientErrors.Raise(ClientError.InvalidResponse);
            // Other headers go to the request first and then to the content headers, so a
            // content-only header needs content to be present.
            if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
            {
                // Content-Length is not copied; it must equal the content's own length as an
                // invariant decimal string. For 5 bytes "5" passes, while "05", or any
                // Content-Length on a GET without content, fails.
                if (content?.Headers.ContentLength is not { } exact || value != exact.ToString(CultureInfo.InvariantCulture))
                    throw ClientErrors.Raise(ClientError.InvalidResponse);
            }
            else if (!request.Headers.TryAddWithoutValidation(name, value)
                     && (content is null || !content.Headers.TryAddWithoutValidation(name, value)))
                throw ClientErrors.Raise(ClientError.InvalidResponse);
        }
        return request;
    }

    /// <summary>
    /// 403 maps to Expired, any 5xx plus 408 and 429 map to Unavailable, and every other status,
    /// such as 404, maps to Integrity.
    /// </summary>
    private static ClientError Refusal(int status) => status switch
    {
        403 => ClientError.Expired,
        >= 500 or 408 or 429 => ClientError.Unavailable,
        _ => ClientError.Integrity
    };

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
    {
        // Returns as soon as headers arrive. A cancellation the caller's token did not request is
        // raised as RequestTimeoutException.
        try { return await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { throw new RequestTimeoutException(); }
    }

    public async Task UploadAsync(FileDigest file, UploadResponse authorization, CancellationToken cancellation = default)
    {
        if (authorization.Method != "PUT" || authorization.Url is not { } url || authorization.Headers is not { } headers)
            throw ClientErrors.Raise(ClientError.InvalidResponse);
        Validate(url, authorization.ExpiresAt, _clock());
        // The grant must carry the digest as base64 of the raw bytes: 64 hex characters give 32
        // bytes, which encode to 44 base64 characters that must match exactly.
        var checksum = Convert.ToBase64String(Convert.FromHexString(FileDigest.NormalizedDigest(file.Sha256)));
        if (headers.FirstOrDefault(header => header.Key.Equals("x-amz-checksum-sha256", StringComparison.OrdinalIgnoreCase)).Value != checksum)
            throw ClientErrors.Raise(ClientError.Integrity);
        var stream = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: FileDigest.ChunkSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
        try
        {
            using var content = new StreamContent(stream, FileDigest.ChunkSize) { Headers = { ContentLength = stream.Length } };
            using var request = Request(url, HttpMethod.Put.Method, headers, content);
            using var response = await SendAsync(request, cancellation).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            var status = (int)response.StatusCode;
            // 412 is let through like a 2xx status and goes on to the local recheck.
            if (status != 412 && status is < 200 or >= 300)
                throw ClientErrors.Raise(Refusal(status));
            // Hashing again after the send catches a file whose content or length changed since
            // its digest was taken.
            var verified = await FileDigest.ReadAsync(file.Path, cancellation).ConfigureAwait(false);
            if (verified.Sha256 != file.Sha256 || verified.ByteCount != file.ByteCount)
                throw ClientErrors.Raise(ClientError.Integrity);
        }
        finally { await stream.DisposeAsync(); }
    }

    public async Task<string> UploadPartAsync(FileDigest file, long offset, PartAuthorization part, CancellationToken cancellation = default)
    {
        Validate(part.Url, part.ExpiresAt, _clock());
        // Written as offset > size - part so nothing overflows. For a 10-byte file and a 4-byte
        // part, offset 6 passes and 7 fails. Array.MaxLength applies because the part is buffered
        // whole.
        if (offset < 0 || part.ByteCount <= 0 || part.ByteCount > Array.MaxLength || offset > file.ByteCount - part.ByteCount)
            throw ClientErrors.Raise(ClientError.InvalidResponse);
        var bytes = new byte[part.ByteCount];
        var stream = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.Read, FileDigest.ChunkSize, FileOptions.Asynchronous);
        try
        {
            stream.Seek(offset, SeekOrigin.Begin);
            try { await stream.ReadExactlyAsync(bytes, cancellation).ConfigureAwait(false); }
            catch (EndOfStreamException) { throw ClientErrors.Raise(ClientError.Integrity); }
        }
        finally { await stream.DisposeAsync(); }
        using var content = new ByteArrayContent(bytes);
        using var request = Request(part.Url, HttpMethod.Put.Method, part.Headers, content);
        using var response = await SendAsync(request, cancellation).ConfigureAwait(false);
        cancellation.ThrowIfCancellationRequested();
        var status = (int)response.StatusCode;
        if (status is < 200 or >= 300)
            throw ClientErrors.Raise(Refusal(status));
        // Exactly one non-empty ETag is required, read unvalidated so it is returned as sent.
        if (!response.Headers.NonValidated.TryGetValues("ETag", out var values) || values.Count != 1 || string.IsNullOrEmpty(values.ToString()))
            throw ClientErrors.Raise(ClientError.InvalidResponse);
        return values.ToString();
    }

    public async Task<string> DownloadAsync(DeliveryResponse delivery, EncryptedTemporaryFiles vault,
        CancellationToken cancellation = default)
    {
        Validate(delivery.Url, delivery.ExpiresAt, _clock());
        var expected = FileDigest.NormalizedDigest(delivery.Sha256);
        // Checked before any request, so a negative or oversized result never starts a download.
        if (delivery.ByteCount < 0 || delivery.ByteCount > _maximumResultBytes)
            throw ClientErrors.Raise(ClientError.TooLarge);
        using var request = Request(delivery.Url, HttpMethod.Get.Method, delivery.Headers, null);
        using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation)
            .ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.OK)
            throw ClientErrors.Raise(ClientError.Unavailable);
        var file = vault.Create();
        await using var body = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Data is hashed and stored only in full 1 MiB chunks plus one tail. A declared 3 MiB + 1
        // byte gives three flushes and a 1-byte tail.
        var chunk = new byte[EncryptedTemporaryFiles.MaxChunk];
        var filled = 0;
        long count = 0;
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            var read = await body.ReadAsync(chunk.AsMemory(filled), cancellation).ConfigureAwait(false);
            if (read == 0) break;
            filled += read;
            count += read;
            // Checked on every read, so an overlong body stops as soon as it passes the declared
            // count.
            if (count > delivery.ByteCount)
                throw ClientErrors.Raise(ClientError.Integrity);
            if (filled == chunk.Length)
            {
                hash.AppendData(chunk, 0, filled);
                vault.Append(chunk.AsSpan(0, filled), file);
                filled = 0;
            }
        }
        if (filled > 0)
        {
            hash.AppendData(chunk, 0, filled);
            vault.Append(chunk.AsSpan(0, filled), file);
        }
        // A short body or digest mismatch is reported only after the data has reached the vault
        // file.
        if (count != delivery.ByteCount || FileDigest.Hex(hash.GetHashAndReset()) != expected)
            throw ClientErrors.Raise(ClientError.Integrity);
        return file;
    }

    public void Dispose() => _client.Dispose();
}
