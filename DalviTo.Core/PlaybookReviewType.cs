/*
 * Distinguishes a full playbook review from an initial review.
 */
namespace DalviTo.Core;

public enum PlaybookReviewType {
    Playbook = 0,
    InitialReview = 1
}

public static class PlaybookReviewTypes
{
    /// <summary>The review type as the service and the settings file spell it.</summary>
    public static string WireValue(this PlaybookReviewType type) => type switch
    {
        PlaybookReviewType.Playbook => "playbook",
        PlaybookReviewType.InitialReview => "initial_review",
        _ => throw new ArgumentOutOfRangeException(nameof(type))
    };
}
