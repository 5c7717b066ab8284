/*
 * Enumerates the error kinds the client can report, from sign-in and secret-storage failures to
 * file limits and required updates.
 */
namespace DalviTo.Core;

/// <summary>
/// Each value is set explicitly, from zero to 27, so a kind keeps its number even if members are
/// reordered.
/// </summary>
public enum ClientError {
    SignInRequired = 0,
    Authentication = 1,
    Keychain = 2,
    InvalidResponse = 3,
    Integrity = 4,
    Expired = 5,
    Stub = 6,
    Pending = 7,
    MissingRoute = 8,
    Membership = 9,
    NoRunsLeft = 10,
    Forbidden = 11,
    InvalidRequest = 12,
    Unavailable = 13,
    Canceled = 14,
    Failed = 15,
    MissingSeal = 16,
    Storage = 17,
    TooLarge = 18,
    TooManyPages = 19,
    NeedsOcr = 20,
    UnsupportedFile = 21,
    FilesTooLarge = 22,
    NothingReadable = 23,
    EvidenceDatabaseInvalid = 24,
    RevocationPending = 25,
    PlaybookNotConfigured = 26,
    UpdateRequired = 27
}
