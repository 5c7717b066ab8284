/*
 * Names the nine service endpoints the client calls, from entitlements to session deletion.
 */
namespace DalviTo.Core;

public enum EndpointKind {
    Entitlements = 0,
    Sessions = 1,
    EngineGrants = 2,
    Upload = 3,
    Start = 4,
    Status = 5,
    Delivery = 6,
    Acknowledge = 7,
    DeleteSession = 8
}
