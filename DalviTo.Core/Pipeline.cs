/*
 * Runs one review or database build from the chosen files to a saved, verified and acknowledged
 * result: it reads the files, creates the session, uploads each file (a single PUT, or parts for a
 * large one), starts the job and polls it to its end, then downloads the result into the vault,
 * saves it beside the chosen destination and acknowledges receipt. Each step is reported as a
 * ProcessEvent with a rising Sequence; a failure is reported with its safe message and rethrown.
 */
namespace DalviTo.Core;

/// <summary>What a finished run gives: where it saved, how long each stage took, and its closing line.</summary>
public sealed record RunResult(string SavedPath, RunTimings Timings, string DeliveredLine);

/// <summary>
/// A file larger than multipartThreshold is sent in parts; the job is polled every pollInterval
/// (five seconds unless given), and a transient failure of a call is tried again up to
/// MaxAttempts times in all.
/// </summary>
public sealed class Pipeline(BackendApi api, IFileTransferring transfers, EncryptedTemporaryFiles vault,
    long multipartThreshold = 100 * 1024 * 1024, TimeSpan? pollInterval = null)
{
    public const int MaxAttempts = 5;
    /// <summary>RequestPartsAsync takes at most this many part numbers at once.</summary>
    const int PartBatch = 16;
    readonly TimeSpan _pollInterval = pollInterval ?? TimeSpan.FromSeconds(5);

    /// <summary>The latest run's remote session, from its creation on; null before that.</summary>
    public string? SessionId { get; private set; }

    /// <summary>
    /// SaveAsync never overwrites, so the result goes to the chosen path while it is free, and
    /// otherwise to the first free "name (2).pdf", "name (3).pdf" beside it.
    /// </summary>
    public static string FreePath(string destination)
    {
        var folder = Path.GetDirectoryName(destination) ?? "";
        var name = Path.GetFileNameWithoutExtension(destination);
        var extension = Path.GetExtension(destination);
        var path = destination;
        for (var number = 2; File.Exists(path) || Directory.Exists(path); number++)
            path = Path.Combine(folder, $"{name} ({number}){extension}");
        return path;
    }

    public async Task<RunResult> RunAsync(IReadOnlyList<string> files, string destination, string purpose,
        PlaybookReviewType reviewType, int server, Action<ProcessEvent> report, CancellationToken cancellation)
    {
        SessionId = null;
        var started = DateTimeOffset.UtcNow;
        ulong sequence = 0;
        var stage = ProcessStage.Preparing;
        var building = purpose == BackendConfiguration.DatabasePurpose;
        var telemetry = new ProcessTelemetry(0, files.Count, null, null, null, null);
        void Report(ProcessEventKind kind, string message) =>
            report(new ProcessEvent(++sequence, kind, stage, message, started, telemetry));
        var mark = started;
        double Lap()
        {
            var now = DateTimeOffset.UtcNow;
            var seconds = (now - mark).TotalSeconds;
            mark = now;
            return seconds;
        }
        async Task<T> Attempt<T>(Func<Task<T>> call)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    var result = await call().ConfigureAwait(false);
                    if (attempt > 1) Report(ProcessEventKind.Recovered, "Connection recovered.");
                    return result;
                }
                catch (Exception error) when (attempt < MaxAttempts && PrivateHttp.IsTransient(error) && !cancellation.IsCancellationRequested)
                {
                    Report(ProcessEventKind.Retrying, $"The service did not answer; trying again ({attempt} of {MaxAttempts - 1}).");
                    await Task.Delay(_pollInterval, cancellation).ConfigureAwait(false);
                }
            }
        }

        try
        {
            Report(ProcessEventKind.Started, $"Reading {files.Count} file{(files.Count == 1 ? "" : "s")}.");
            var digests = new List<FileDigest>();
            foreach (var file in files) digests.Add(await FileDigest.ReadAsync(file, cancellation).ConfigureAwait(false));
            var timings = new RunTimings { Checking = Lap() };

            var bytes = digests.Sum(digest => digest.ByteCount);
            var session = (await api.CreateSessionAsync(bytes, digests.Count, server, purpose, cancellation, reviewType)
                .ConfigureAwait(false)).SessionId;
            SessionId = session;
            stage = ProcessStage.Uploading;
            Report(ProcessEventKind.StageChanged, $"Uploading {digests.Count} file{(digests.Count == 1 ? "" : "s")}.");
            string? sealedId = null;
            foreach (var digest in digests)
            {
                var key = Guid.NewGuid();
                var multipart = digest.ByteCount > multipartThreshold;
                var grant = await Attempt(() => api.RequestUploadAsync(session, digest, key, Path.GetFileName(digest.Path),
                    multipart, cancellation)).ConfigureAwait(false);
                sealedId = grant.SealedInputSetId ?? sealedId;
                if (multipart) await UploadPartsAsync(session, digest, grant, cancellation).ConfigureAwait(false);
                else await transfers.UploadAsync(digest, grant, cancellation).ConfigureAwait(false);
                telemetry = telemetry with { UploadedFiles = telemetry.UploadedFiles + 1 };
                Report(ProcessEventKind.Heartbeat, $"Uploaded {Path.GetFileName(digest.Path)}.");
            }
            if (sealedId is null) throw ClientErrors.Raise(ClientError.MissingSeal);
            timings = timings with { Uploading = Lap(), UploadedBytes = bytes };

            stage = building ? ProcessStage.Building : ProcessStage.Processing;
            await api.StartJobAsync(session, sealedId, cancellation).ConfigureAwait(false);
            Report(ProcessEventKind.StageChanged, building ? "Building the database." : "Reviewing the documents.");
            JobStatus status;
            while (true)
            {
                status = await Attempt(() => api.StatusAsync(session, cancellation)).ConfigureAwait(false);
                telemetry = telemetry with
                {
                    PipelineOrdinal = status.PipelineOrdinal,
                    PromptOrdinal = status.PromptOrdinal,
                    PromptCount = status.PromptCount,
                    WorkerUpdatedAt = status.UpdatedAt
                };
                if (status.State.IsTerminal()) break;
                Report(ProcessEventKind.Heartbeat, status.State == JobState.Running ? "Working." : "Waiting in the queue.");
                await Task.Delay(_pollInterval, cancellation).ConfigureAwait(false);
            }
            if (status.State != JobState.Completed)
                throw status.State switch
                {
                    JobState.Failed => ClientErrors.Failure(status.FailureCode ?? "").Raise(),
                    JobState.Canceled => ClientError.Canceled.Raise(),
                    JobState.Expired => ClientError.Expired.Raise(),
                    JobState.PaymentRequired => ClientError.Membership.Raise(),
                    _ => ClientError.InvalidResponse.Raise()
                };
            timings = timings with { Processing = Lap() };

            stage = ProcessStage.Delivering;
            Report(ProcessEventKind.StageChanged, "Receiving the result.");
            var delivery = await api.DeliveryAsync(session, cancellation).ConfigureAwait(false);
            var stored = await transfers.DownloadAsync(delivery, vault, cancellation).ConfigureAwait(false);
            var saved = FreePath(destination);
            await vault.SaveAsync(stored, saved, delivery.Sha256, delivery.ByteCount, cancellation).ConfigureAwait(false);
            await api.AcknowledgeAsync(session, delivery.Sha256, delivery.ByteCount, Guid.NewGuid(), cancellation)
                .ConfigureAwait(false);
            timings = timings with { Delivering = Lap() };

            var result = new RunResult(saved, timings,
                building ? BuildOutcome.DeliveredLine(status.Outcome) : "Playbook delivered.");
            stage = ProcessStage.Complete;
            Report(status.Outcome?.Partial == true ? ProcessEventKind.CompletedPartial : ProcessEventKind.Completed,
                result.DeliveredLine);
            return result;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            Report(ProcessEventKind.Cancelled, ClientErrors.SafeMessage(new OperationCanceledException()));
            throw;
        }
        catch (Exception error)
        {
            Report(ProcessEventKind.Failed, ClientErrors.SafeMessage(error));
            throw;
        }
    }

    /// <summary>
    /// Asks for the parts in batches, PUTs each from its offset, (n - 1) x PartSize, and completes
    /// the upload with the ETags S3 returned.
    /// </summary>
    async Task UploadPartsAsync(string session, FileDigest digest, UploadResponse grant, CancellationToken cancellation)
    {
        if (grant.PartSize is not > 0 || grant.PartCount is not > 0)
            throw ClientErrors.Raise(ClientError.InvalidResponse);
        var etags = new List<(int PartNumber, string Etag)>();
        foreach (var batch in Enumerable.Range(1, grant.PartCount.Value).Chunk(PartBatch))
        {
            var parts = await api.RequestPartsAsync(session, grant.UploadId, batch, cancellation).ConfigureAwait(false);
            foreach (var part in parts.Parts)
                etags.Add((part.PartNumber, await transfers.UploadPartAsync(digest, (part.PartNumber - 1) * grant.PartSize.Value,
                    part, cancellation).ConfigureAwait(false)));
        }
        await api.CompleteUploadAsync(session, grant.UploadId, etags, cancellation: cancellation).ConfigureAwait(false);
    }
}
