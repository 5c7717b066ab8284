/*
 * Turns failures into a fixed set of client errors and gives each one the fixed sentence shown to
 * the reviewer. Service rejection codes are mapped to errors by Failure. Errors travel as
 * ClientException, whose message is always that error's description. SafeMessage picks the text
 * for any exception, so the reviewer only ever sees one of these sentences.
 */
using System;

namespace DalviTo.Core;

/// <summary>
/// Enumerates the error kinds the client can report, from sign-in and secret-storage failures to
/// file limits and required updates. Each value is set explicitly, from zero to 29, so a kind
/// keeps its number even if members are reordered.
/// </summary>
public enum ClientError {
    /// <summary>Not signed in.</summary>
    SignInRequired = 0,
    Authentication = 1,
    Keychain = 2,
    InvalidResponse = 3,
    Integrity = 4,
    Expired = 5,
    /// <summary>
    /// Stub and Pending both report that playbook processing is awaiting activation, but only
    /// Stub's text also says the account is connected.
    /// </summary>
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
    /// <summary>
    /// These file errors, along with FilesTooLarge and EvidenceDatabaseInvalid, come from Failure's
    /// code mapping, and their descriptions all end by telling the reviewer the run was not
    /// counted.
    /// </summary>
    TooManyPages = 19,
    NeedsOcr = 20,
    UnsupportedFile = 21,
    FilesTooLarge = 22,
    NothingReadable = 23,
    EvidenceDatabaseInvalid = 24,
    /// <summary>
    /// Signed out locally, but token revocation is pending a successful
    /// connection to the service.
    /// </summary>
    RevocationPending = 25,
    /// <summary>The service has not yet configured playbook processing.</summary>
    PlaybookNotConfigured = 26,
    /// <summary>Update the app before starting another review.</summary>
    UpdateRequired = 27,
    /// <summary>A route the client calls as live is unknown to the service.</summary>
    RoutesChanged = 28,
    /// <summary>The browser could not be opened for sign-in, or no callback came back in time.</summary>
    OpenBrowser = 29
}

public sealed class ClientException : Exception
{
    public ClientError Error { get; }

    /// <summary>
    /// The base message is fixed here from Description, so Message always equals the error's
    /// reviewer text, while inner keeps the underlying cause.
    /// </summary>
    public ClientException(ClientError error, Exception? inner = null)
        : base(ClientErrors.Description(error), inner)
    {
        Error = error;
    }
}

public static class ClientErrors
{
    /// <summary>
    /// Maps the failure codes the service returns, so a rejection names what
    /// is wrong with the reviewer's file. Anything unmapped becomes
    /// <see cref="ClientError.Failed"/>.
    /// </summary>
    public static ClientError Failure(string code) => code switch
    {
        "PAGE_LIMIT_EXCEEDED" => ClientError.TooManyPages,
        "SCANNED_PDF_REQUIRES_OCR" => ClientError.NeedsOcr,
        "MEDIA_TYPE_MISMATCH" or "UNSUPPORTED_INPUT_FORMAT" => ClientError.UnsupportedFile,
        "DOCUMENT_EXPANSION_LIMIT" or "TEXT_CORPUS_TOO_LARGE_USE_DISCOVERY_DATABASE"
            or "CONVERTED_INPUT_TOO_LARGE" or "EVIDENCE_DATABASE_TOO_LARGE" =>
            ClientError.FilesTooLarge,
        "MEDIA_YIELDED_NO_TEXT" => ClientError.NothingReadable,
        "EVIDENCE_DATABASE_INVALID" => ClientError.EvidenceDatabaseInvalid,
        _ => ClientError.Failed,
    };

    /// <summary>
    /// The discard arm covers values outside the declared members, such as an integer cast to
    /// ClientError, and gives them the Unavailable text.
    /// </summary>
    public static string Description(this ClientError error) => error switch
    {
        ClientError.SignInRequired => "Sign in to continue.",
        ClientError.UpdateRequired => "Update DalviTo before starting another review. Get the latest app at app-updates.example.",
        ClientError.Authentication => "Sign-in could not be completed.",
        ClientError.Keychain => "Secure storage is unavailable.",
        ClientError.InvalidResponse => "The backend returned an unsupported response.",
        ClientError.Integrity => "The file failed integrity verification. No receipt was acknowledged.",
        ClientError.Expired => "This operation has expired.",
        ClientError.Stub => "Account connected. Playbook processing is awaiting backend activation.",
        ClientError.Pending => "Playbook processing is awaiting backend activation.",
        ClientError.MissingRoute => "The API is reachable, but this route is unavailable or its authorization is missing. No retry was sent.",
        ClientError.Membership => "A paid membership is required.",
        ClientError.NoRunsLeft => "No runs left on this membership.",
        ClientError.Forbidden => "This operation is not permitted.",
        ClientError.InvalidRequest => "The backend could not accept this request.",
        ClientError.Unavailable => "The service is temporarily unavailable.",
        ClientError.Canceled => "Canceled.",
        ClientError.Failed => "The job failed.",
        ClientError.MissingSeal => "Uploads completed, but the backend has not supplied a sealed input set.",
        ClientError.Storage => "The local file could not be saved or cleaned up.",
        ClientError.TooLarge => "This result exceeds the supported download size.",
        ClientError.TooManyPages => "A review is limited to 1,500 pages. Remove some files and try again. This run was not counted.",
        ClientError.NeedsOcr => "One of the PDFs is a scan with no text in it. Run OCR on it, then try again. This run was not counted.",
        ClientError.UnsupportedFile => "One of the files is a type the review cannot read. This run was not counted.",
        ClientError.FilesTooLarge => "These files hold too much text for one review. This run was not counted.",
        ClientError.NothingReadable => "A recording or image had nothing readable in it. This run was not counted.",
        ClientError.EvidenceDatabaseInvalid => "A zip in a review must be the evidence database this app built. Build it on the Evidence page, then add the zip to the review. This run was not counted.",
        ClientError.RevocationPending => "Signed out locally. Token revocation is pending a successful connection.",
        ClientError.PlaybookNotConfigured => "The service has not yet configured playbook processing.",
        ClientError.RoutesChanged => "The service has changed its routes. Update DalviTo, then try again.",
        ClientError.OpenBrowser => "The browser sign-in could not be opened or did not finish in time.",
        _ => "The service is temporarily unavailable.",
    };

    /// <summary>
    /// Only builds the exception and does not throw it, so a caller has to write throw
    /// error.Raise().
    /// </summary>
    public static ClientException Raise(this ClientError error, Exception? inner = null) =>
        new ClientException(error, inner);

    /// <summary>
    /// Only the outer exception is checked, so a ClientException held only as an inner exception
    /// does not match.
    /// </summary>
    public static bool Is(this Exception exception, ClientError error) =>
        exception is ClientException client && client.Error == error;

    public static string SafeMessage(Exception error)
    {
        // This also catches TaskCanceledException, which derives from OperationCanceledException,
        // so any cancellation reads "Canceled.".
        if (error is OperationCanceledException)
        {
            return Description(ClientError.Canceled);
        }
        // Description never returns null, so the fallback below is reached only for exceptions
        // that are not ClientException. Their own message text is never shown.
        string? message = error is ClientException client ? Description(client.Error) : null;
        return message ?? Description(ClientError.Unavailable);
    }
}
