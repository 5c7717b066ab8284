/*
 * Local files: digests, page counts, and the route CaseRoute takes for a set of real files.
 */
using System.Text;
using DalviTo.Core;

namespace DalviTo.Core.Tests;

/// <summary>
/// xUnit creates a new instance for each fact, so each fact gets a fresh Harness, and Dispose
/// deletes its folder.
/// </summary>
public sealed class FilesTests : IDisposable
{
    readonly Harness _h = new();

    public void Dispose() => _h.Dispose();

    [Fact]
    public async Task DigestOfAFile()
    {
        // The extension ".PDF" in upper case still yields application/pdf, and ByteCount is the
        // three bytes written.
        var digest = await FileDigest.ReadAsync(_h.Write("Brief.PDF", Encoding.ASCII.GetBytes("abc")));
        Assert.Equal(3, digest.ByteCount);
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", digest.Sha256);
        Assert.Equal("application/pdf", digest.MediaType);
        // NormalizedDigest drops a "sha256:" prefix and lowercases the hex. A digest one character
        // short, 63 characters, is Integrity.
        Assert.Equal(digest.Sha256, FileDigest.NormalizedDigest("sha256:" + digest.Sha256.ToUpperInvariant()));
        Assert.Equal(ClientError.Integrity, Assert.Throws<ClientException>(() => FileDigest.NormalizedDigest(digest.Sha256[1..])).Error);
        // A missing path and a directory are both refused as InvalidRequest.
        var missing = await Assert.ThrowsAsync<ClientException>(() => FileDigest.ReadAsync(Path.Combine(_h.Folder, "none.pdf")));
        Assert.Equal(ClientError.InvalidRequest, missing.Error);
        Assert.Equal(ClientError.InvalidRequest, (await Assert.ThrowsAsync<ClientException>(() => FileDigest.ReadAsync(_h.Folder))).Error);
    }

    [Fact]
    public void PageCount()
    {
        // A file that only starts like a PDF, and a text file, count as 0 pages rather than
        // throwing.
        Assert.Equal(3, PdfPages.Count(_h.Pdf("three.pdf", 3)));
        Assert.Equal(0, PdfPages.Count(_h.Write("fake.pdf", Encoding.ASCII.GetBytes("%PDF-broken"))));
        Assert.Equal(0, PdfPages.Count(_h.Write("notes.txt", Encoding.ASCII.GetBytes("notes"))));
    }

    [Fact]
    public void DocumentsGoToAReview()
    {
        // Pages add up across PDFs, whatever the case of the extension: 2 + 3 gives Review(5). The
        // text file adds none, and a review raises no notice.
        var files = new[] { _h.Pdf("a.pdf", 2), _h.Pdf("b.PDF", 3), _h.Write("notes.txt", [1]) };
        var route = CaseRoute.Decide(files);
        Assert.Equal(new CaseRoute.Review(5), route);
        Assert.Null(CaseRoute.NoticeFor(files, route));
    }

    [Fact]
    public void MediaAsksBeforeBuildingAndCanBeRemoved()
    {
        var clip = _h.Write("clip.MP4", [1]);
        var photo = _h.Write("photo.jpg", [1]);
        // The clip is listed twice. Decide counts each entry, so Media(3), and the notice says 2
        // videos. Remove, though, holds the two distinct paths.
        var files = new[] { _h.Pdf("a.pdf", 1), clip, photo, clip };

        var route = CaseRoute.Decide(files);
        var notice = CaseRoute.NoticeFor(files, route)!;

        Assert.Equal(new CaseRoute.BuildDatabase([new CaseRoute.Reason.Media(3)]), route);
        Assert.True(notice.CanReview);
        Assert.StartsWith("Found 2 videos and 1 photo:\n•  clip.MP4  —  ", notice.Detail);
        var remove = notice.Resolve(new BuildNoticeAnswer(BuildNoticeChoice.RemoveMedia, DontShowAgain: true));
        Assert.Equal(new[] { clip, photo }, remove.Remove);
        Assert.Equal("Removed 2 media files to run a review.", remove.Activity);
        // DontShowAgain sets StopAsking only along with Build. Removing media neither continues
        // the run nor stops future notices.
        Assert.False(remove.Continue || remove.StopAsking);
        var build = notice.Resolve(new BuildNoticeAnswer(BuildNoticeChoice.Build, DontShowAgain: true));
        Assert.True(build.Continue && build.StopAsking);
        Assert.Empty(build.Remove);
        Assert.False(notice.Resolve(new BuildNoticeAnswer(BuildNoticeChoice.Cancel)).Continue);
    }

    [Fact]
    public void TooManyPagesOffersNoRemoval()
    {
        // 751 + 750 gives TooManyPages(1501) alongside Media(1). Removing the photo cannot bring
        // the page count down, so the notice offers no removal.
        var files = new[] { _h.Pdf("a.pdf", 751), _h.Pdf("b.pdf", 750), _h.Write("photo.png", [1]) };

        var route = CaseRoute.Decide(files);
        var notice = CaseRoute.NoticeFor(files, route)!;

        Assert.Equal(new CaseRoute.BuildDatabase([new CaseRoute.Reason.Media(1), new CaseRoute.Reason.TooManyPages(1501)]), route);
        Assert.False(notice.CanReview);
        Assert.EndsWith("A review cannot read this set. Building a database reads everything.", notice.Detail);
        var answer = notice.Resolve(new BuildNoticeAnswer(BuildNoticeChoice.RemoveMedia));
        Assert.Empty(answer.Remove);
        Assert.False(answer.Continue);
        // b.pdf alone, at 750 pages, still routes to a review.
        Assert.IsType<CaseRoute.Review>(CaseRoute.Decide(files[1..2]));
    }
}
