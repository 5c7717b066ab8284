/*
 * Stand-in for the servers the client talks to, which cannot be had here: the Cognito hosted UI,
 * the review service's API and S3's presigned URLs. One in-process HttpMessageHandler answers each
 * request by host and path from the state the earlier requests left, so no test touches the
 * network. This part holds the routing, the account and the hosted UI: authorization codes bound
 * to their PKCE challenge and nonce, tokens issued, refreshed and revoked. The API and S3 are in
 * ServiceStub.Api.cs.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DalviTo.Core;

namespace DalviTo.Stubs;

public sealed partial class ServiceStub : HttpMessageHandler
{
    /// <summary>The S3 host the upload and result grants point at.</summary>
    public static readonly string StorageHost = "dalvito-transfers.s3." + BackendConfiguration.Region + ".amazonaws.com";
    public static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

    readonly object _gate = new();
    readonly Func<DateTimeOffset> _clock;
    readonly byte[] _signingKey = RandomNumberGenerator.GetBytes(32);
    readonly Dictionary<string, (string Challenge, string Nonce)> _codes = [];
    readonly Dictionary<string, DateTimeOffset> _accessTokens = [];
    readonly Dictionary<string, string> _accessTokenRefresh = [];
    readonly HashSet<string> _refreshTokens = [];
    readonly HashSet<string> _revoked = [];

    public ServiceStub(Func<DateTimeOffset>? clock = null) => _clock = clock ?? (() => DateTimeOffset.UtcNow);

    /// <summary>Runs left on the account; null while it has no paid membership.</summary>
    public int? PaidRuns { get; private set; }

    /// <summary>A test's own call: the account buys a membership with this many runs.</summary>
    public void MakePaid(int runs) { lock (_gate) PaidRuns = runs; }

    /// <summary>Refresh tokens the hosted UI has revoked.</summary>
    public int RevokedCount { get { lock (_gate) return _revoked.Count; } }

    /// <summary>Answers this many more status polls with a 503, as a service briefly down.</summary>
    public int FailNextPolls { get; set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(cancellationToken);
        var url = request.RequestUri!;
        lock (_gate)
        {
            try
            {
                if (url.Host == BackendConfiguration.HostedUI.Host) return HostedUi(request, url, body);
                if (url.Host == BackendConfiguration.ResourceBase.Host) return Api(request, url, body);
                if (url.Host == StorageHost) return Storage(request, url, body);
                throw new HttpRequestException("No such host: " + url.Host);
            }
            catch (Exception error) when (error is JsonException or KeyNotFoundException or FormatException or InvalidOperationException)
            {
                return Fault(HttpStatusCode.BadRequest, "INVALID_REQUEST");
            }
        }
    }

    HttpResponseMessage HostedUi(HttpRequestMessage request, Uri url, byte[] body)
    {
        switch (request.Method.Method, url.AbsolutePath)
        {
            case ("GET", "/oauth2/authorize"):
            {
                var query = Fields(url.Query.TrimStart('?'));
                if (query["response_type"] != "code" || query["client_id"] != BackendConfiguration.ClientId ||
                    query["redirect_uri"] != BackendConfiguration.Callback || query["code_challenge_method"] != "S256")
                    return new HttpResponseMessage(HttpStatusCode.BadRequest);
                var code = Pkce.Base64Url(RandomNumberGenerator.GetBytes(24));
                _codes[code] = (query["code_challenge"], query["nonce"]);
                var response = new HttpResponseMessage(HttpStatusCode.Found);
                response.Headers.Location = new Uri(query["redirect_uri"] + "?code=" + code + "&state=" + Uri.EscapeDataString(query["state"]));
                return response;
            }
            case ("POST", "/oauth2/token"):
            {
                var form = Fields(Encoding.UTF8.GetString(body));
                if (form["client_id"] != BackendConfiguration.ClientId) return TokenError("invalid_client");
                if (form["grant_type"] == "authorization_code")
                {
                    // A code is good once, for the verifier whose challenge the authorization URL carried.
                    if (!_codes.Remove(form["code"], out var grant) || form["redirect_uri"] != BackendConfiguration.Callback ||
                        Pkce.Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"]))) != grant.Challenge)
                        return TokenError("invalid_grant");
                    var refresh = Pkce.Base64Url(RandomNumberGenerator.GetBytes(32));
                    _refreshTokens.Add(refresh);
                    return Reply(HttpStatusCode.OK, new
                    {
                        AccessToken = IssueAccessToken(refresh),
                        IdToken = IdToken(grant.Nonce),
                        RefreshToken = refresh,
                        ExpiresIn = (int)TokenLifetime.TotalSeconds,
                        TokenType = "Bearer"
                    });
                }
                if (form["grant_type"] == "refresh_token")
                {
                    var refresh = form["refresh_token"];
                    if (!_refreshTokens.Contains(refresh) || _revoked.Contains(refresh)) return TokenError("invalid_grant");
                    return Reply(HttpStatusCode.OK, new
                    {
                        AccessToken = IssueAccessToken(refresh),
                        ExpiresIn = (int)TokenLifetime.TotalSeconds,
                        TokenType = "Bearer"
                    });
                }
                return TokenError("unsupported_grant_type");
            }
            case ("POST", "/oauth2/revoke"):
            {
                var form = Fields(Encoding.UTF8.GetString(body));
                if (form["client_id"] != BackendConfiguration.ClientId) return TokenError("invalid_client");
                // Revoking a refresh token also ends every access token issued from it.
                if (_refreshTokens.Contains(form["token"])) _revoked.Add(form["token"]);
                return new HttpResponseMessage(HttpStatusCode.OK);
            }
            default:
                return new HttpResponseMessage(HttpStatusCode.NotFound);
        }
    }

    string IssueAccessToken(string refresh)
    {
        var token = Pkce.Base64Url(RandomNumberGenerator.GetBytes(32));
        _accessTokens[token] = _clock() + TokenLifetime;
        _accessTokenRefresh[token] = refresh;
        return token;
    }

    /// <summary>A bearer token this hosted UI issued, not expired and not revoked.</summary>
    bool Authorized(HttpRequestMessage request) =>
        request.Headers.Authorization is { Scheme: "Bearer", Parameter: { } token } &&
        _accessTokens.TryGetValue(token, out var expires) && expires > _clock() &&
        !_revoked.Contains(_accessTokenRefresh[token]);

    string IdToken(string nonce)
    {
        string Part(object value) => Pkce.Base64Url(JsonSerializer.SerializeToUtf8Bytes(value));
        var signed = Part(new { alg = "HS256", typ = "JWT" }) + "." + Part(new
        {
            sub = "reviewer",
            aud = BackendConfiguration.ClientId,
            nonce,
            exp = (_clock() + TokenLifetime).ToUnixTimeSeconds()
        });
        return signed + "." + Pkce.Base64Url(HMACSHA256.HashData(_signingKey, Encoding.ASCII.GetBytes(signed)));
    }

    static Dictionary<string, string> Fields(string text) => text.Split('&', StringSplitOptions.RemoveEmptyEntries)
        .Select(pair => pair.Split('=', 2))
        .ToDictionary(pair => Uri.UnescapeDataString(pair[0]), pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "");

    static HttpResponseMessage TokenError(string error) => Reply(HttpStatusCode.BadRequest, new { Error = error });

    static HttpResponseMessage Reply(HttpStatusCode status, object value) =>
        new(status) { Content = new ByteArrayContent(Wire.Encode(value)) };

    /// <summary>The service's error body: a code and a request id.</summary>
    static HttpResponseMessage Fault(HttpStatusCode status, string code) =>
        Reply(status, new { Error = new { Code = code, RequestId = Guid.NewGuid().ToString("N") } });
}
