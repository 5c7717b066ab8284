/*
 * Enumerations for connection status and the app's main sections, and the two kinds of line the
 * window lists: a chosen input and an activity.
 */
namespace DalviTo.App;

public enum Connection { SignedOut, Checking, Connected, AwaitingActivation, Issue }
public enum AppSection { Review, Evidence, Activity }

/// <summary>One listed input: its full path, file name, folder and size in bytes.</summary>
public sealed record DiscoverySelection(string Path, string Name, string Folder, long Size);

/// <summary>One line of the activity feed: when it happened, and what.</summary>
public sealed record Activity(DateTimeOffset When, string What);
