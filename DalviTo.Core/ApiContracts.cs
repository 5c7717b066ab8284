/*
 * Defines the records the web interface serialises for upload authorisation, job polling and the
 * recorded build outcome. UploadResponse covers both single and multipart uploads, and
 * PartsResponse lists one PartAuthorization per part under a shared expiry. JobStatus reports
 * pipeline progress and may carry a BuildOutcome, whose PartialSummary and DeliveredLine compose
 * the closing delivery message.
 */
namespace DalviTo.Core;

// ── Request / response contracts ────────────────────────────────

/// <summary>The session the service created for one run.</summary>
public sealed record SessionResponse
{
    public required string SessionId { get; init; }
}

/// <summary>
/// The account's membership as the entitlements call reports it; ManageUrl is null unless the
/// service gave an absolute https link.
/// </summary>
public sealed record Membership(
    bool Active,
    int? RunsLeft,
    DateTimeOffset? PeriodEnd,
    bool? Renews,
    string? Plan,
    bool? PaymentProblem,
    Uri? ManageUrl);

public sealed record UploadResponse
{
    /// <summary>The session id.</summary>
    public required string UploadId { get; init; }
    /// <summary>Canonical sealed Input Set ID; null until seal.</summary>
    public string? SealedInputSetId { get; init; }
    public Uri? Url { get; init; }   // null for multipart
    public required string Method { get; init; }
    public Dictionary<string, string>? Headers { get; init; }
    public long? PartSize { get; init; }
    public int? PartCount { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
}

public sealed record PartAuthorization
{
    public required int PartNumber { get; init; }
    public required Uri Url { get; init; }
    public required Dictionary<string, string> Headers { get; init; }
    public required long ByteCount { get; init; }
    /// <summary>
    /// Kept out of JSON, so clients see only the PartsResponse-level ExpiresAt, not a per-part
    /// expiry.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public DateTimeOffset ExpiresAt { get; init; }
}

public sealed record PartsResponse
{
    public required string UploadId { get; init; }
    public required List<PartAuthorization> Parts { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
}

public sealed record JobResponse
{
    public required string SessionId { get; init; }
    public required JobState State { get; init; }
}

/// <summary>
/// The build's recorded outcome, carried to the final user-facing message
/// so a partially failed build is stated as such rather than read as a
/// clean complete build.
/// <para>
/// <c>state</c>: <c>"complete"</c> when the build finished having analyzed
/// every file; <c>"partial"</c> when one or more files could not be
/// processed and the build finished anyway.
/// </para>
/// <para>
/// <c>files</c>: the usable input files.
/// </para>
/// <para>
/// <c>filesFailed</c>: of those, the ones that could not be processed.
/// Zero when <c>state</c> is <c>"complete"</c>; positive when it is
/// <c>"partial"</c>.
/// </para>
/// </summary>
public sealed record BuildOutcome
{
    /// <summary>
    /// Comparisons against this string are ordinal and case-sensitive, so any spelling other than
    /// exactly "complete" or "partial" makes Partial false and Valid false.
    /// </summary>
    public required string State { get; init; }
    public required int Files { get; init; }
    public required int FilesFailed { get; init; }

    /// <summary>True when the build finished but analyzed only part of the input.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Partial => State == "partial";

    /// <summary>Structural validity of the recorded outcome: the state is
    /// exactly "complete" or "partial", state and filesFailed agree (partial
    /// means at least one file failed, complete means none), and every count
    /// is non-negative.</summary>
    internal bool Valid =>
        State is "complete" or "partial"
        && Files >= 0
        && FilesFailed >= 0
        && Partial == FilesFailed > 0;

    /// <summary>The partial-build notice — null unless the build came back
    /// partial.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? PartialSummary
    {
        get
        {
            // Only State is checked here, not Valid, so a "partial" outcome with FilesFailed 0
            // still produces a notice reading "0 of N files".
            if (!Partial) return null;
            // When the failed count exceeds the total, the total is dropped because "X of Y" would
            // contradict itself. For example, 2 failed of 5 gives "2 of 5 files", 1 of 1 gives "1
            // of 1 file", and 3 failed with Files 2 gives "3 files". In the "of" form the plural
            // follows Files.
            var failed = FilesFailed > Files
                ? $"{FilesFailed} file{(FilesFailed == 1 ? "" : "s")}"
                : $"{FilesFailed} of {Files} file{(Files == 1 ? "" : "s")}";
            return $"Partial build: {failed} could not be processed.";
        }
    }

    /// <summary>The success line that opens the build's final message: a
    /// partial build appends the notice to it.</summary>
    public static string DeliveredLine(BuildOutcome? outcome)
    {
        // A null outcome and a complete build both yield the bare line. A partial one gives, for
        // example, "Discovery database delivered. Partial build: 2 of 5 files could not be
        // processed."
        var notice = outcome?.PartialSummary;
        return notice is null
            ? "Discovery database delivered."
            : $"Discovery database delivered. {notice}";
    }
}

/// <summary>
/// Adds progress to the id and state that JobResponse carries. The three ordinal and count fields
/// are documented as null together when no task is in flight, but this record does not enforce
/// that.
/// </summary>
public sealed record JobStatus
{
    public required string SessionId { get; init; }
    public required JobState State { get; init; }
    /// <summary>
    /// 1-based ordinal of the pipeline task currently working.
    /// Null when no task is in flight.
    /// </summary>
    public int? PipelineOrdinal { get; init; }
    /// <summary>
    /// 1-based ordinal of the prompt the current task is serving, restarting
    /// at 1 for each pipeline task. Null when no task is in flight.
    /// </summary>
    public int? PromptOrdinal { get; init; }
    /// <summary>
    /// How many prompts the current task totals; with
    /// <see cref="PromptOrdinal"/> it reads "N of M". Null when no task
    /// is in flight.
    /// </summary>
    public int? PromptCount { get; init; }
    public string? FailureCode { get; init; }
    /// <summary>
    /// The completed build's recorded outcome, when one was recorded.
    /// Null otherwise.
    /// </summary>
    public BuildOutcome? Outcome { get; init; }
    public required DateTimeOffset UpdatedAt { get; init; }
}
