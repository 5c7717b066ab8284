namespace DalviTo.Core;

/// <summary>
/// The decision the modal reaches: whether a build actually happens, whether
/// to stop asking, what to remove, and what to tell the reviewer.
/// </summary>
public sealed record BuildNoticeOutcome(
    bool Continue,
    bool StopAsking,
    IReadOnlyList<string> Remove,
    string Activity);
