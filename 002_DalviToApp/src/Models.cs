/*
 * Enumerations for connection status and the app's main sections.
 */
namespace DalviTo.App;

public enum Connection { SignedOut, Checking, Connected, AwaitingActivation, Issue }
public enum AppSection { Review, Evidence, Activity }
