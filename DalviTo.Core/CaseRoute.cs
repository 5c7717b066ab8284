/*
 * Chooses between a review and a database build for a set of case file paths, and words the notice
 * shown before a build. Decide counts media and sums PDF pages to produce the route. NoticeFor is
 * given the same files and that route. It returns null for a review, or a Notice that lists the
 * media and says whether removing it leaves something to review. The Notice's Resolve then turns
 * the user's answer into an outcome, including which files to drop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DalviTo.Core;

/// <summary>
/// What a review can read, decided before spending the reader's hours on it.
///
/// Every review must open and read each document. A video, an audio file or a
/// photograph holds no text to read — yet each one waits on the queue and bills the
/// same amount. So the choice is made up front, from what is in hand, rather than a
/// few hours in from what came back: a set that will not fit in a database still
/// reviews, and a set dragged in whole, with media in it, gets an answer in the first
/// second instead of a morning of silence.
///
/// This is also the one place that knows the ceiling.
/// </summary>
public abstract partial record CaseRoute
{
    /// <summary>Beyond this a review costs more in time and money than it is worth asking for.</summary>
    public const int MaxReviewPages = 1500;

    /// <summary>
    /// The private constructor means only the nested records can derive, so every route is either a
    /// BuildDatabase or a Review.
    /// </summary>
    private CaseRoute()
    {
    }

    public bool NeedsDatabase => this is BuildDatabase;

    /// <summary>
    /// Decide the route for a set of files. Page counts are taken for PDFs only, and
    /// only to choose a route — an image-only scan still reaches a review, which reads
    /// its pages.
    /// </summary>
    public static CaseRoute Decide(IEnumerable<string> files, Func<string, int>? pageCount = null)
    {
        // Callers can pass their own page counter; otherwise PDFs are counted with PdfPages.Count.
        pageCount ??= PdfPages.Count;
        // The input is materialised once, because it is read twice below: once for media and once
        // for pages.
        var all = files as IReadOnlyCollection<string> ?? files.ToList();
        var media = all.Count(IsMedia);
        // Only files whose lower-cased extension is pdf add pages, so a .PDF counts too. A set of
        // exactly 1500 pages still routes to a review, while 1501 adds a TooManyPages reason.
        var pages = all.Where(file => Extension(file) == "pdf").Sum(pageCount);

        var reasons = new List<Reason>();
        // Media is added before pages. BuildDatabase equality compares reasons in order, so this
        // order is part of what makes two routes equal.
        if (media > 0) reasons.Add(new Reason.Media(media));
        if (pages > MaxReviewPages) reasons.Add(new Reason.TooManyPages(pages));

        // Any reason at all forces a build, and each reason is kept. For example, 3 photos and
        // 2000 pages give BuildDatabase [Media(3), TooManyPages(2000)].
        return reasons.Count > 0 ? new BuildDatabase(reasons) : new Review(pages);
    }

    /// <summary>
    /// Say what the route is before taking it.
    ///
    /// A review reads documents, and only documents. When a set holds media or more pages
    /// than a review takes, the reason is said, in words, before a single document is read.
    /// </summary>
    public static Notice? NoticeFor(IEnumerable<string> files, CaseRoute route, int listed = 8)
    {
        // A Review needs no notice, so callers get null.
        if (route is not BuildDatabase database) return null;

        var all = files as IReadOnlyCollection<string> ?? files.ToList();
        var media = all.Where(IsMedia).ToList();
        var detail = new List<string>();

        if (media.Count > 0)
        {
            // Kinds are always listed in the order video, audio, photo, and kinds with no files
            // are dropped. For example, 2 videos and 1 photo read "Found 2 videos and 1 photo:".
            var kinds = new[] { MediaKind.Video, MediaKind.Audio, MediaKind.Photo }
                .Select(kind => (kind, count: media.Count(file => MediaKindOf(file) == kind)))
                .Where(kind => kind.count > 0)
                .Select(kind => Counted(kind.kind, kind.count))
                .ToList();
            detail.Add("Found " + Joined(kinds) + ":");
            // Each media file shows its name and the folder it sits in. For example, with listed
            // at 8 and 11 media files, eight lines follow and then "and 3 more".
            detail.AddRange(media.Take(listed).Select(file => $"•  {Path.GetFileName(file)}  —  {FolderName(file)}"));
            if (media.Count > listed) detail.Add($"•  and {Number(media.Count - listed)} more");
            detail.Add("");
        }

        // Too many pages and media in the same set would be two notices for one set, neither of
        // them true — reading only the documents still leaves more pages than a review takes. Make
        // the set smaller first; then the page count stands on its own. Both remain on the route,
        // so whichever is handled, the other is handled too.
        var oversized = route is BuildDatabase { Reasons: var reasons } &&
            reasons.Any(reason => reason is Reason.TooManyPages);

        // At most one TooManyPages reason comes from Decide, but every one present is written out.
        foreach (var tooMany in database.Reasons.OfType<Reason.TooManyPages>())
        {
            detail.Add($"The documents come to {Number(tooMany.Pages)} pages. One review reads up to {Number(MaxReviewPages)}.");
            detail.Add("");
        }

        // Removing the media is offered only when something will be left to review — otherwise
        // the answer after it is another dead page, which is what this notice exists to prevent.
        // And never for a set too big to review on its own: taking the media out would leave
        // most of that set standing, and a choice built to fail is no choice.
        var canReview = media.Count > 0 && media.Count < all.Count && !oversized;
        // The offer to remove media appears only for a set that has some media, has at least one
        // non-media file, and is not over the page ceiling. A set of nothing but photos gets the
        // plain build message.
        detail.Add(canReview
            ? "A review reads documents only. Build a database from everything, or remove these files and run a review on the documents."
            : "A review cannot read this set. Building a database reads everything.");

        return new Notice(
            "This will build a database, not a review.",
            string.Join("\n", detail),
            media,
            canReview);
    }

    /// <summary>
    /// Whole numbers with their thousands separated, as a sentence reads, in the reader's
    /// own culture.
    /// </summary>
    private static string Number(int value) => value.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>
    /// For example, "Scan.TIFF" becomes "tiff". A path with no extension matches none of the sets
    /// below.
    /// </summary>
    private static string Extension(string path) => Path.GetExtension(path).TrimStart('.').ToLowerInvariant();

    /// <summary>
    /// <paramref name="count"/> with the right noun.
    /// </summary>
    private static string Counted(MediaKind kind, int count)
        => kind switch
        {
            MediaKind.Video => count == 1 ? "1 video" : $"{count} videos",
            MediaKind.Audio => count == 1 ? "1 audio recording" : $"{count} audio recordings",
            _ => count == 1 ? "1 photo" : $"{count} photos",
        };

    private static readonly HashSet<string> DocumentExtensions =
        ["pdf", "txt", "text", "md", "docx", "sqlite", "sqlite3", "db", "zip", "jsonl"];
    private static readonly HashSet<string> AudioExtensions =
        ["wav", "mp3", "m4a", "aac", "ogg", "opus", "amr", "flac", "aiff", "aif", "wma"];
    private static readonly HashSet<string> VideoExtensions =
        ["mp4", "mov", "m4v", "mkv", "avi", "mpg", "mpeg", "webm", "3gp", "wmv"];
    private static readonly HashSet<string> PhotoExtensions =
        ["jpg", "jpeg", "png", "heic", "heif", "tif", "tiff", "webp", "bmp", "gif"];

    /// <summary>
    /// Collect a database, which accepts everything and reads nothing.
    /// </summary>
    public sealed record BuildDatabase(IReadOnlyList<Reason> Reasons) : CaseRoute
    {
        /// <summary>
        /// Reasons are compared element by element and in order, rather than by list reference.
        /// </summary>
        public bool Equals(BuildDatabase? other)
            => other is not null && Reasons.SequenceEqual(other.Reasons);

        /// <summary>
        /// Each reason is folded in turn, so the same reasons in a different order usually hash
        /// differently, which matches Equals.
        /// </summary>
        public override int GetHashCode()
            => Reasons.Aggregate(0, (hash, reason) => HashCode.Combine(hash, reason));
    }

    /// <summary>
    /// Read the documents.
    ///
    /// A video, an audio file or a photograph holds no text to read. Every one of them
    /// would wait behind the documents, on the same meter, and say nothing at the end.
    /// </summary>
    public sealed record Review(int Pages) : CaseRoute;

    public abstract record Reason
    {
        private Reason()
        {
        }

        /// <summary>What is wrong, in a sentence the reader can act on.</summary>
        public string Explanation => this switch
        {
            Media { Count: 1 } => "1 file is audio, video or a photo.",
            Media m => $"{m.Count} files are audio, video or photos.",
            TooManyPages p => $"The documents come to {Number(p.Pages)} pages. A review reads up to {Number(MaxReviewPages)}.",
            _ => "",
        };

        public sealed record Media(int Count) : Reason;
        public sealed record TooManyPages(int Pages) : Reason;
    }

    /// <summary>
    /// The question the reader is asked before the split is made.
    ///
    /// Saying which media files were found — and letting them go before anything is read —
    /// keeps the set from reaching a dead end.
    /// </summary>
    public sealed record Notice(
        string Title,
        string Detail,
        IReadOnlyList<string> MediaFiles,
        bool CanReview)
    {
        public bool Equals(Notice? other)
            => other is not null && Title == other.Title && Detail == other.Detail &&
               CanReview == other.CanReview && MediaFiles.SequenceEqual(other.MediaFiles);

        /// <summary>
        /// Hashing on the media count instead of the list keeps the hash consistent with Equals,
        /// because equal sequences always have equal counts.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Title, Detail, CanReview, MediaFiles.Count);

        public BuildNoticeOutcome Resolve(BuildNoticeAnswer answer)
        {
            switch (answer.Choice)
            {
                case BuildNoticeChoice.Build:
                    // Only a build carries the don't-show-again choice forward. Both other answers
                    // reset it to false.
                    return new BuildNoticeOutcome(true, answer.DontShowAgain, [], null);
                // Removal is honoured only when the notice offered it. A RemoveMedia answer on a
                // notice with CanReview false falls to the default and does nothing.
                case BuildNoticeChoice.RemoveMedia when CanReview:
                    // Duplicate paths are collapsed, so the message counts each file once. For
                    // example, one removed file reads "Removed 1 media file to run a review."
                    var removed = MediaFiles.Distinct().ToList();
                    return new BuildNoticeOutcome(false, false, removed,
                        $"Removed {removed.Count} media file{(removed.Count == 1 ? "" : "s")} to run a review.");
                default:
                    return new BuildNoticeOutcome(false, false, [], null);
            }
        }
    }

    /// <summary>The word for what <paramref name="path"/> is, or null when it is a document.</summary>
    public static MediaKind? MediaKindOf(string path)
    {
        var extension = Extension(path);
        // Document extensions are checked first, and any extension found in no set is treated as a
        // document, not as media.
        if (DocumentExtensions.Contains(extension)) return null;
        if (PhotoExtensions.Contains(extension)) return MediaKind.Photo;
        if (AudioExtensions.Contains(extension)) return MediaKind.Audio;
        if (VideoExtensions.Contains(extension)) return MediaKind.Video;
        return null;
    }

    /// <summary>True when <paramref name="path"/> is audio, video or a photo.</summary>
    public static bool IsMedia(string path) => MediaKindOf(path) is not null;

    /// <summary>
    /// Lists of three or more get a serial comma, as in "2 videos, 1 audio recording, and 4
    /// photos".
    /// </summary>
    private static string Joined(IReadOnlyList<string> items) => items.Count switch
    {
        0 => "",
        1 => items[0],
        2 => $"{items[0]} and {items[1]}",
        _ => $"{string.Join(", ", items.Take(items.Count - 1))}, and {items[items.Count - 1]}",
    };

    private static string FolderName(string path)
    {
        var directory = Path.GetDirectoryName(path) ?? "";
        var name = Path.GetFileName(directory);
        // For "/case/box1/clip.mp4" this returns "box1". For a file at the root, such as
        // "/clip.mp4", there is no folder name, so the directory itself is returned.
        return string.IsNullOrEmpty(name) ? directory : name;
    }

    public enum MediaKind { Video, Audio, Photo }
}
