/*
 * Keeps content in a locked folder of encrypted temporary files and writes it out in plain form
 * only after its length and SHA-256 match what was expected. The same code also hashes local
 * files, picks media types, sends HTTP requests with a deadline, counts PDF pages and runs a PKCE
 * browser sign-in. EncryptedTemporaryFiles must first be started with LaunchCleanup, which takes
 * an exclusive lock file and wipes leftovers. Create then makes the session key and an empty file.
 * SaveAsync decrypts that file's AES-GCM frames into a new destination, comparing against the
 * format that FileDigest.Hex and NormalizedDigest share. Pkce builds the authorization URL and
 * later checks the callback's state before handing back the code.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
namespace DalviTo.Core {
public sealed class EncryptedTemporaryFiles : IDisposable {
 /// <summary>
 /// MaxChunk is the largest plaintext per frame. On disk each frame is a 4-byte big-endian length,
 /// then a 12-byte nonce, the ciphertext and a 16-byte tag, so a valid length lies between 28 and
 /// MaxChunk + 28.
 /// </summary>
 public const int MaxChunk = 1 << 20; const int NonceSize = 12, TagSize = 16;
 /// <summary>
 /// A non-null _lock means LaunchCleanup succeeded, and Create and Cleanup depend on it. _key is
 /// set by Create and zeroed by Cleanup and Dispose.
 /// </summary>
 readonly string _root; readonly ISecretStore _store; byte[]? _key; FileStream? _lock;
 /// <summary>
 /// The root is made absolute here so that Owns can compare parent directories against it directly.
 /// </summary>
 public EncryptedTemporaryFiles(string? root, ISecretStore store) { _root = Path.GetFullPath(root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalviToData", "Playbook", "EncryptedTemporaryFiles")); _store = store; }
 public string Root => _root;
 /// <summary>
 /// A root that is a reparse point is refused, so the folder that gets wiped is never redirected
 /// elsewhere. Opening .lock with FileShare.None stops a second process from taking the same folder
 /// while this one holds it. Calling this again reuses the held lock and just cleans.
 /// </summary>
 public void LaunchCleanup() { Directory.CreateDirectory(_root); if (new DirectoryInfo(_root).Attributes.HasFlag(FileAttributes.ReparsePoint)) throw ClientErrors.Raise(ClientError.Storage); if (_lock is null) { try { _lock = new FileStream(Path.Combine(_root, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.None); } catch (IOException cause) { throw ClientErrors.Raise(ClientError.Storage, cause); } catch (UnauthorizedAccessException cause) { throw ClientErrors.Raise(ClientError.Storage, cause); } } Cleanup(); }
 /// <summary>
 /// Does nothing before LaunchCleanup. The key is dropped from memory and from the store, so
 /// leftover encrypted files can no longer be decrypted. Then every entry except .lock is deleted,
 /// and subfolders are removed recursively.
 /// </summary>
 public void Cleanup() { if (_lock is null) return; if (_key is not null) CryptographicOperations.ZeroMemory(_key); _key = null; _store.Delete("temporary-aes-key"); if (!Directory.Exists(_root)) return; try { foreach (var entry in Directory.EnumerateFileSystemEntries(_root)) { if (Path.GetFileName(entry) == ".lock") continue; if (Directory.Exists(entry)) Directory.Delete(entry, true); else File.Delete(entry); } } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { throw ClientErrors.Raise(ClientError.Storage, error); } }
 /// <summary>
 /// The key is made lazily on the first Create after a cleanup and written to the store before it
 /// is kept. CreateNew with a random 32-hex-digit name never reuses an existing file; the file is
 /// left empty.
 /// </summary>
 public string Create() { if (_lock is null) throw ClientErrors.Raise(ClientError.Storage); if (_key is null) { var key = RandomNumberGenerator.GetBytes(32); _store.Write(key, "temporary-aes-key"); _key = key; } var path = Path.Combine(_root, Guid.NewGuid().ToString("N")); try { using var _ = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
  } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { throw ClientErrors.Raise(ClientError.Storage, error); } return path; }
 /// <summary>
 /// Encrypts the data under the key Create made and appends it to that vault file, in frames of at
 /// most MaxChunk plaintext bytes, each in the layout SaveAsync reads, with a fresh random nonce.
 /// </summary>
 public void Append(ReadOnlySpan<byte> data, string file) { if (!Owns(file) || _key is null) throw ClientErrors.Raise(ClientError.Storage); try { using var output = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.None); using var aes = new AesGcm(_key, TagSize); while (!data.IsEmpty) { var piece = data[..Math.Min(data.Length, MaxChunk)]; var frame = new byte[4 + NonceSize + piece.Length + TagSize]; BinaryPrimitives.WriteUInt32BigEndian(frame, (uint)(frame.Length - 4)); RandomNumberGenerator.Fill(frame.AsSpan(4, NonceSize)); aes.Encrypt(frame.AsSpan(4, NonceSize), piece, frame.AsSpan(4 + NonceSize, piece.Length), frame.AsSpan(4 + NonceSize + piece.Length, TagSize)); output.Write(frame); data = data[piece.Length..]; } } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { throw ClientErrors.Raise(ClientError.Storage, error); } }
 /// <summary>
 /// True only when the parent directory equals the root, ignoring case. For example, root\abc
 /// matches but root\sub\abc does not.
 /// </summary>
 bool Owns(string path) => StringComparer.OrdinalIgnoreCase.Equals(Path.GetFullPath(Path.GetDirectoryName(path) ?? ""), _root);
 /// <summary>
 /// The digest is checked before the destination exists, so a malformed digest leaves nothing
 /// behind, and CreateNew never overwrites a file. Each frame's header is read first. Zero bytes at
 /// a frame boundary ends the loop, while a partial header, an out-of-range length, a short payload
 /// or a failed tag raises Integrity. The running count is checked before each write, so oversized
 /// content stops early. For example, 2.5 MiB gives frame lengths 1048604, 1048604 and 524316. Any
 /// failure, including cancellation, deletes the destination once it is closed.
 /// </summary>
 public async Task SaveAsync(string encrypted, string destination, string digest, long byteCount, System.Threading.CancellationToken cancellation = default) { if (!Owns(encrypted) || _key is null) throw ClientErrors.Raise(ClientError.Storage); var expected = FileDigest.NormalizedDigest(digest); FileStream output; try { output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, MaxChunk, FileOptions.Asynchronous); } catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { throw ClientErrors.Raise(ClientError.Storage, error); } var success = false; try { await using var input = new FileStream(encrypted, FileMode.Open, FileAccess.Read, FileShare.None, MaxChunk, FileOptions.Asynchronous); using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); using var aes = new AesGcm(_key, TagSize); var header = new byte[4]; var plain = new byte[MaxChunk]; long count = 0; while (true) { cancellation.ThrowIfCancellationRequested(); var read = await ReadFullyAsync(input, header, cancellation).ConfigureAwait(false); if (read == 0) break; if (read != 4) throw ClientErrors.Raise(ClientError.Integrity); var size = BinaryPrimitives.ReadUInt32BigEndian(header); if (size < NonceSize + TagSize || size > MaxChunk + NonceSize + TagSize) throw ClientErrors.Raise(ClientError.Integrity); var payload = new byte[(int)size]; if (await ReadFullyAsync(input, payload, cancellation).ConfigureAwait(false) != payload.Length) throw ClientErrors.Raise(ClientError.Integrity); var cipherCount = payload.Length - NonceSize - TagSize; try { aes.Decrypt(payload.AsSpan(0, NonceSize), payload.AsSpan(NonceSize, cipherCount), payload.AsSpan(NonceSize + cipherCount, TagSize), plain.AsSpan(0, cipherCount)); } catch (CryptographicException) { throw ClientErrors.Raise(ClientError.Integrity); } hash.AppendData(plain, 0, cipherCount); count += cipherCount; if (count > byteCount) throw ClientErrors.Raise(ClientError.Integrity); await output.WriteAsync(plain.AsMemory(0, cipherCount), cancellation).ConfigureAwait(false); } if (count != byteCount || FileDigest.Hex(hash.GetHashAndReset()) != expected) throw ClientErrors.Raise(ClientError.Integrity); output.Flush(true); success = true; } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { throw ClientErrors.Raise(ClientError.Storage, error); } finally { await output.DisposeAsync().ConfigureAwait(false); if (!success) { try { File.Delete(destination); } catch { } } } }
 /// <summary>
 /// Loops because ReadAsync may return fewer bytes than asked. A short total therefore means end of
 /// stream, which lets SaveAsync tell a clean end (0) from truncation.
 /// </summary>
 static async Task<int> ReadFullyAsync(Stream stream, byte[] buffer, System.Threading.CancellationToken cancellation) { var total = 0; while (total < buffer.Length) { var read = await stream.ReadAsync(buffer.AsMemory(total), cancellation).ConfigureAwait(false); if (read == 0) break; total += read; } return total; }
 /// <summary>
 /// Releases the lock and wipes the in-memory key, but unlike Cleanup it leaves the files and the
 /// stored key in place.
 /// </summary>
 public void Dispose() { _lock?.Dispose(); _lock = null; if (_key is not null) CryptographicOperations.ZeroMemory(_key); _key = null; }
}
/// <summary>
/// Holds the byte count, the lowercase hex SHA-256 and the media type of one file.
/// </summary>
public sealed record FileDigest(string Path, long ByteCount, string Sha256, string MediaType) { public const int ChunkSize = 1 << 20;
 /// <summary>
 /// Missing files, directories and reparse points raise InvalidRequest. The size comes from the
 /// bytes actually read, not from FileInfo, so the size and the hash always describe the same
 /// bytes.
 /// </summary>
 public static async Task<FileDigest> ReadAsync(string path, System.Threading.CancellationToken cancellation = default) { var info = new FileInfo(path); if (!info.Exists || info.Attributes.HasFlag(FileAttributes.Directory) || info.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw ClientErrors.Raise(ClientError.InvalidRequest); await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkSize, FileOptions.SequentialScan | FileOptions.Asynchronous); using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); var buffer = new byte[ChunkSize]; long count = 0; int read; while ((read = await file.ReadAsync(buffer, cancellation).ConfigureAwait(false)) > 0) { cancellation.ThrowIfCancellationRequested(); hash.AppendData(buffer, 0, read); count += read; } return new FileDigest(path, count, Hex(hash.GetHashAndReset()), MediaTypeFor(path)); }
 public static string Hex(ReadOnlySpan<byte> digest) => Convert.ToHexStringLower(digest);
 /// <summary>
 /// Accepts an optional case-sensitive "sha256:" prefix and hex in either case. For example,
 /// "sha256:" followed by 64 uppercase hex digits becomes 64 lowercase digits, matching Hex, so an
 /// ordinal comparison works. Any other length or a non-hex character raises Integrity.
 /// </summary>
 public static string NormalizedDigest(string value) { var normalized = (value.StartsWith("sha256:", StringComparison.Ordinal) ? value.Substring(7) : value).ToLowerInvariant(); if (normalized.Length != 64 || normalized.Any(c => !Uri.IsHexDigit(c))) throw ClientErrors.Raise(ClientError.Integrity); return normalized; }
 /// <summary>
 /// The extension is matched ignoring case, so "Scan.TIF" gives image/tiff. A missing or unlisted
 /// extension falls back to application/octet-stream.
 /// </summary>
 public static string MediaTypeFor(string path) => System.IO.Path.GetExtension(path).TrimStart('.').ToLowerInvariant() switch { "pdf" => "application/pdf", "jpg" or "jpeg" => "image/jpeg", "png" => "image/png", "gif" => "image/gif", "bmp" => "image/bmp", "tif" or "tiff" => "image/tiff", "heic" => "image/heic", "heif" => "image/heif", "webp" => "image/webp", "mp3" => "audio/mpeg", "m4a" => "audio/mp4", "wav" => "audio/wav", "aac" => "audio/aac", "flac" => "audio/flac", "ogg" => "audio/ogg", "mp4" => "video/mp4", "m4v" => "video/x-m4v", "mov" => "video/quicktime", "avi" => "video/avi", "mkv" => "video/x-matroska", "wmv" => "video/x-ms-wmv", "txt" => "text/plain", "csv" => "text/csv", "rtf" => "text/rtf", "html" or "htm" => "text/html", "md" => "text/markdown", "json" => "application/json", "xml" => "application/xml", "zip" => "application/zip", "doc" => "application/msword", "docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document", "xls" => "application/vnd.ms-excel", "xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "ppt" => "application/vnd.ms-powerpoint", "pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation", _ => "application/octet-stream" };
}
public sealed record HttpReply(int StatusCode, byte[] Body, System.Net.Http.Headers.HttpResponseHeaders? Headers = null);
public sealed class RequestTimeoutException : Exception { public RequestTimeoutException() : base("The request timed out.") { } }
public static class PrivateHttp {
 /// <summary>
 /// Redirects, cookies and decompression are off, so each reply is exactly what the server sent.
 /// Without a timeout argument the client never times out on its own, leaving deadlines to the
 /// caller's token. ExpectContinue is off, so bodies are sent without waiting for 100 Continue.
 /// </summary>
 public static HttpClient CreateClient(TimeSpan? clientTimeout = null) { var client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.None, ConnectTimeout = TimeSpan.FromSeconds(30), PooledConnectionLifetime = TimeSpan.FromMinutes(10) }, true) { Timeout = clientTimeout ?? System.Threading.Timeout.InfiniteTimeSpan }; client.DefaultRequestHeaders.ExpectContinue = false; return client; }
 /// <summary>
 /// True for Unavailable client errors, timeouts and socket- or connection-level failures.
 /// Everything else, such as cancellation or other exceptions, returns false.
 /// </summary>
 public static bool IsTransient(Exception error) => error switch { ClientException client => client.Error == ClientError.Unavailable, RequestTimeoutException => true, HttpRequestException http => http.InnerException is System.Net.Sockets.SocketException or IOException || http.HttpRequestError is HttpRequestError.Unknown or HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError or HttpRequestError.SecureConnectionError or HttpRequestError.ResponseEnded, IOException => true, _ => false };
}
public sealed class HttpClientTransport : IHttpTransport, IDisposable {
 /// <summary>
 /// The transport owns the client, so Dispose disposes it even when the caller supplied it.
 /// </summary>
 readonly HttpClient _client; public HttpClientTransport(HttpClient? client = null) { _client = client ?? PrivateHttp.CreateClient(); }
 /// <summary>
 /// One deadline covers both the headers and the full body. Any status code is returned unchecked.
 /// A cancellation that the caller did not request becomes RequestTimeoutException, which
 /// IsTransient treats as retryable, while the caller's own cancellation propagates as is.
 /// </summary>
 public async Task<HttpReply> SendAsync(HttpRequestMessage request, TimeSpan timeout, System.Threading.CancellationToken cancellation) { using var deadline = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellation); deadline.CancelAfter(timeout); try { using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseContentRead, deadline.Token).ConfigureAwait(false); var body = await response.Content.ReadAsByteArrayAsync(deadline.Token).ConfigureAwait(false); return new HttpReply((int)response.StatusCode, body, response.Headers); } catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { throw new RequestTimeoutException(); } }
 public void Dispose() => _client.Dispose();
}
/// <summary>
/// The "%PDF-" signature is checked before PdfPig parses anything. Any failure returns 0, so 0
/// means either no pages or the count could not be taken.
/// </summary>
public static class PdfPages { public static int Count(string path) { try { using var stream = File.OpenRead(path); Span<byte> head = stackalloc byte[5]; if (stream.Read(head) != 5 || !head.SequenceEqual("%PDF-"u8)) return 0; stream.Position = 0; using var document = UglyToad.PdfPig.PdfDocument.Open(stream); return document.NumberOfPages; } catch (Exception) { return 0; } } }
public sealed class Pkce {
 public string Verifier { get; }
 public string State { get; }
 public string Nonce { get; }
 /// <summary>
 /// Recomputed from Verifier on every read as the unpadded base64url SHA-256 that the S256 method
 /// expects.
 /// </summary>
 public string Challenge => Base64Url(System.Security.Cryptography.SHA256.HashData(Encoding.ASCII.GetBytes(Verifier)));
 /// <summary>
 /// Three independent 32-byte random values, each 43 characters once encoded.
 /// </summary>
 public Pkce() : this(Random(), Random(), Random()) { }
 internal Pkce(string verifier, string state, string nonce) { Verifier = verifier; State = state; Nonce = nonce; }
 /// <summary>
 /// 32 bytes give 44 base64 characters ending in one '='. Swapping characters and trimming the
 /// padding leaves 43 URL-safe characters.
 /// </summary>
 public static string Base64Url(ReadOnlySpan<byte> data) => Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');
 static string Random() => Base64Url(RandomNumberGenerator.GetBytes(32));
 /// <summary>
 /// Every name and value is percent-escaped and joined in this fixed order after the hosted
 /// authorize path.
 /// </summary>
 public Uri AuthorizationUrl { get { var values = new[] { ("response_type", "code"), ("client_id", BackendConfiguration.ClientId), ("redirect_uri", BackendConfiguration.Callback), ("scope", BackendConfiguration.Scopes), ("state", State), ("nonce", Nonce), ("code_challenge", Challenge), ("code_challenge_method", "S256") }; var query = string.Join("&", values.Select(item => Uri.EscapeDataString(item.Item1) + "=" + Uri.EscapeDataString(item.Item2))); return new Uri(BackendConfiguration.Hosted("oauth2/authorize").AbsoluteUri + "?" + query); } }
 public string CodeFrom(Uri callback) => CodeFrom(callback.OriginalString);
 /// <summary>
 /// The state must appear exactly once and equal State, no error parameter may be present, and the
 /// code must appear exactly once and be non-empty. Otherwise Authentication is raised. A repeated
 /// state reads as null and fails the comparison.
 /// </summary>
 public string CodeFrom(string callback) { var query = ParseCallback(callback) ?? throw ClientErrors.Raise(ClientError.Authentication); if (Value("state", ref query) != State || query.Any(item => item.Item1 == "error")) throw ClientErrors.Raise(ClientError.Authentication); var code = Value("code", ref query); if (string.IsNullOrEmpty(code)) throw ClientErrors.Raise(ClientError.Authentication); return code; }
 /// <summary>
 /// The configured callback is matched as a prefix, ignoring case, and one slash may come before
 /// the query. A fragment, or anything else that is not a query, returns null. For example,
 /// callback + "/?state=a&amp;code=b" gives (state,a),(code,b). A key without '=' gets a null
 /// value, and nothing after the prefix gives an empty list.
 /// </summary>
 internal static List<(string, string?)>? ParseCallback(string callback) { var expected = BackendConfiguration.Callback; if (callback.Length < expected.Length || !string.Equals(callback.Substring(0, expected.Length), expected, StringComparison.OrdinalIgnoreCase)) return null; var rest = callback.Substring(expected.Length); if (rest == "/" || rest.StartsWith("/?", StringComparison.Ordinal)) rest = rest.Substring(1); if (rest.Length == 0) return new(); if (rest[0] != '?' || rest.Contains('#')) return null; var result = new List<(string, string?)>(); foreach (var pair in rest.Substring(1).Split('&')) { if (pair.Length == 0) continue; var separator = pair.IndexOf('='); var key = separator < 0 ? pair : pair.Substring(0, separator); string? value = separator < 0 ? null : pair.Substring(separator + 1); result.Add((Uri.UnescapeDataString(key), value == null ? null : Uri.UnescapeDataString(value))); } return result; }
 /// <summary>
 /// Checks only the scheme prefix, ignoring case. It does not check the host, path or query.
 /// </summary>
 public static bool LooksLikeCallback(string? argument) => argument != null && argument.StartsWith(BackendConfiguration.CallbackScheme + "://", StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// Returns null when the name is missing or repeated, so duplicates are never resolved by picking
 /// one.
 /// </summary>
 static string? Value(string name, ref List<(string, string?)> query) { var matches = query.Where(item => item.Item1 == name).ToArray(); if (matches.Length != 1) return null; return matches[0].Item2; }
}
}
