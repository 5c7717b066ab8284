/*
 * Lists the five answers to a build notice: build, remove media, cancel, go refine, or confirm.
 */
namespace DalviTo.Core;

/// <summary>What the reviewer chose on the build modal.</summary>
public enum BuildNoticeChoice {
    Build = 0,
    RemoveMedia = 1,
    Cancel = 2,
    /// <summary>Do not submit; go refine prompts and examples instead.</summary>
    GoRefine = 3,
    /// <summary>Start the build as chosen.</summary>
    Confirm = 4
}
