/*
 * Wraps every call to the review backend in one request pipeline and builds the session workflow
 * on top of it. CallAsync is the single path: it refuses routes not marked live, checks URL
 * components, attaches a bearer token, version headers and an idempotency key for writes, then
 * decodes a success body or maps the error body to a ClientError. EntitlementsAsync is meant to
 * run first, because it fills Membership and the server flag that ProcessingAvailable reads. The
 * session calls then go create, upload (single or in parts, then complete), start, poll status,
 * fetch delivery and acknowledge, with DeleteAsync to cancel. A 403 "Missing Authentication Token"
 * reply adds its route pattern to _unavailable, and that shared set makes later calls on the same
 * pattern report Pending.
 */
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace DalviTo.Core;

/// <summary>
/// When deployment is null, each endpoint's own Availability decides whether it is live, and
/// sessionPurpose falls back to BackendConfiguration.PlaybookPurpose.
/// </summary>
public sealed class BackendApi(IAccessTokenProvider auth, IHttpTransport transport, string? sessionPurpose = null, Func<Endpoint, BackendRoutes>? deployment = null, string? appVersion = null)
{
    public Action<string>? Log { get; set; }
    /// <summary>
    /// Each URL component must be non-empty and use only ASCII letters, digits, '-' and '_', so a
    /// component containing '/' or '.' is rejected before any token is fetched.
    /// </summary>
    static readonly HashSet<char> AllowedIdCharacters = new("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-_");
    /// <summary>
    /// Holds route patterns the server has answered as unknown; this class only adds to the set and
    /// never clears it, so a route stays Pending for the instance's lifetime.
    /// </summary>
    readonly HashSet<string> _unavailable = [];
    readonly string _sessionPurpose = sessionPurpose ?? BackendConfiguration.PlaybookPurpose;
    readonly Func<Endpoint, BackendRoutes> _deployment = deployment ?? (endpoint => endpoint.Availability);
    readonly string _appVersion = appVersion ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
    /// <summary>
    /// Stays false until EntitlementsAsync gets a response, and is recomputed on every entitlements
    /// call.
    /// </summary>
    bool _serverProcessingAvailable;

    public bool ProcessingAvailable => RoutesAvailable && _serverProcessingAvailable;

    /// <summary>
    /// Parameterised endpoints are probed with the sample session id "check" so their route
    /// patterns resolve; all eight must be Live and the purpose must be "playbook".
    /// </summary>
    public bool RoutesAvailable => _sessionPurpose == "playbook" &&
        new[]
        {
            Endpoint.Entitlements,
            Endpoint.Sessions,
            Endpoint.Upload("check"),
            Endpoint.Start("check"),
            Endpoint.Status("check"),
            Endpoint.Delivery("check"),
            Endpoint.Acknowledge("check"),
            Endpoint.DeleteSession("check")
        }.All(endpoint => Availability(endpoint) == BackendRoutes.Live);

    /// <summary>
    /// A pattern recorded in _unavailable overrides whatever the deployment function says.
    /// </summary>
    public BackendRoutes Availability(Endpoint endpoint) => _unavailable.Contains(endpoint.RoutePattern)
        ? BackendRoutes.Pending
        : _deployment(endpoint);

