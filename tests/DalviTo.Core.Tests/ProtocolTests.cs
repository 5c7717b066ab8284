/*
 * The pure rules the jobs rest on: PKCE and callback parsing, the wire format, error mapping and
 * the closing lines of a run.
 */
using System.Text;
using DalviTo.Core;

namespace DalviTo.Core.Tests;

public sealed class ProtocolTests
{
    /// <summary>
    /// The challenge and the whole authorization URL are checked as literal strings, so any change
    /// to parameter order, encoding or the fixed host and redirect fails this test.
    /// </summary>
    [Fact]
    public void PkceChallengeAndAuthorizationUrl()
    {
        // The challenge was computed apart from the code: base64url(SHA-256(verifier)), unpadded.
        var pkce = new Pkce("dBjftJeZ4CK-1Uz2tO7dYGEnWLYYQd0UKkDMp_nRwEn8", "s", "n");
        Assert.Equal("AN4uDGdQV2u7An5NCzBXLyDw1WJipN1YGBvpPEEqwJk", pkce.Challenge);
        var url = pkce.AuthorizationUrl.AbsoluteUri;
        Assert.StartsWith("https://auth.dalvito.com/oauth2/authorize?response_type=code&client_id=", url);
        // The redirect URI must appear percent-encoded, with the colon and both slashes escaped.
        Assert.Contains("&redirect_uri=dalvito%3A%2F%2Fauth&", url);
        Assert.EndsWith("&state=s&nonce=n&code_challenge=AN4uDGdQV2u7An5NCzBXLyDw1WJipN1YGBvpPEEqwJk&code_challenge_method=S256", url);
    }

    [Fact]
    public void CallbackParsing()
    {
        // Only the state matters here; the callbacks below either carry "st" or are rejected.
        var pkce = new Pkce("v", "st", "n");
        // The scheme is matched without regard to case, a trailing slash after the host is
        // accepted, and the code comes back percent-decoded, so "a%20b" becomes "a b".
        Assert.Equal("a b", pkce.CodeFrom("DALVITO://auth/?state=st&code=a%20b"));
        // Each callback is refused as an authentication error: wrong state, a repeated state, no
        // code, an error parameter beside a code, a fragment, a different scheme, and a repeated
        // code.
        foreach (var callback in new[]
        {
            "dalvito://auth?state=other&code=c", "dalvito://auth?state=st&state=st&code=c", "dalvito://auth?state=st",
            "dalvito://auth?state=st&code=c&error=denied", "dalvito://auth?state=st&code=c#x", "https://auth?state=st&code=c",
            "dalvito://auth?state=st&code=c&code=d"
        })
            Assert.Equal(ClientError.Authentication, Assert.Throws<ClientException>(() => pkce.CodeFrom(callback)).Error);
        // The check looks only at the scheme, again without case, so an ordinary command-line flag
        // is not taken for a callback.
        Assert.True(Pkce.LooksLikeCallback("DalviTo://anything"));
        Assert.False(Pkce.LooksLikeCallback("--selftest"));
    }

    /// <summary>
    /// Missing defaults to null so the encoder's omission of null members can be seen in the
    /// expected JSON.
    /// </summary>
    sealed record Sample(int RunsLeft, DateTimeOffset At, JobState State, string? Missing = null);

