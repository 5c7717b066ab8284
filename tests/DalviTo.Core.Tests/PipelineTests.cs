/*
 * Whole runs through Pipeline against the stand-ins: a review and a database build to a saved
 * file, then the ways a run ends short of one.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using DalviTo.Core;
using UglyToad.PdfPig;

namespace DalviTo.Core.Tests;

/// <summary>
/// Runs Pipeline against the service with a Harness per fact, checking the saved file, the stage
/// and kind of each event, and the service counters.
/// </summary>
public sealed class PipelineTests
{
    static async Task<(RunResult? Result, Exception? Error, List<ProcessEvent> Events)> RunAsync(Harness h, string[] files,
        string purpose = "playbook", long threshold = 1 << 20, CancellationToken cancellation = default, Pipeline? pipeline = null)
    {
        var events = new List<ProcessEvent>();
        pipeline ??= new Pipeline(h.Api, h.Transfers, h.Vault, threshold, TimeSpan.Zero);
        // The output folder must exist before the run saves into it.
        Directory.CreateDirectory(Path.Combine(h.Folder, "out"));
        try
        {
            var result = await pipeline.RunAsync(files, Path.Combine(h.Folder, "out", "result.pdf"), purpose,
                purpose == "playbook" ? PlaybookReviewType.InitialReview : PlaybookReviewType.Playbook, 2, events.Add, cancellation);
            return (result, null, events);
        }
        catch (Exception error) { return (null, error, events); }
        finally
        {
            // Every event of the run carries its start and a rising sequence.
            Assert.Equal(events.Select(e => e.Sequence).Order(), events.Select(e => e.Sequence));
            // Every event of the run shares the same RunStartedAt.
            Assert.Single(events.Select(e => e.RunStartedAt).Distinct());
        }
    }

    /// <summary>
    /// Lists the distinct stages in the order they first appear.
    /// </summary>
    static ProcessStage[] Stages(List<ProcessEvent> events) => events.Select(e => e.Stage).Distinct().ToArray();

    [Fact]
    public async Task ReviewIsSavedBesideAnEarlierResultAndAcknowledged()
    {
        using var h = await Harness.PaidAsync(3);
        Directory.CreateDirectory(Path.Combine(h.Folder, "out"));
        // Because an earlier result.pdf already exists, the run saves beside it as "result
        // (2).pdf" and leaves it in place.
        File.WriteAllText(Path.Combine(h.Folder, "out", "result.pdf"), "earlier");

        var (result, error, events) = await RunAsync(h, [h.Pdf("one.pdf", 2), h.Write("notes.txt", Encoding.ASCII.GetBytes("notes"))]);

        Assert.Null(error);
        Assert.Equal(Path.Combine(h.Folder, "out", "result (2).pdf"), result!.SavedPath);
        Assert.Equal("Playbook delivered.", result.DeliveredLine);
        using (var pdf = PdfDocument.Open(result.SavedPath))
            Assert.Contains("Playbook (initial_review)one.pdf", pdf.GetPage(1).Text);
        Assert.Equal([ProcessStage.Preparing, ProcessStage.Uploading, ProcessStage.Processing, ProcessStage.Delivering, ProcessStage.Complete], Stages(events));
        Assert.Equal(ProcessEventKind.Completed, events[^1].Kind);
        Assert.Equal(2, events[^1].Telemetry.UploadedFiles);
        Assert.Contains(events, e => e.Telemetry is { PipelineOrdinal: 1, PromptOrdinal: 2, PromptCount: 2 });
        // UploadedBytes covers both files: the PDF's length plus the 5 bytes of notes.
        Assert.Equal(result.Timings.UploadedBytes, new FileInfo(h.Folder + "/one.pdf").Length + 5);
        Assert.Equal(0, h.Service.OpenSessions);
        // PaidRuns goes from 3 to 2 after this one run.
        Assert.Equal(2, h.Service.PaidRuns);
    }

    [Fact]
    public async Task DatabaseBuildIsAZipOfTheFiles()
    {
        using var h = await Harness.PaidAsync();
        var clip = RandomNumberGenerator.GetBytes(3000);

        // The database purpose delivers a zip that holds the clip unchanged, and the run passes
        // through the Building stage.
        var (result, error, events) = await RunAsync(h, [h.Write("clip.mp4", clip)], BackendConfiguration.DatabasePurpose);

        Assert.Null(error);
        Assert.Equal("Discovery database delivered.", result!.DeliveredLine);
        using var zip = ZipFile.OpenRead(result.SavedPath);
        using var entry = new MemoryStream();
        zip.GetEntry("clip.mp4")!.Open().CopyTo(entry);
        Assert.Equal(SHA256.HashData(clip), SHA256.HashData(entry.ToArray()));
        Assert.Contains(ProcessStage.Building, Stages(events));
    }

    [Fact]
    public async Task LargeFileGoesInBatchesOfParts()
    {
        using var h = await Harness.PaidAsync();
        // With parts of 100 bytes and a threshold of 1000, the 4001 bytes go up in parts: 40 full
        // parts and a 41st of one byte.
        h.Service.PartSize = 100;
        var data = RandomNumberGenerator.GetBytes(40 * 100 + 1);

        var (result, error, _) = await RunAsync(h, [h.Write("big.wav", data)], BackendConfiguration.DatabasePurpose, threshold: 1000);

        Assert.Null(error);
        using var zip = ZipFile.OpenRead(result!.SavedPath);
        Assert.Equal(data.Length, zip.GetEntry("big.wav")!.Length);
    }

    [Fact]
    public async Task FailedJobReportsTheServiceCode()
    {
        using var h = await Harness.PaidAsync();
        // The .xyz file makes the job fail with UnsupportedFile. The last event is Failed, at
        // Processing, with that error's description.
        var (_, error, events) = await RunAsync(h, [h.Pdf("a.pdf", 1), h.Write("data.xyz", [1, 2])]);

        Assert.Equal(ClientError.UnsupportedFile, Assert.IsType<ClientException>(error).Error);
        Assert.Equal(ProcessEventKind.Failed, events[^1].Kind);
        Assert.Equal(ProcessStage.Processing, events[^1].Stage);
        Assert.Equal(ClientErrors.Description(ClientError.UnsupportedFile), events[^1].Message);
    }

    [Fact]
    public async Task StoppedRunLeavesTheSessionAlone()
    {
        using var h = await Harness.PaidAsync();
        using var stop = new CancellationTokenSource();
        // A one-minute poll interval holds the run in Processing, so the stop arrives mid-run.
        var pipeline = new Pipeline(h.Api, h.Transfers, h.Vault, pollInterval: TimeSpan.FromMinutes(1));
        var run = RunAsync(h, [h.Pdf("a.pdf", 1)], cancellation: stop.Token, pipeline: pipeline);
        while (h.Service.PaidRuns == 5 && !run.IsCompleted) await Task.Delay(10);
        stop.Cancel();

        var (_, error, events) = await run;

        Assert.IsAssignableFrom<OperationCanceledException>(error);
        Assert.Equal(ProcessEventKind.Cancelled, events[^1].Kind);
        Assert.NotNull(pipeline.SessionId);
        // A stopped run leaves its session open on the service, and the pipeline keeps its
        // SessionId.
        Assert.Equal(1, h.Service.OpenSessions);
    }

    [Fact]
    public async Task UploadsWithoutASealAreMissingSeal()
    {
        using var h = await Harness.PaidAsync();
        // Renaming the sealed_input_set_id key in every reply leaves the grant without a seal, so
        // the run stops at Uploading with MissingSeal.
        h.Transport.Alter = body => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(body).Replace("\"sealed_input_set_id\"", "\"other\""));

        var (_, error, events) = await RunAsync(h, [h.Write("a.txt", [1])]);

        Assert.Equal(ClientError.MissingSeal, Assert.IsType<ClientException>(error).Error);
        Assert.Equal(ProcessStage.Uploading, events[^1].Stage);
    }

    [Fact]
    public async Task TransientPollFailureIsRetriedAndRecovered()
    {
        using var h = await Harness.PaidAsync();
        // The next two polls fail, which shows as two Retrying events followed by one Recovered,
        // and the run still completes.
        h.Service.FailNextPolls = 2;

        var (result, error, events) = await RunAsync(h, [h.Write("a.txt", [1])]);

        Assert.Null(error);
        Assert.NotNull(result);
        Assert.Equal([ProcessEventKind.Retrying, ProcessEventKind.Retrying, ProcessEventKind.Recovered],
            events.Where(e => e.Kind is ProcessEventKind.Retrying or ProcessEventKind.Recovered).Select(e => e.Kind));
    }
}
