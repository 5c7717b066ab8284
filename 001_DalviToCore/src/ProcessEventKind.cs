/*
 * Names the events a process can report, from start and heartbeat to completion.
 */
namespace DalviTo.Core;

public enum ProcessEventKind {
    Idle = 0,
    Started = 1,
    StageChanged = 2,
    Heartbeat = 3,
    Warning = 4,
    Retrying = 5,
    Recovered = 6,
    Cancelled = 7,
    Failed = 8,
    Completed = 9
}
