namespace DalviTo.Core;

/// <summary>
/// Result of the blocking build modal: the reviewer's choice and whether the
/// notice should be shown again.
/// </summary>
public sealed record BuildNoticeAnswer(BuildNoticeChoice Choice, bool DontShowAgain = false);
