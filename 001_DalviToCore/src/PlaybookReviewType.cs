/*
 * Distinguishes a full playbook review from an initial review.
 */
namespace DalviTo.Core;

public enum PlaybookReviewType {
    Playbook = 0,
    InitialReview = 1
}
