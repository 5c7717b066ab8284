/*
 * Names two backend route choices, Live and Pending, numbered zero and one.
 */
namespace DalviTo.Core;

public enum BackendRoutes {
    Live = 0,
    Pending = 1
}
