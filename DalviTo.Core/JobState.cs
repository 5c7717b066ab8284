/*
 * Lists the states a remote job can be in, numbered zero to seven.
 */
namespace DalviTo.Core;

public enum JobState {
    AwaitingUpload = 0,
    Queued = 1,
    Running = 2,
    Completed = 3,
    Failed = 4,
    PaymentRequired = 5,
    Canceled = 6,
    Expired = 7
}