    [Fact]
    public void WireIsSnakeCaseStrictAndOmitsNulls()
    {
        // A zero offset makes the timestamp serialize with a trailing Z.
        var at = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);
        var json = Encoding.UTF8.GetString(Wire.Encode(new Sample(3, at, JobState.PaymentRequired)));
        // Property names become snake_case, the enum becomes upper snake case, and Missing is
        // absent altogether.
        Assert.Equal("""{"runs_left":3,"at":"2026-01-02T03:04:05Z","state":"PAYMENT_REQUIRED"}""", json);
        Assert.Equal(new Sample(3, at, JobState.PaymentRequired), Wire.Decode<Sample>(Encoding.UTF8.GetBytes(json)));
        // A quoted number, a date without a time, a lower-case enum name, a bare JSON null and
        // truncated JSON must all be refused.
        foreach (var bad in new[]
        {
            """{"runs_left":"3","at":"2026-01-02T03:04:05Z","state":"QUEUED"}""",
            """{"runs_left":3,"at":"2026-01-02","state":"QUEUED"}""",
            """{"runs_left":3,"at":"2026-01-02T03:04:05Z","state":"queued"}""",
            "null", "{"
        })
        {
            // Decode reports each refusal as an invalid response, while TryDecode returns null for
            // the same input.
            Assert.Equal(ClientError.InvalidResponse, Assert.Throws<ClientException>(() => Wire.Decode<Sample>(Encoding.UTF8.GetBytes(bad))).Error);
            Assert.Null(Wire.TryDecode<Sample>(Encoding.UTF8.GetBytes(bad)));
        }
    }

    [Fact]
    public void ServiceFailuresAndSafeMessages()
    {
        Assert.Equal(ClientError.TooManyPages, ClientErrors.Failure("PAGE_LIMIT_EXCEEDED"));
        Assert.Equal(ClientError.UnsupportedFile, ClientErrors.Failure("MEDIA_TYPE_MISMATCH"));
        Assert.Equal(ClientError.FilesTooLarge, ClientErrors.Failure("EVIDENCE_DATABASE_TOO_LARGE"));
        // An unknown service code falls back to the generic failure.
        Assert.Equal(ClientError.Failed, ClientErrors.Failure("SOMETHING_NEW"));
        Assert.Equal("Canceled.", ClientErrors.SafeMessage(new TaskCanceledException()));
        Assert.Equal("No runs left on this membership.", ClientErrors.SafeMessage(ClientError.NoRunsLeft.Raise()));
        // The exception's own message, which holds a local path, is not repeated; a fixed sentence
        // replaces it.
        Assert.Equal("The service is temporarily unavailable.", ClientErrors.SafeMessage(new IOException("C:\\secret path")));
        // Is looks only at the exception itself, not at an inner exception.
        Assert.False(new Exception("x", ClientError.Failed.Raise()).Is(ClientError.Failed));
    }

    [Fact]
    public void RunSummaryAndDeliveredLine()
    {
        // Seconds are rounded to whole numbers (23.5 gives 24, 0.4 gives 0, 1.5 gives 2), and
        // 1,500,000 bytes is shown as 1.5 MB with 1000-based units.
        Assert.Equal("Files read in 24 s, sent in 0 s (1.5 MB), processed in 100 s, result received in 2 s.",
            new RunTimings { Checking = 23.5, Uploading = 0.4, UploadedBytes = 1_500_000, Processing = 100, Delivering = 1.5 }.Summary);
        // Below 1000 the size stays in bytes; 2,500 gives 2.5 KB, and TB is the largest unit, so
        // 1.234e15 bytes shows as 1234 TB.
        Assert.Contains("(999 bytes)", new RunTimings { UploadedBytes = 999 }.Summary);
        Assert.Contains("(2.5 KB)", new RunTimings { UploadedBytes = 2_500 }.Summary);
        Assert.Contains("(1234 TB)", new RunTimings { UploadedBytes = 1_234_000_000_000_000 }.Summary);

        // No outcome and a complete build give the same plain line.
        Assert.Equal("Discovery database delivered.", BuildOutcome.DeliveredLine(null));
        Assert.Equal("Discovery database delivered.", BuildOutcome.DeliveredLine(new() { State = "complete", Files = 5, FilesFailed = 0 }));
        Assert.Equal("Discovery database delivered. Partial build: 2 of 5 files could not be processed.",
            BuildOutcome.DeliveredLine(new() { State = "partial", Files = 5, FilesFailed = 2 }));
        // When more files failed than the total reports, the "of" part is dropped and only the
        // failed count is given.
        Assert.Equal("Discovery database delivered. Partial build: 3 files could not be processed.",
            BuildOutcome.DeliveredLine(new() { State = "partial", Files = 2, FilesFailed = 3 }));
    }
}
