/*
 * Names the events a process can report, from start and heartbeat to completion.
 */
namespace DalviTo.Core;

/// <summary>
/// What one step of a run did.
/// </summary>
public enum ProcessEventKind {
    /// <summary>No run has been reported.</summary>
    Idle = 0,
    /// <summary>The step is in progress.</summary>
    Started = 1,
    StageChanged = 2,
    Heartbeat = 3,
    Warning = 4,
    Retrying = 5,
    Recovered = 6,
    Cancelled = 7,
    /// <summary>The step failed and the run stops.</summary>
    Failed = 8,
    /// <summary>The step completed.</summary>
    Completed = 9,
    /// <summary>The step completed for some of the documents only.</summary>
    CompletedPartial = 10,
    /// <summary>No document was wanted of this step at all, so the step did nothing.</summary>
    Skipped = 11,
    /// <summary>The step failed and a fallback took over, so the run continues.</summary>
    FailedBackup = 12
}
