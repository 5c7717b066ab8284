/*
 * The session calls of BackendApi and the transfers of S3Transfers against the service stand-in,
 * then the rules and error paths they rest on.
 */
using System.Security.Cryptography;
using System.Text;
using DalviTo.Core;
using UglyToad.PdfPig;

namespace DalviTo.Core.Tests;

/// <summary>
/// Each fact builds its own Harness and disposes it, so sessions, paid runs and the clock never
/// carry over from one fact to the next.
/// </summary>
public sealed class ApiTests
{
    /// <summary>
    /// Digests the bytes written as brief.pdf and opens a session sized for one file of data.Length
    /// bytes. It then asks for a grant under a fresh Guid and PUTs the file with it. The grant is
    /// returned so that callers can start a job from its SealedInputSetId.
    /// </summary>
    static async Task<(string Session, FileDigest File, UploadResponse Grant)> UploadAsync(Harness h, byte[] data, string purpose = "playbook")
    {
        var file = await FileDigest.ReadAsync(h.Write("brief.pdf", data));
        var session = (await h.Api.CreateSessionAsync(data.Length, 1, purpose: purpose)).SessionId;
        var grant = await h.Api.RequestUploadAsync(session, file, Guid.NewGuid(), "brief.pdf");
        await h.Transfers.UploadAsync(file, grant);
        return (session, file, grant);
    }

    /// <summary>
    /// The first reply has to be Queued. After that it polls StatusAsync back to back, with no
    /// delay, until IsTerminal holds, and returns that last status whether it is Completed or not.
    /// </summary>
    static async Task<JobStatus> RunAsync(Harness h, string session, string sealedId)
    {
        Assert.Equal(JobState.Queued, (await h.Api.StartJobAsync(session, sealedId)).State);
        JobStatus status;
        do status = await h.Api.StatusAsync(session); while (!status.State.IsTerminal());
        return status;
    }

    [Fact]
    public async Task EntitlementsGiveTheMembership()
    {
        using var h = new Harness();
        await h.Auth.SignInAsync();
        var unpaid = await Assert.ThrowsAsync<ClientException>(() => h.Api.EntitlementsAsync());
        Assert.Equal(ClientError.Membership, unpaid.Error);
        Assert.False(h.Api.Membership!.Active);
        Assert.True(h.Api.ProcessingAvailable);

        h.Service.MakePaid(3);
        await h.Api.EntitlementsAsync();
        Assert.Equal(new Uri("https://billing.dalvito.com/account"), h.Api.Membership!.ManageUrl);
        Assert.True(h.Api.Membership.Active);
        Assert.Equal(3, h.Api.Membership.RunsLeft);
    }

    [Fact]
    public async Task UnpaidAccountIsRefusedASession()
    {
        using var h = new Harness();
        await h.Auth.SignInAsync();
        var error = await Assert.ThrowsAsync<ClientException>(() => h.Api.CreateSessionAsync(10, 1));
        Assert.Equal(ClientError.Membership, error.Error);
    }

    [Fact]
    public async Task UploadStartDeliverSaveAndAcknowledge()
    {
        using var h = await Harness.PaidAsync(2);
        var (session, _, grant) = await UploadAsync(h, File.ReadAllBytes(h.Pdf("x.pdf", 2)));
        Assert.NotNull(grant.SealedInputSetId);

        var status = await RunAsync(h, session, grant.SealedInputSetId!);
        Assert.Equal(JobState.Completed, status.State);
        var delivery = await h.Api.DeliveryAsync(session);
        var stored = await h.Transfers.DownloadAsync(delivery, h.Vault);
        var saved = Path.Combine(h.Folder, "playbook.pdf");
        await h.Vault.SaveAsync(stored, saved, delivery.Sha256, delivery.ByteCount);
        await h.Api.AcknowledgeAsync(session, delivery.Sha256, delivery.ByteCount, Guid.NewGuid());

        // The delivered playbook names its input file on page one.
        using (var pdf = PdfDocument.Open(saved)) Assert.Contains("brief.pdf", pdf.GetPage(1).Text);
        // PaidRuns is what remains: 2 paid runs less the one this job used leaves 1. Acknowledging
        // closes the session, so none are left open.
        Assert.Equal(1, h.Service.PaidRuns);
        Assert.Equal(0, h.Service.OpenSessions);
    }

