/*
 * Runs a browser authorization-code sign-in with PKCE, exchanges the returned code at the token
 * endpoint, checks the ID token's nonce, and stores the tokens under the "tokens" key of the
 * secret store. AccessTokenAsync returns the saved access token until it is within 60 seconds of
 * expiry, then starts one shared refresh that concurrent callers await. SignOutAsync replaces the
 * generation GUID, cancels any sign-in or refresh in progress, moves the refresh token to
 * "pending-revocation" and deletes the saved tokens. RetryRevocationAsync posts that pending token
 * to the revoke endpoint and clears it only after an HTTP 200, and every sign-in runs it first.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalviTo.Core;

/// <summary>Owns the entire browser PKCE and token lifecycle.</summary>
public sealed class CognitoAuth : IAccessTokenProvider
{
    private readonly ISecretStore _store;
    private readonly IHttpTransport _transport;
    private readonly IAuthenticationBrowser _browser;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Refresh task shared by every AccessTokenAsync caller while it runs. It is null when no
    /// refresh is running.
    /// </summary>
    private Task<string> _refresh;
    private CancellationTokenSource _refreshCancellation;
    private CancellationTokenSource _browserCancellation;
    private bool _signingIn;
    /// <summary>
    /// SignInAsync and RefreshAsync capture this value when they start. If SignOutAsync has
    /// replaced it by the time their token request returns, they throw OperationCanceledException
    /// instead of saving tokens.
    /// </summary>
    private Guid _generation = Guid.NewGuid();

    public CognitoAuth(ISecretStore store, IHttpTransport transport, IAuthenticationBrowser browser, Func<DateTimeOffset> clock = null)
    {
        _store = store;
        _transport = transport;
        _browser = browser;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>True when this device has browser-managed sign-in material.</summary>
    public bool HasSavedTokens => _store.Read("tokens") is not null;

    /// <summary>Performs browser PKCE sign-in when no sign-in is already active.</summary>
    public async Task SignInAsync(CancellationToken cancellation = default)
    {
        // A second call made while a sign-in is active fails with an Authentication error rather
        // than waiting for the first.
        if (_signingIn) throw ClientErrors.Raise(ClientError.Authentication);
        _signingIn = true;

        try
        {
            // A revocation left over from an earlier sign-out must succeed first. If it fails,
            // RevocationPending propagates and the browser never opens.
            await RetryRevocationAsync(cancellation).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            var pkce = new Pkce();
            var epoch = _generation;
            Uri callback;
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                // Publishing the linked source lets CancelSignIn stop just the browser step. The
                // field is cleared before the using block disposes the source.
                _browserCancellation = linked;
                try
                {
                    callback = await _browser.AuthorizeAsync(pkce.AuthorizationUrl, linked.Token).ConfigureAwait(false);
                }
                finally
                {
                    _browserCancellation = null;
                }
                // If CancelSignIn fired but the browser still returned a callback, that callback
                // is discarded.
                if (linked.IsCancellationRequested) throw new OperationCanceledException();
            }
            cancellation.ThrowIfCancellationRequested();
            var response = await TokenRequestAsync(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = pkce.CodeFrom(callback),
                ["redirect_uri"] = BackendConfiguration.Callback,
                ["code_verifier"] = pkce.Verifier
            }, cancellation).ConfigureAwait(false);
            // A sign-out that happened during the code exchange makes the response unusable, so
            // nothing is saved.
            if (epoch != _generation) throw new OperationCanceledException();
            // The ID token is required, and its nonce claim must equal the one created for this
            // attempt. An unparsable token yields null and fails this check.
            if (response.IdToken is null || NonceIn(response.IdToken) != pkce.Nonce) throw ClientErrors.Raise(ClientError.Authentication);
            // No previous refresh token is passed, so the response itself must contain one or Save
            // throws.
            Save(response, null);
        }
        finally
        {
            _signingIn = false;
        }
    }

    public void CancelSignIn()
    {
        try
        {
            // The field can still point at a source the using block has just disposed, which is
            // why ObjectDisposedException is ignored.
            _browserCancellation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    internal static string NonceIn(string jwt)
    {
        var parts = jwt.Split('.');
        if (parts.Length != 3) return null;
        // Converts the base64url payload to standard base64. The padding term (4 - len % 4) % 4
        // gives 2 '=' for a length of 22 and none for a length of 24.
        var payload = parts[1].Replace('-', '+').Replace('_', '/');
        payload += new string('=', (4 - payload.Length % 4) % 4);
        try
        {
            using var document = JsonDocument.Parse(Convert.FromBase64String(payload));
            return document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("nonce", out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (Exception failure) when (failure is FormatException or JsonException)
        {
            // A malformed payload returns null, the same as a missing or non-string nonce.
            return null;
        }
    }

    public async Task<string> AccessTokenAsync(CancellationToken cancellation = default)
    {
        var refresh = _refresh;
        // A caller joining a refresh already in progress only stops waiting when its own token is
        // cancelled. The shared refresh keeps running.
        if (refresh is not null) return await refresh.WaitAsync(cancellation).ConfigureAwait(false);
        var tokens = ReadTokens() ?? throw ClientErrors.Raise(ClientError.SignInRequired);
        // Tokens are refreshed early, inside a 60-second margin. With 30 seconds left before
        // ExpiresAt, the code takes the refresh path.
        if (tokens.ExpiresAt - _clock() > TimeSpan.FromSeconds(60)) return tokens.AccessToken;
        var epoch = _generation;
        // The refresh gets its own token source, separate from the caller's, so only SignOutAsync
        // can cancel it.
        var refreshCancellation = new CancellationTokenSource();
        _refreshCancellation = refreshCancellation;
        refresh = RefreshAsync(tokens, epoch, refreshCancellation.Token);
        _refresh = refresh;
        try
        {
            return await refresh.WaitAsync(cancellation).ConfigureAwait(false);
        }
        finally
        {
            // The starting caller clears the shared fields when the refresh itself settles, not
            // when its own wait is cancelled, and only if they still hold this refresh. Callers
            // who joined at the top never clear them.
            _ = refresh.ContinueWith(_ =>
            {
                if (object.ReferenceEquals(_refresh, refresh))
                {
                    _refresh = null;
                    _refreshCancellation = null;
                    refreshCancellation.Dispose();
                }
            }, TaskContinuationOptions.ExecuteSynchronously);
        }
    }

    private async Task<string> RefreshAsync(Tokens tokens, Guid epoch, CancellationToken cancellation)
    {
        var response = await TokenRequestAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = tokens.RefreshToken
        }, cancellation).ConfigureAwait(false);
        cancellation.ThrowIfCancellationRequested();
        if (epoch != _generation) throw new OperationCanceledException();
        // The old refresh token is passed so it is kept when the response carries no new one.
        Save(response, tokens.RefreshToken);
        return response.AccessToken;
    }

    private Tokens ReadTokens()
    {
        var data = _store.Read("tokens");
        if (data is null) return null;
        // Corrupt stored data is treated as no tokens, which AccessTokenAsync reports as
        // SignInRequired.
        try { return JsonSerializer.Deserialize<Tokens>(data, Wire.Local); }
        catch (JsonException) { return null; }
    }

    private void Save(TokenResponse response, string previousRefresh)
    {
        var refresh = response.RefreshToken ?? previousRefresh;
        // Saving requires a bearer token type (any case), a non-empty access token, a positive
        // lifetime and a refresh token from the response or the previous one.
        if (!string.Equals(response.TokenType, "bearer", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(response.AccessToken) || response.ExpiresIn <= 0 || string.IsNullOrEmpty(refresh))
            throw ClientErrors.Raise(ClientError.Authentication);
        // Expiry is stored as an absolute time. An ExpiresIn of 3600 at 10:00 gives 11:00.
        var tokens = new Tokens(response.AccessToken, refresh, _clock().AddSeconds(response.ExpiresIn));
        _store.Write(JsonSerializer.SerializeToUtf8Bytes(tokens, Wire.Local), "tokens");
    }

    internal static byte[] Form(IReadOnlyDictionary<string, string> fields)
    {
        // Keys are sorted ordinally and both keys and values are percent-escaped. {"b":"x
        // y","a":"1"} becomes "a=1&b=x%20y".
        var text = string.Join("&", fields.OrderBy(item => item.Key, StringComparer.Ordinal)
            .Select(item => Uri.EscapeDataString(item.Key) + "=" + Uri.EscapeDataString(item.Value)));
        return Encoding.UTF8.GetBytes(text);
    }

    private static HttpRequestMessage Request(string path, IReadOnlyDictionary<string, string> fields)
    {
        // Every request carries client_id, and it overwrites any caller-supplied value.
        var values = new Dictionary<string, string>(fields) { ["client_id"] = BackendConfiguration.ClientId };
        var request = new HttpRequestMessage(HttpMethod.Post, BackendConfiguration.Hosted(path));
        request.Content = new ByteArrayContent(Form(values));
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
        return request;
    }

    private async Task<TokenResponse> TokenRequestAsync(IReadOnlyDictionary<string, string> fields, CancellationToken cancellation)
    {
        using var request = Request("oauth2/token", fields);
        var reply = await _transport.SendAsync(request, TimeSpan.FromSeconds(30), cancellation).ConfigureAwait(false);
        // Any status other than 200, or a body that does not decode, becomes an Authentication
        // error.
        if (reply.StatusCode != (int)HttpStatusCode.OK)
            throw ClientErrors.Raise(ClientError.Authentication);
        return Wire.TryDecode<TokenResponse>(reply.Body) ?? throw ClientErrors.Raise(ClientError.Authentication);
    }

    /// <summary>Cancels in-flight sign-in and refresh, queues the refresh token for revocation and removes saved tokens.</summary>
    public async Task SignOutAsync(CancellationToken cancellation = default)
    {
        // The generation changes before anything is cancelled, so an operation finishing during
        // sign-out already sees the mismatch.
        _generation = Guid.NewGuid();
        CancelSignIn();
        try
        {
            _refreshCancellation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        var refresh = _refresh;
        if (refresh is not null)
        {
            try
            {
                // Waits for the cancelled refresh to settle and ignores its outcome, so it cannot
                // finish after the tokens are deleted.
                await refresh.ConfigureAwait(false);
            }
            catch
            {
            }
        }
        _refresh = null;
        var active = ReadTokens();
        // The refresh token is stored for revocation before the tokens are deleted, so it is not
        // lost if revocation fails.
        if (active is not null) _store.Write(Encoding.UTF8.GetBytes(active.RefreshToken), "pending-revocation");
        _store.Delete("tokens");
        // If this fails, RevocationPending is thrown even though the user is already signed out
        // locally. The next sign-in retries it.
        await RetryRevocationAsync(cancellation).ConfigureAwait(false);
    }

    public async Task RetryRevocationAsync(CancellationToken cancellation = default)
    {
        var marker = _store.Read("pending-revocation");
        if (marker is null) return;
        var token = Encoding.UTF8.GetString(marker);
        try
        {
            using var request = Request("oauth2/revoke", new Dictionary<string, string> { ["token"] = token });
            var reply = await _transport.SendAsync(request, TimeSpan.FromSeconds(30), cancellation).ConfigureAwait(false);
            if (reply.StatusCode != (int)HttpStatusCode.OK)
                throw ClientErrors.Raise(ClientError.RevocationPending);
            _store.Delete("pending-revocation");
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through unwrapped and leaves the marker for a later retry.
            throw;
        }
        catch (Exception failure)
        {
            // Any other failure, including a non-200 reply, is rethrown as RevocationPending and
            // keeps the marker.
            throw ClientErrors.Raise(ClientError.RevocationPending, failure);
        }
    }

    /// <summary>
    /// Persisted form of the tokens, serialized with Wire.Local.
    /// </summary>
    private sealed record Tokens(string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt);
    /// <summary>
    /// Token endpoint reply. Missing required members make Wire.TryDecode's result unusable, which
    /// becomes an Authentication error.
    /// </summary>
    private sealed record TokenResponse
    {
        public required string AccessToken { get; init; }
        public string IdToken { get; init; }
        public string RefreshToken { get; init; }
        public required double ExpiresIn { get; init; }
        public required string TokenType { get; init; }
    }
}
