/*
 * Starts the browser through the shell and holds a completion source that Deliver resolves. Only
 * the most recent request is held, so a new call replaces any earlier one.
 */
using System.Diagnostics;
using DalviTo.Core;

namespace DalviTo.App;

/// <summary>
/// Opens the default browser and waits for the callback handed to <see cref="Deliver"/>, bounded to
/// 10 minutes and cancellable.
/// </summary>
public sealed class SystemBrowser : IAuthenticationBrowser
{
    static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);
    TaskCompletionSource<Uri>? _pending;

    public Task<Uri> AuthorizeAsync(Uri authorizationUrl, CancellationToken cancellation)
    {
        var completion = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending = completion;
        cancellation.Register(() => completion.TrySetCanceled(cancellation));
        // OnlyOnRanToCompletion: a cancelled wait does not report a timeout.
        _ = Task.Delay(Timeout, cancellation).ContinueWith(_ =>
        {
            // Clears the slot only if no newer request has replaced it, then faults the task with
            // the browser error.
            if (ReferenceEquals(_pending, completion)) _pending = null;
            completion.TrySetException(ClientErrors.Raise(ClientError.OpenBrowser));
        }, TaskContinuationOptions.OnlyOnRanToCompletion);
        try
        {
            var startInfo = new ProcessStartInfo(authorizationUrl.AbsoluteUri) { UseShellExecute = true };
            Process.Start(startInfo)?.Dispose();
        }
        catch (Exception exception)
        {
            _pending = null;
            completion.TrySetException(ClientErrors.Raise(ClientError.OpenBrowser, exception));
        }
        return completion.Task;
    }

    /// <summary>
    /// Takes and clears the slot before completing it, so a repeated callback is ignored.
    /// Continuations run asynchronously rather than inside the caller.
    /// </summary>
    public void Deliver(Uri callback) { var completion = _pending; _pending = null; completion?.TrySetResult(callback); }
    /// <summary>
    /// A cancelled request stays in the slot, so the task's completion status, not the slot alone,
    /// decides this.
    /// </summary>
    public bool IsWaiting => _pending?.Task is { IsCompleted: false };
}