    [Fact]
    public async Task MultipartUpload()
    {
        using var h = await Harness.PaidAsync();
        // With parts of 1000 bytes, the 2500 random bytes split as 1000, 1000 and 500, which gives
        // the PartCount of 3 checked below.
        h.Service.PartSize = 1000;
        var data = RandomNumberGenerator.GetBytes(2500);
        var file = await FileDigest.ReadAsync(h.Write("evidence.bin", data));
        var session = (await h.Api.CreateSessionAsync(data.Length, 1, purpose: BackendConfiguration.DatabasePurpose)).SessionId;
        var grant = await h.Api.RequestUploadAsync(session, file, Guid.NewGuid(), "evidence.bin", multipart: true);
        Assert.Equal(3, grant.PartCount);

        var parts = await h.Api.RequestPartsAsync(session, grant.UploadId, [1, 2, 3]);
        var etags = new List<(int, string)>();
        foreach (var part in parts.Parts)
            etags.Add((part.PartNumber, await h.Transfers.UploadPartAsync(file, (part.PartNumber - 1) * grant.PartSize!.Value, part)));
        await h.Api.CompleteUploadAsync(session, grant.UploadId, etags);

        Assert.Equal(JobState.Completed, (await RunAsync(h, session, grant.SealedInputSetId!)).State);
        var delivery = await h.Api.DeliveryAsync(session);
        // The delivery URL is fetched straight through the service handler, bypassing the vault,
        // so the zipped entry can be compared byte for byte with what was sent.
        using var zip = new System.IO.Compression.ZipArchive(new MemoryStream(await new HttpClient(h.Service).GetByteArrayAsync(delivery.Url)));
        using var entry = new MemoryStream();
        zip.GetEntry("evidence.bin")!.Open().CopyTo(entry);
        Assert.Equal(data, entry.ToArray());
    }

    [Fact]
    public async Task DeleteEndsTheSession()
    {
        using var h = await Harness.PaidAsync();
        var session = (await h.Api.CreateSessionAsync(10, 1)).SessionId;
        // Deleting closes the session, and a later status call on it fails as InvalidRequest.
        await h.Api.DeleteAsync(session);
        Assert.Equal(0, h.Service.OpenSessions);
        Assert.Equal(ClientError.InvalidRequest, (await Assert.ThrowsAsync<ClientException>(() => h.Api.StatusAsync(session))).Error);
    }

    [Fact]
    public async Task MissingRouteIsRoutesChangedThenPending()
    {
        using var h = await Harness.PaidAsync();
        h.Service.Retire("/sessions/{session}/status");
        // Retiring the route does not change RoutesAvailable until a call actually hits it.
        Assert.True(h.Api.RoutesAvailable);

        // The first call to the retired route reports RoutesChanged. The offline call after it
        // reports Pending, and only after both calls do RoutesAvailable and ProcessingAvailable
        // read false.
        Assert.Equal(ClientError.RoutesChanged, (await Assert.ThrowsAsync<ClientException>(() => h.Api.StatusAsync("s1"))).Error);
        h.Transport.Offline = true;
        Assert.Equal(ClientError.Pending, (await Assert.ThrowsAsync<ClientException>(() => h.Api.StatusAsync("s2"))).Error);
        Assert.False(h.Api.RoutesAvailable);
        Assert.False(h.Api.ProcessingAvailable);
    }

    [Fact]
    public async Task ServiceCodesBecomeClientErrors()
    {
        using var h = await Harness.PaidAsync();
        var data = Encoding.ASCII.GetBytes("%PDF-not really");
        var file = await FileDigest.ReadAsync(h.Write("a.pdf", data));
        var session = (await h.Api.CreateSessionAsync(data.Length, 1)).SessionId;
        var grant = await h.Api.RequestUploadAsync(session, file, Guid.NewGuid());
        // Started before the bytes are in: UPLOAD_INTEGRITY.
        Assert.Equal(ClientError.Integrity, (await Assert.ThrowsAsync<ClientException>(() => h.Api.StartJobAsync(session, grant.SealedInputSetId!))).Error);
        // A sealed id that this session never issued is InvalidRequest, not Integrity.
        Assert.Equal(ClientError.InvalidRequest, (await Assert.ThrowsAsync<ClientException>(() => h.Api.StartJobAsync(session, "in-other"))).Error);
        // Refused before any request.
        Assert.Equal(ClientError.InvalidRequest, (await Assert.ThrowsAsync<ClientException>(() => h.Api.StatusAsync("../x"))).Error);
        // The part list 1, 1 repeats a part number, so it is refused before the upload id is
        // checked.
        Assert.Equal(ClientError.InvalidRequest, (await Assert.ThrowsAsync<ClientException>(() => h.Api.RequestPartsAsync(session, "u", [1, 1]))).Error);
        // A token the service did not issue.
        var stranger = new BackendApi(new FixedToken("forged"), h.Transport);
        // The service rejects the token, which surfaces as SignInRequired rather than Membership.
        Assert.Equal(ClientError.SignInRequired, (await Assert.ThrowsAsync<ClientException>(() => stranger.EntitlementsAsync())).Error);
    }

    /// <summary>
    /// Returns the same token on every call with no refresh, so BackendApi is run without
    /// CognitoAuth.
    /// </summary>
    sealed class FixedToken(string token) : IAccessTokenProvider
    {
        public Task<string> AccessTokenAsync(CancellationToken cancellation = default) => Task.FromResult(token);
    }

