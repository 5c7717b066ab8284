namespace DalviTo.Core;

/// <summary>What the reviewer chose on the build modal.</summary>
public enum BuildNoticeChoice
{
    /// <summary>Do not submit; go refine prompts and examples instead.</summary>
    GoRefine,
    /// <summary>Start the build as chosen.</summary>
    Confirm,
}

/// <summary>
/// Result of the blocking build modal: the reviewer's choice and whether the
/// notice should be shown again.
/// </summary>
public sealed record BuildNoticeAnswer(BuildNoticeChoice Choice, bool DontShowAgain = false);
