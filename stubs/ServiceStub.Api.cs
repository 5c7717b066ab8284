/*
 * Stand-in for the review service's API and for S3's presigned URLs (see ServiceStub.cs). Each
 * Endpoint route takes the body BackendApi sends and answers from the session's state: entitlements
 * for the one account, sessions with their expected uploads, upload grants (a single PUT, or parts)
 * sealed once the expected uploads are granted, a job that advances on each status poll and builds
 * its result from the uploads (a zip for a database build, a PDF listing them for a review),
 * delivery, acknowledgement and delete. S3 stores what is PUT against the grant's checksum and
 * serves the result.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using DalviTo.Core;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace DalviTo.Stubs;

public sealed partial class ServiceStub
{
    static readonly TimeSpan GrantLifetime = TimeSpan.FromMinutes(15);

    readonly Dictionary<string, Session> _sessions = [];
    readonly Dictionary<string, Upload> _uploads = [];
    readonly Dictionary<string, byte[]> _objects = [];
    readonly Dictionary<string, (HttpStatusCode Status, byte[] Body)> _idempotent = [];
    readonly HashSet<string> _retired = [];

    /// <summary>The part size multipart grants use.</summary>
    public long PartSize { get; set; } = 5 * 1024 * 1024;

    /// <summary>Sessions still held, neither acknowledged nor deleted.</summary>
    public int OpenSessions { get { lock (_gate) return _sessions.Count; } }

    /// <summary>A test's own call: the service stops serving this route pattern.</summary>
    public void Retire(string routePattern) { lock (_gate) _retired.Add(routePattern); }

    sealed class Session(string purpose, long bytes, int count, string? reviewType)
    {
        public string Purpose { get; } = purpose;
        public long ExpectedBytes { get; } = bytes;
        public int ExpectedCount { get; } = count;
        public string? ReviewType { get; } = reviewType;
        public List<Upload> Uploads { get; } = [];
        public string? Sealed { get; set; }
        public JobState? State { get; set; }
        public int Prompt { get; set; }
        public string? FailureCode { get; set; }
        public byte[]? Result { get; set; }
        public DateTimeOffset UpdatedAt { get; set; }
    }

    sealed class Upload(string id, string name, string mediaType, string sha256, long bytes)
    {
        public string Id { get; } = id;
        public string Name { get; } = name;
        public string MediaType { get; } = mediaType;
        public string Sha256 { get; } = sha256;
        public long ByteCount { get; } = bytes;
        public Dictionary<int, byte[]> Parts { get; } = [];
        public byte[]? Stored { get; set; }
    }

    HttpResponseMessage Api(HttpRequestMessage request, Uri url, byte[] body)
    {
        var basePath = BackendConfiguration.ResourceBase.AbsolutePath.TrimEnd('/');
        var route = url.AbsolutePath.StartsWith(basePath + "/", StringComparison.Ordinal) ? url.AbsolutePath[basePath.Length..] : "";
        var segments = route.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var pattern = segments.Length > 1 ? "/sessions/{session}" + string.Concat(segments.Skip(2).Select(part => "/" + part)) : route;
        // As API Gateway: a route it does not serve is refused before the token is looked at.
        if (_retired.Contains(pattern) || !Routes.Contains((request.Method.Method, pattern)))
            return Reply(HttpStatusCode.Forbidden, new { Message = "Missing Authentication Token" });
        if (!Authorized(request)) return Fault(HttpStatusCode.Unauthorized, "UNAUTHENTICATED");
        // A write repeated with its idempotency key gets the first answer again.
        var key = request.Headers.TryGetValues("Idempotency-Key", out var keys) ? pattern + keys.First() : null;
        if (key is not null && _idempotent.TryGetValue(key, out var earlier))
            return new HttpResponseMessage(earlier.Status) { Content = new ByteArrayContent(earlier.Body) };
        Session? session = null;
        if (segments.Length > 1 && !_sessions.TryGetValue(segments[1], out session))
            return Fault(HttpStatusCode.NotFound, "INVALID_REQUEST");
        var json = body.Length == 0 ? default : JsonDocument.Parse(body).RootElement;
        var response = pattern switch
        {
            "/entitlements" => Reply(HttpStatusCode.OK, new
            {
                Purpose = "playbook",
                Active = PaidRuns is not null,
                ProcessingAvailable = true,
                RunsLeft = PaidRuns,
                PeriodEnd = PaidRuns is null ? (DateTimeOffset?)null : _clock().AddDays(30),
                Renews = PaidRuns is not null,
                Plan = PaidRuns is null ? null : "Reviewer",
                PaymentProblem = false,
                ManageUrl = "https://billing.dalvito.com/account"
            }),
            "/sessions" => CreateSession(json),
            "/sessions/{session}/uploads" => json.TryGetProperty("parts", out _) ? Parts(json)
                : json.TryGetProperty("complete", out _) ? Complete(json) : Grant(segments[1], session!, json),
            "/sessions/{session}/start" => Start(segments[1], session!, json),
            "/sessions/{session}/status" => Status(segments[1], session!),
            "/sessions/{session}/delivery" => Delivery(segments[1], session!),
            "/sessions/{session}/acknowledge" => Acknowledge(segments[1], session!, json),
            _ => Close(segments[1], session!, new { Canceled = true, CleanupConfirmed = true })
        };
        if (key is not null)
            _idempotent[key] = (response.StatusCode, response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
        return response;
    }

    static readonly HashSet<(string, string)> Routes =
    [
        ("GET", "/entitlements"), ("POST", "/sessions"), ("POST", "/sessions/{session}/uploads"),
        ("POST", "/sessions/{session}/start"), ("GET", "/sessions/{session}/status"),
        ("GET", "/sessions/{session}/delivery"), ("POST", "/sessions/{session}/acknowledge"),
        ("DELETE", "/sessions/{session}")
    ];

    HttpResponseMessage CreateSession(JsonElement json)
    {
        // Membership is a purchase check: no session without a paid membership with runs left.
        if (PaidRuns is not > 0) return Fault(HttpStatusCode.PaymentRequired, "PAID_MEMBERSHIP_REQUIRED");
        var purpose = json.GetProperty("purpose").GetString()!;
        var bytes = json.GetProperty("expected_upload_bytes").GetInt64();
        var count = json.GetProperty("expected_upload_count").GetInt32();
        if (purpose is not ("playbook" or BackendConfiguration.DatabasePurpose) || bytes <= 0 || count <= 0 ||
            json.GetProperty("server").GetInt32() is < 1 or > 3)
            return Fault(HttpStatusCode.BadRequest, "INVALID_REQUEST");
        var id = Guid.NewGuid().ToString("N");
        _sessions[id] = new Session(purpose, bytes, count,
            json.TryGetProperty("review_type", out var type) ? type.GetString() : null);
        return Reply(HttpStatusCode.OK, new { SessionId = id });
    }

    HttpResponseMessage Grant(string id, Session session, JsonElement json)
    {
        var bytes = json.GetProperty("byte_count").GetInt64();
        if (session.Sealed is not null || session.Uploads.Count >= session.ExpectedCount ||
            session.Uploads.Sum(upload => upload.ByteCount) + bytes > session.ExpectedBytes)
            return Fault(HttpStatusCode.Conflict, "INVALID_REQUEST");
        var upload = new Upload(Guid.NewGuid().ToString("N"),
            json.TryGetProperty("name", out var name) ? name.GetString()! : "input",
            json.GetProperty("media_type").GetString()!, FileDigest.NormalizedDigest(json.GetProperty("sha256").GetString()!), bytes);
        session.Uploads.Add(upload);
        _uploads[upload.Id] = upload;
        // The grant that completes the declared set carries the sealed input set.
        if (session.Uploads.Count == session.ExpectedCount && session.Uploads.Sum(item => item.ByteCount) == session.ExpectedBytes)
            session.Sealed = "in-" + id;
        var multipart = json.TryGetProperty("multipart", out var flag) && flag.GetBoolean();
        // The upload and part URLs built here carry no signature or expiry query, unlike S3
        // presigned URLs, and the ExpiresAt sent back is never checked when Storage is called.
        return Reply(HttpStatusCode.OK, new
        {
            UploadId = upload.Id,
            SealedInputSetId = session.Sealed,
            Url = multipart ? null : new Uri($"https://{StorageHost}/uploads/{upload.Id}"),
            Method = "PUT",
            Headers = multipart ? null : new Dictionary<string, string> { ["x-amz-checksum-sha256"] = Checksum(upload.Sha256) },
            PartSize = multipart ? PartSize : (long?)null,
            PartCount = multipart ? PartCount(bytes) : (int?)null,
            ExpiresAt = _clock() + GrantLifetime
        });
    }

    HttpResponseMessage Parts(JsonElement json)
    {
        var upload = _uploads[json.GetProperty("upload_id").GetString()!];
        var numbers = json.GetProperty("parts").EnumerateArray().Select(part => part.GetInt32()).ToList();
        if (numbers.Any(number => number < 1 || number > PartCount(upload.ByteCount))) return Fault(HttpStatusCode.BadRequest, "INVALID_REQUEST");
        return Reply(HttpStatusCode.OK, new
        {
            UploadId = upload.Id,
            Parts = numbers.Select(number => new
            {
                PartNumber = number,
                Url = new Uri($"https://{StorageHost}/uploads/{upload.Id}/parts/{number}"),
                Headers = new Dictionary<string, string>(),
                ByteCount = Math.Min(PartSize, upload.ByteCount - (number - 1) * PartSize)
            }),
            ExpiresAt = _clock() + GrantLifetime
        });
    }

    HttpResponseMessage Complete(JsonElement json)
    {
        var upload = _uploads[json.GetProperty("upload_id").GetString()!];
        var parts = json.GetProperty("complete").EnumerateArray()
            .Select(part => (Number: part.GetProperty("part_number").GetInt32(), Etag: part.GetProperty("etag").GetString()))
            .OrderBy(part => part.Number).ToList();
        // Every part is named once, in order, with the ETag its PUT returned, and they add up to the file.
        if (parts.Select(part => part.Number).SequenceEqual(Enumerable.Range(1, upload.Parts.Count)) is false ||
            parts.Any(part => part.Etag != Etag(upload.Parts[part.Number])))
            return Fault(HttpStatusCode.BadRequest, "INVALID_REQUEST");
        var whole = parts.SelectMany(part => upload.Parts[part.Number]).ToArray();
        if (whole.Length != upload.ByteCount || FileDigest.Hex(SHA256.HashData(whole)) != upload.Sha256)
            return Fault(HttpStatusCode.BadRequest, "UPLOAD_INTEGRITY");
        upload.Stored = whole;
        return Reply(HttpStatusCode.OK, new { Completed = true });
    }

    HttpResponseMessage Start(string id, Session session, JsonElement json)
    {
        if (session.Sealed is null || json.GetProperty("sealed_input_set_id").GetString() != session.Sealed ||
            session.State is not null)
            return Fault(HttpStatusCode.Conflict, "INVALID_REQUEST");
        if (session.Uploads.Any(upload => upload.Stored is null)) return Fault(HttpStatusCode.Conflict, "UPLOAD_INTEGRITY");
        if (PaidRuns is not > 0) return Fault(HttpStatusCode.PaymentRequired, "PAID_MEMBERSHIP_REQUIRED");
        PaidRuns--;
        session.State = JobState.Queued;
        session.UpdatedAt = _clock();
        return Reply(HttpStatusCode.OK, new { SessionId = id, State = JobState.Queued });
    }

    /// <summary>Answers the job as it stands, then moves it one step: queued, one prompt a file, done.</summary>
    HttpResponseMessage Status(string id, Session session)
    {
        if (FailNextPolls > 0)
        {
            FailNextPolls--;
            return Fault(HttpStatusCode.ServiceUnavailable, "SERVICE_UNAVAILABLE");
        }
        if (session.State is not { } state) return Fault(HttpStatusCode.Conflict, "INVALID_REQUEST");
        var running = state == JobState.Running;
        var response = Reply(HttpStatusCode.OK, new
        {
            SessionId = id,
            State = state,
            PipelineOrdinal = running ? 1 : (int?)null,
            PromptOrdinal = running ? session.Prompt : (int?)null,
            PromptCount = running ? session.Uploads.Count : (int?)null,
            session.FailureCode,
            Outcome = state == JobState.Completed && session.Purpose == BackendConfiguration.DatabasePurpose
                ? new { State = "complete", Files = session.Uploads.Count, FilesFailed = 0 }
                : null,
            session.UpdatedAt
        });
        if (state == JobState.Queued || (running && session.Prompt < session.Uploads.Count))
        {
            session.State = JobState.Running;
            session.Prompt++;
        }
        else if (running) Finish(session);
        session.UpdatedAt = _clock();
        return response;
    }

    void Finish(Session session)
    {
        if (session.Purpose == "playbook")
        {
            var pages = session.Uploads.Where(upload => upload.MediaType == "application/pdf")
                .Sum(upload => { using var document = PdfDocument.Open(upload.Stored!); return document.NumberOfPages; });
            session.FailureCode = session.Uploads.Any(upload => upload.MediaType == "application/octet-stream")
                ? "UNSUPPORTED_INPUT_FORMAT"
                : pages > BackendConfiguration.MaxPages ? "PAGE_LIMIT_EXCEEDED" : null;
        }
        if (session.FailureCode is not null)
        {
            session.State = JobState.Failed;
            return;
        }
        session.Result = session.Purpose == "playbook" ? Playbook(session) : Database(session);
        session.State = JobState.Completed;
    }

    /// <summary>The evidence database: a zip of the uploaded files.</summary>
    static byte[] Database(Session session)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var upload in session.Uploads)
            {
                using var entry = zip.CreateEntry(upload.Name).Open();
                entry.Write(upload.Stored);
            }
        return buffer.ToArray();
    }

    /// <summary>The playbook: a one-page PDF that lists the files reviewed.</summary>
    static byte[] Playbook(Session session)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(PageSize.A4);
        var lines = new[] { "Playbook (" + (session.ReviewType ?? "playbook") + ")" }
            .Concat(session.Uploads.Select(upload => $"{upload.Name}  {upload.ByteCount} bytes  {upload.Sha256[..12]}"));
        var y = 800.0;
        foreach (var line in lines)
        {
            page.AddText(line, 11, new PdfPoint(50, y), font);
            y -= 16;
        }
        return builder.Build();
    }

    HttpResponseMessage Delivery(string id, Session session)
    {
        if (session.Result is not { } result) return Fault(HttpStatusCode.Conflict, "INVALID_REQUEST");
        _objects["/results/" + id] = result;
        return Reply(HttpStatusCode.OK, new
        {
            Url = new Uri($"https://{StorageHost}/results/{id}"),
            Headers = new Dictionary<string, string>(),
            Sha256 = "sha256:" + FileDigest.Hex(SHA256.HashData(result)),
            ByteCount = result.LongLength,
            ExpiresAt = _clock() + GrantLifetime
        });
    }

    HttpResponseMessage Acknowledge(string id, Session session, JsonElement json)
    {
        if (session.Result is not { } result ||
            FileDigest.NormalizedDigest(json.GetProperty("sha256").GetString()!) != FileDigest.Hex(SHA256.HashData(result)) ||
            json.GetProperty("byte_count").GetInt64() != result.LongLength)
            return Fault(HttpStatusCode.Conflict, "CONTRACT_INTEGRITY");
        return Close(id, session, new { Acknowledged = true, CleanupConfirmed = true });
    }

    /// <summary>Ends the session and removes its uploads and result.</summary>
    HttpResponseMessage Close(string id, Session session, object confirmation)
    {
        _sessions.Remove(id);
        _objects.Remove("/results/" + id);
        foreach (var upload in session.Uploads) _uploads.Remove(upload.Id);
        return Reply(HttpStatusCode.OK, confirmation);
    }

    HttpResponseMessage Storage(HttpRequestMessage request, Uri url, byte[] body)
    {
        var segments = url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Any GET of a stored path is served here with no signature or expiry check, and a missing
        // object gets a 404 with no body; S3 refuses a presigned URL that has expired or been
        // altered with 403, and answers errors with an XML body.
        if (request.Method == HttpMethod.Get)
            return _objects.TryGetValue(url.AbsolutePath, out var stored)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(stored) }
                : new HttpResponseMessage(HttpStatusCode.NotFound);
        if (request.Method != HttpMethod.Put || segments is not ["uploads", var id, ..] || !_uploads.TryGetValue(id, out var upload))
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        if (segments is [_, _, "parts", var number])
        {
            // A part is stored under whatever number the path holds, with no range check, and it
            // replaces any earlier part with that number. A path number that does not parse
            // becomes this stub's JSON INVALID_REQUEST fault, through the catch in SendAsync,
            // rather than an S3 XML error.
            upload.Parts[int.Parse(number)] = body;
            var part = new HttpResponseMessage(HttpStatusCode.OK);
            part.Headers.TryAddWithoutValidation("ETag", Etag(body));
            return part;
        }
        // The bytes must match the checksum the grant carried.
        var sent = request.Headers.TryGetValues("x-amz-checksum-sha256", out var values) ? values.First() : null;
        // A missing or mismatched x-amz-checksum-sha256 gets a bare 400 here, while S3 reports a
        // checksum mismatch as a 400 with an XML error body.
        if (sent != Checksum(upload.Sha256) || Convert.ToBase64String(SHA256.HashData(body)) != sent)
            return new HttpResponseMessage(HttpStatusCode.BadRequest);
        upload.Stored = body;
        return new HttpResponseMessage(HttpStatusCode.OK);
    }

    int PartCount(long bytes) => (int)((bytes + PartSize - 1) / PartSize);

    static string Checksum(string hex) => Convert.ToBase64String(Convert.FromHexString(hex));

    static string Etag(byte[] part) => "\"" + Convert.ToHexStringLower(MD5.HashData(part)) + "\"";
}