    public async Task<TResponse> CallAsync<TResponse>(
        Endpoint endpoint,
        string method,
        object? body,
        Guid? idempotencyKey = null,
        CancellationToken cancellation = default)
    {
        // Checked before token retrieval, so a non-live route costs no authentication work.
        if (Availability(endpoint) != BackendRoutes.Live)
        {
            throw ClientErrors.Raise(ClientError.Pending);
        }
        string[] components = endpoint.Components;
        if (components.Any(component =>
                component.Length == 0 || component.Any(character => !AllowedIdCharacters.Contains(character))))
        {
            throw ClientErrors.Raise(ClientError.InvalidRequest);
        }
        string token = await auth.AccessTokenAsync(cancellation).ConfigureAwait(false);
        // Stops here if cancellation arrived while the token was being fetched, before the request
        // is built.
        cancellation.ThrowIfCancellationRequested();
        using var request = new HttpRequestMessage(new HttpMethod(method), BackendConfiguration.Resource(components));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.Add("X-AD-Platform", "windows");
        request.Headers.Add("X-AD-Version", _appVersion);
        // GET carries no key; a POST or DELETE without a caller key gets a fresh GUID, so only
        // caller-supplied keys repeat across retries, formatted as 36 upper-case hex-and-hyphen
        // characters.
        if (method is "POST" or "DELETE")
        {
            request.Headers.TryAddWithoutValidation("Idempotency-Key",
                (idempotencyKey ?? Guid.NewGuid()).ToString("D").ToUpperInvariant());
        }
        if (body is not null)
        {
            request.Content = new ByteArrayContent(Wire.Encode(body));
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        // Every call has a fixed 30-second timeout.
        HttpReply reply = await transport
            .SendAsync(request, TimeSpan.FromSeconds(30), cancellation)
            .ConfigureAwait(false);
        if (reply.StatusCode is >= 200 and < 300)
        {
            // A 2xx body whose note starts with "control API stub" is reported as ClientError.Stub
            // instead of being returned as data.
            if (Wire.TryDecode<Stub>(reply.Body)?.Note is { } note &&
                note.StartsWith("control API stub", StringComparison.Ordinal))
            {
                throw ClientErrors.Raise(ClientError.Stub);
            }
            // An empty success body is decoded as "{}", so response records can still be built.
            return Wire.Decode<TResponse>(reply.Body.Length == 0 ? "{}"u8.ToArray() : reply.Body);
        }
        // The error body is read twice: typed for the code and request id, and as raw JSON for a
        // top-level "message" string; if the body is not valid JSON, message stays null.
        ApiError? error = Wire.TryDecode<ApiError>(reply.Body);
        if (error?.Error?.RequestId is { } requestId)
        {
            Log?.Invoke($"Backend request failed; request_id={requestId}");
        }
        string? message = null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(reply.Body);
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("message", out var candidate) &&
                candidate.ValueKind == JsonValueKind.String)
            {
                message = candidate.GetString();
            }
        }
        catch (JsonException) { }
        // This exact 403 reply marks the route pattern unavailable, which also turns
        // RoutesAvailable false for good. The thrown error is Pending when the endpoint itself is
        // declared Pending, otherwise RoutesChanged.
        if (reply.StatusCode == 403 && message == "Missing Authentication Token")
        {
            _unavailable.Add(endpoint.RoutePattern);
            throw ClientErrors.Raise(endpoint.Availability == BackendRoutes.Pending
                ? ClientError.Pending
                : ClientError.RoutesChanged);
        }
        // Unknown or missing codes fall back on the status: 401 gives SignInRequired and anything
        // else gives Unavailable, so a 500 with an empty body becomes Unavailable.
        ClientError failure = error?.Error?.Code switch
        {
            "APP_UPDATE_REQUIRED" => ClientError.UpdateRequired,
            "PROCESSING_NOT_READY" => ClientError.Pending,
            "PAID_MEMBERSHIP_REQUIRED" => ClientError.Membership,
            "UNAUTHENTICATED" => ClientError.SignInRequired,
            "FORBIDDEN" => ClientError.Forbidden,
            "INVALID_REQUEST" => ClientError.InvalidRequest,
            "UPLOAD_INTEGRITY" or "CONTRACT_INTEGRITY" => ClientError.Integrity,
            "CANCELED" => ClientError.Canceled,
            "EXPIRED" => ClientError.Expired,
            "SERVICE_UNAVAILABLE" or "INTERNAL" => ClientError.Unavailable,
            _ => reply.StatusCode == 401
                ? ClientError.SignInRequired
                : ClientError.Unavailable
        };
        throw ClientErrors.Raise(failure);
    }

    public Membership? Membership { get; private set; }

    public async Task EntitlementsAsync(CancellationToken cancellation = default)
    {
        // Cleared first, so a call that throws before the response is checked leaves no stale
        // membership or processing flag behind.
        Membership = null;
        _serverProcessingAvailable = false;
        Entitlement response = await CallAsync<Entitlement>(Endpoint.Entitlements, "GET", null, cancellation: cancellation)
            .ConfigureAwait(false);
        // A response for any purpose other than "playbook" is rejected, and Membership stays null.
        if (response.Purpose != "playbook")
        {
            throw ClientErrors.Raise(ClientError.InvalidResponse);
        }
        Membership = new Membership(response.Active, response.RunsLeft, response.PeriodEnd, response.Renews,
            response.Plan, response.PaymentProblem,
            Uri.TryCreate(response.ManageUrl, UriKind.Absolute, out var manage) && manage.Scheme == Uri.UriSchemeHttps
                ? manage
                : null);
        // Set before the checks below, so ProcessingAvailable reflects this response even when the
        // method then throws.
        _serverProcessingAvailable = response.ProcessingAvailable && response.AppUpdateRequired != true;
        // The order of the checks decides which single error is reported: update first, then
        // processing, then membership, then runs.
        if (response.AppUpdateRequired == true)
        {
            throw ClientErrors.Raise(ClientError.UpdateRequired);
        }
        if (!response.ProcessingAvailable)
        {
            throw ClientErrors.Raise(ClientError.Pending);
        }
        if (!response.Active)
        {
            throw ClientErrors.Raise(ClientError.Membership);
        }
        // Only an explicit 0 throws; a null RunsLeft passes.
        if (response.RunsLeft == 0)
        {
            throw ClientErrors.Raise(ClientError.NoRunsLeft);
        }
    }

    sealed record Stub(string? Note);
    sealed record ApiError(ApiErrorDetail? Error);
    sealed record ApiErrorDetail(string? Code, string? RequestId);
    sealed record Entitlement(
        string Purpose,
        bool Active,
        bool ProcessingAvailable,
        int? RunsLeft = null,
        DateTimeOffset? PeriodEnd = null,
        bool? Renews = null,
        string? Plan = null,
        bool? PaymentProblem = null,
        string? ManageUrl = null,
        bool? AppUpdateRequired = null);
    sealed record CreateSessionBody(
        string Purpose,
        long ExpectedUploadBytes,
        int ExpectedUploadCount,
        int Server,
        string? ReviewType = null);

    public Task<SessionResponse> CreateSessionAsync(
        long bytes,
        int count,
        int server = 1,
        string? purpose = null,
        CancellationToken cancellation = default,
        PlaybookReviewType reviewType = PlaybookReviewType.Playbook)
    {
        // Sessions can only be created when this instance was built for the "playbook" purpose.
        if (_sessionPurpose != "playbook")
        {
            throw ClientErrors.Raise(ClientError.PlaybookNotConfigured);
        }
        purpose ??= _sessionPurpose;
        // Server must be 1 to 3. A purpose other than the instance's own is allowed only as
        // "evidencer_build", and only with the Playbook review type.
        if (bytes <= 0 || count <= 0 || server is < 1 or > 3 ||
            (purpose != _sessionPurpose && purpose != BackendConfiguration.DatabasePurpose) ||
            (purpose != _sessionPurpose && reviewType != PlaybookReviewType.Playbook))
        {
            throw ClientErrors.Raise(ClientError.InvalidRequest);
        }
        // The review type goes on the wire only for playbook-purpose sessions with a non-default
        // type; for example, "evidencer_build" with Playbook sends null.
        string? sent = purpose == _sessionPurpose &&
            reviewType != PlaybookReviewType.Playbook
            ? reviewType.WireValue()
            : null;
        return CallAsync<SessionResponse>(Endpoint.Sessions, "POST",
            new CreateSessionBody(purpose, bytes, count, server, sent), cancellation: cancellation);
    }

    sealed record UploadBody(long ByteCount, string MediaType, string Sha256, string? Name = null,
        bool? Multipart = null);

    /// <summary>
    /// The caller's key makes retries of the same upload request reuse one idempotency key;
    /// Multipart is sent as true or left null, never false.
    /// </summary>
    public Task<UploadResponse> RequestUploadAsync(string session, FileDigest file, Guid key, string? name = null,
        bool multipart = false, CancellationToken cancellation = default) =>
        CallAsync<UploadResponse>(Endpoint.Upload(session), "POST",
            new UploadBody(file.ByteCount, file.MediaType, file.Sha256, name, multipart ? true : null),
            key, cancellation);

    sealed record PartsBody(string UploadId, IReadOnlyList<int> Parts);

    public async Task<PartsResponse> RequestPartsAsync(string session, string uploadId, IReadOnlyList<int> parts,
        CancellationToken cancellation = default)
    {
        // Accepts 1 to 16 distinct part numbers, each at least 1; for example, [1, 1] or [0] is
        // refused before any call.
        if (parts.Count is < 1 or > 16 || parts.Any(part => part < 1) || parts.Distinct().Count() != parts.Count)
        {
            throw ClientErrors.Raise(ClientError.InvalidRequest);
        }
        PartsResponse result = await CallAsync<PartsResponse>(Endpoint.Upload(session), "POST",
            new PartsBody(uploadId, parts), cancellation: cancellation).ConfigureAwait(false);
        // Each requested number must appear exactly once among equally many returned parts, so a
        // request for [1,2,3] answered with [1,2,2] fails because 3 has no match.
        if (result.UploadId != uploadId || result.Parts.Count != parts.Count ||
            parts.Any(number => result.Parts.Count(part => part is not null && part.PartNumber == number) != 1))
        {
            throw ClientErrors.Raise(ClientError.InvalidResponse);
        }
        // Copies the response-level ExpiresAt onto every part, so each part carries its own
        // expiry.
        return result with
        {
            Parts = result.Parts
                .Select(part => part with { ExpiresAt = result.ExpiresAt })
                .ToList()
        };
    }

    sealed record CompletedPart(int PartNumber, string Etag);
    sealed record CompleteBody(string UploadId, IReadOnlyList<CompletedPart> Complete);
    sealed record CompleteConfirmation(bool Completed);

    /// <summary>
    /// Sent to the same upload route as the two requests above, told apart by its body shape; a
    /// null key gets a fresh one inside CallAsync.
    /// </summary>
    public async Task CompleteUploadAsync(string session, string uploadId,
        IReadOnlyList<(int PartNumber, string Etag)> parts, Guid? key = null,
        CancellationToken cancellation = default)
    {
        CompleteConfirmation confirmation = await CallAsync<CompleteConfirmation>(
            Endpoint.Upload(session), "POST",
            new CompleteBody(uploadId, parts.Select(part => new CompletedPart(part.PartNumber, part.Etag)).ToList()),
            key, cancellation).ConfigureAwait(false);
        // A successful reply that does not confirm completion is treated as the service being
        // unavailable.
        if (!confirmation.Completed)
        {
            throw ClientErrors.Raise(ClientError.Unavailable);
        }
    }

    sealed record StartBody(string SealedInputSetId);
    /// <summary>
    /// sealedInputSetId is sent as SealedInputSetId to start the job for the session.
    /// </summary>
    public Task<JobResponse> StartJobAsync(string session, string sealedInputSetId,
        CancellationToken cancellation = default) =>
        CallAsync<JobResponse>(Endpoint.Start(session), "POST", new StartBody(sealedInputSetId), cancellation: cancellation);
    public Task<JobStatus> StatusAsync(string session, CancellationToken cancellation = default) =>
        CallAsync<JobStatus>(Endpoint.Status(session), "GET", null, cancellation: cancellation);
    sealed record DeleteConfirmation(bool Canceled, bool CleanupConfirmed);

    public async Task DeleteAsync(string session, CancellationToken cancellation = default)
    {
        DeleteConfirmation confirmation = await CallAsync<DeleteConfirmation>(
            Endpoint.DeleteSession(session), "DELETE", null, cancellation: cancellation)
            .ConfigureAwait(false);
        // Cancel and cleanup must both be confirmed; otherwise the delete counts as failed.
        if (!confirmation.Canceled || !confirmation.CleanupConfirmed)
        {
            throw ClientErrors.Raise(ClientError.Unavailable);
        }
    }
    public Task<DeliveryResponse> DeliveryAsync(string session, CancellationToken cancellation = default) =>
        CallAsync<DeliveryResponse>(Endpoint.Delivery(session), "GET", null, cancellation: cancellation);
    sealed record AckBody(string Sha256, long ByteCount);
    sealed record AckConfirmation(bool Acknowledged, bool CleanupConfirmed);

    /// <summary>
    /// The digest and byte count are sent back for the fetched delivery, and the caller's key lets
    /// a retried acknowledgement reuse the same idempotency key.
    /// </summary>
    public async Task AcknowledgeAsync(string session, string digest, long bytes, Guid key,
        CancellationToken cancellation = default)
    {
        AckConfirmation confirmation = await CallAsync<AckConfirmation>(
            Endpoint.Acknowledge(session), "POST", new AckBody(digest, bytes), key, cancellation).ConfigureAwait(false);
        // Acknowledgement and cleanup must both be confirmed, or the call throws Unavailable.
        if (!confirmation.Acknowledged || !confirmation.CleanupConfirmed)
        {
            throw ClientErrors.Raise(ClientError.Unavailable);
        }
    }
}
