/*
 * Lists the seven processing stages; unlike the playbook phases, it includes a building stage.
 */
namespace DalviTo.Core;

public enum ProcessStage {
    Idle = 0,
    Preparing = 1,
    Uploading = 2,
    Processing = 3,
    Building = 4,
    Delivering = 5,
    Complete = 6
}
