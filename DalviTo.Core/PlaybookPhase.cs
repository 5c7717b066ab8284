/*
 * Lists the six phases of a playbook run, from ready to complete.
 */
namespace DalviTo.Core;

public enum PlaybookPhase {
    Ready = 0,
    Preparing = 1,
    Uploading = 2,
    Processing = 3,
    Delivering = 4,
    Complete = 5
}