    [Fact]
    public void GrantsOutsideHttpsS3OrPastExpiryAreRefused()
    {
        var now = DateTimeOffset.UtcNow;
        // Both the virtual-hosted form (bucket.s3.region) and the path form (s3.amazonaws.com)
        // pass, as long as the expiry lies after now.
        S3Transfers.Validate(new Uri("https://bucket.s3.us-west-2.amazonaws.com/k"), now.AddMinutes(1), now);
        S3Transfers.Validate(new Uri("https://s3.amazonaws.com/k"), now.AddMinutes(1), now);
        // Each of these is refused as InvalidResponse: plain http, a host that merely ends in the
        // S3 name without a dot before it, an explicit port, user info, and a foreign host.
        foreach (var url in new[] { "http://bucket.s3.us-west-2.amazonaws.com/k", "https://xs3.amazonaws.com/k",
                     "https://bucket.s3.us-west-2.amazonaws.com:8443/k", "https://u:p@s3.amazonaws.com/k", "https://example.com/k" })
            Assert.Equal(ClientError.InvalidResponse, Assert.Throws<ClientException>(() => S3Transfers.Validate(new Uri(url), now.AddMinutes(1), now)).Error);
        // An expiry equal to now already counts as Expired, so a grant has to expire strictly
        // after the clock.
        Assert.Equal(ClientError.Expired, Assert.Throws<ClientException>(() => S3Transfers.Validate(new Uri("https://s3.amazonaws.com/k"), now, now)).Error);

        var url2 = new Uri("https://s3.amazonaws.com/k");
        // Request copies the grant's headers onto the message, so x-amz-meta comes back as sent.
        using var ok = S3Transfers.Request(url2, "PUT", new Dictionary<string, string> { ["Content-Length"] = "5", ["x-amz-meta"] = "v" }, new ByteArrayContent(new byte[5]));
        Assert.Equal("v", ok.Headers.GetValues("x-amz-meta").Single());
        // Refused as InvalidResponse: Authorization in any letter case, a value that carries CR
        // LF, and Content-Length "05", even though it equals the 5-byte body.
        foreach (var headers in new[]
        {
            new Dictionary<string, string> { ["AUTHORIZATION"] = "x" }, new Dictionary<string, string> { ["x-a"] = "1\r\nHost: evil" },
            new Dictionary<string, string> { ["Content-Length"] = "05" }
        })
            Assert.Equal(ClientError.InvalidResponse, Assert.Throws<ClientException>(() => S3Transfers.Request(url2, "PUT", headers, new ByteArrayContent(new byte[5]))).Error);
    }

    [Fact]
    public async Task ExpiredUploadGrantIsRefused()
    {
        using var h = await Harness.PaidAsync();
        var file = await FileDigest.ReadAsync(h.Write("a.txt", [1, 2, 3]));
        var session = (await h.Api.CreateSessionAsync(3, 1)).SessionId;
        var grant = await h.Api.RequestUploadAsync(session, file, Guid.NewGuid());
        // Moving the clock an hour past the grant makes UploadAsync fail Expired before it sends
        // anything.
        h.Now += TimeSpan.FromHours(1);
        Assert.Equal(ClientError.Expired, (await Assert.ThrowsAsync<ClientException>(() => h.Transfers.UploadAsync(file, grant))).Error);
        // The expiry is pushed forward again, but the checksum header no longer matches the file's
        // digest, so the upload fails Integrity.
        var wrong = grant with { Headers = new() { ["x-amz-checksum-sha256"] = Convert.ToBase64String(new byte[32]) }, ExpiresAt = h.Now.AddMinutes(1) };
        Assert.Equal(ClientError.Integrity, (await Assert.ThrowsAsync<ClientException>(() => h.Transfers.UploadAsync(file, wrong))).Error);
    }

    [Fact]
    public async Task DownloadThatDoesNotMatchItsDeliveryFailsIntegrity()
    {
        using var h = await Harness.PaidAsync();
        var (session, _, grant) = await UploadAsync(h, RandomNumberGenerator.GetBytes(100), BackendConfiguration.DatabasePurpose);
        await RunAsync(h, session, grant.SealedInputSetId!);
        var delivery = await h.Api.DeliveryAsync(session);

        // A different digest, or a byte count one over or one under, each fail Integrity against
        // the bytes actually received.
        foreach (var changed in new[]
        {
            delivery with { Sha256 = FileDigest.Hex(new byte[32]) },
            delivery with { ByteCount = delivery.ByteCount + 1 },
            delivery with { ByteCount = delivery.ByteCount - 1 }
        })
            Assert.Equal(ClientError.Integrity, (await Assert.ThrowsAsync<ClientException>(() => h.Transfers.DownloadAsync(changed, h.Vault))).Error);
        // A client built with 10 as its size argument reports TooLarge for this delivery.
        Assert.Equal(ClientError.TooLarge, (await Assert.ThrowsAsync<ClientException>(() =>
            new S3Transfers(new HttpClient(h.Service), 10).DownloadAsync(delivery, h.Vault))).Error);
        // The acknowledgement also checks its digest against the delivery.
        Assert.Equal(ClientError.Integrity, (await Assert.ThrowsAsync<ClientException>(() =>
            h.Api.AcknowledgeAsync(session, FileDigest.Hex(new byte[32]), delivery.ByteCount, Guid.NewGuid()))).Error);
    }
}
