/*
 * Defines the records that carry run state from the pipeline to the window. A ProcessEvent
 * describes one step, and the receiving side recognises a new event by a rising Sequence. The
 * static Idle event stands in whenever no run is under way. RunTimings gathers the seconds spent
 * in each stage and the uploaded byte count, then renders them as a single summary line through
 * the Size and Whole formatters.
 */
namespace DalviTo.Core;

/// <summary>
/// One step of the run, one of the small packets that cross from the pipeline to the window. The
/// window holds only the latest one at a time.
/// </summary>
/// <param name="Sequence">
/// Increasing with each event sent. The sender may report the same stage many times in a row while it
/// is working, so what tells the receiving side that a new event arrived is that the number rises.
/// </param>
/// <param name="Kind">What this step did.</param>
/// <param name="Stage">Which step this is.</param>
/// <param name="Message">Whatever about this step the step can put in a line of the status area under the log.</param>
/// <param name="RunStartedAt">
/// When the current run began, carried on every event of it, or <c>null</c> between runs.
/// </param>
/// <param name="Telemetry">What this step measured about the machine it is on.</param>
public sealed record ProcessEvent(
    ulong Sequence,
    ProcessEventKind Kind,
    ProcessStage Stage,
    string Message,
    DateTimeOffset? RunStartedAt,
    ProcessTelemetry Telemetry)
{
    /// <summary>The event reported when no run is under way.</summary>
    public static ProcessEvent Idle { get; } = new(0, ProcessEventKind.Idle, ProcessStage.Idle, "", null, new ProcessTelemetry(0, null, null, null, null, null));
}

/// <summary>
/// The run, measured into a number of seconds per stage, with the amount of data uploaded.
/// </summary>
public sealed record RunTimings
{
    /// <summary>Determining what the source is.</summary>
    public double Checking { get; init; }

    /// <summary>Getting the documents to the pipeline.</summary>
    public double Uploading { get; init; }

    /// <summary>
    /// Byte count of the upload, which Summary renders through Size.
    /// </summary>
    public long UploadedBytes { get; init; }

    /// <summary>What the pipeline did with the documents.</summary>
    public double Processing { get; init; }

    /// <summary>Receiving the result.</summary>
    public double Delivering { get; init; }

    /// <summary>
    /// Whole seconds, rounded, for each stage ("24 s"), and the uploaded size.
    /// </summary>
    public string Summary => $"Files read in {Whole(Checking)}, sent in {Whole(Uploading)} ({Size(UploadedBytes)}), processed in {Whole(Processing)}, result received in {Whole(Delivering)}.";

    /// <summary>
    /// Scales by decimal steps of 1000, not 1024; 1,500,000 bytes divides twice to 1.5 with index
    /// 1, giving "1.5 MB".
    /// </summary>
    public static string Size(long bytes)
    {
        // Small and negative counts return here, because otherwise index would stay -1 and
        // unit[index] would throw.
        if (bytes < 1000) { return bytes + " bytes"; }
        string[] unit = ["KB", "MB", "GB", "TB"];
        double size = bytes;
        int index = -1;
        // The second condition stops at TB, so larger sizes stay in TB with values of 1000 or
        // more.
        while (size >= 1000 && index < unit.Length - 1)
        {
            size /= 1000;
            index++;
        }
        // At 100 or more the size is whole; below that one decimal is kept only when needed: 2,500
        // gives "2.5 KB" and 3,000 gives "3 KB". InvariantCulture keeps the dot as separator.
        return size.ToString(size >= 100 ? "0" : "0.#", System.Globalization.CultureInfo.InvariantCulture) + " " + unit[index];
    }

    /// <summary>
    /// Halves round away from zero, so 23.5 gives "24 s" and 0.4 gives "0 s"; the cast to long
    /// avoids printing a fraction.
    /// </summary>
    private static string Whole(double seconds) => ((long)Math.Round(seconds, MidpointRounding.AwayFromZero))
        .ToString(System.Globalization.CultureInfo.InvariantCulture) + " s";
}
