/*
 * Coordinates instances through a session-scoped named mutex and a per-user named pipe. The
 * process holding the mutex runs the listener, and later processes hand their message to Forward.
 * Each message is one newline-terminated UTF-8 line.
 */
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace DalviTo.App;

/// <summary>
/// One application instance per user: when a callback arrives while an instance is open, it is forwarded
/// to that instance rather than launching a second, empty one.
///
/// The pipe is confined to the current user: the default pipe ACL admits every user at least for
/// connecting, and a forwarded callback could otherwise be injected by a different account on the machine.
/// </summary>
public static class SingleInstance
{
    public const string UrlPrefix = "url ";
    public const string ActivateMessage = "activate";

    /// <summary>
    /// The Local prefix scopes the mutex to the current logon session.
    /// </summary>
    const string MutexName = "Local\\DalviToPlaybook.Instance";

    static string PipeName
    {
        get
        {
            // The SID, filtered to letters and digits, makes the name per user; for example,
            // S-1-5-18 becomes S1518. The user name is used only when no SID is available.
            var user = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
            return "DalviToPlaybook." + new string(user.Where(char.IsLetterOrDigit).ToArray());
        }
    }

    /// <summary>
    /// Returns an already-owned mutex for the first instance, and ownership lasts until it is
    /// disposed. Null means another instance holds it.
    /// </summary>
    public static Mutex? TryAcquire()
    {
        var mutex = new Mutex(true, MutexName, out var owned);
        if (!owned) { mutex.Dispose(); return null; }
        return mutex;
    }

    /// <summary>Asks the running instance to take over; false when it does not respond (caller proceeds alone).</summary>
    public static bool Forward(string message)
    {
        // Six attempts, each waiting up to 1 s to connect and then 250 ms after a failure, bound
        // the wait to about 7.5 s. Other exception types propagate.
        for (var attempt = 0; attempt < 6; attempt++)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.None);
                client.Connect(1000);
                var data = Encoding.UTF8.GetBytes(message + "\n");
                client.Write(data, 0, data.Length);
                client.Flush();
                return true;
            }
            catch (Exception exception) when (exception is TimeoutException or IOException or UnauthorizedAccessException)
            {
                Thread.Sleep(250);
            }
        }
        return false;
    }

    /// <summary>
    /// Serves forwarded messages until cancelled; each connection delivers its first line to the handler.
    /// </summary>
    public static async Task ListenAsync(Action<string> onMessage, CancellationToken cancellation)
    {
        var security = new PipeSecurity();
        // When the SID is known, only that account is granted access to the pipe.
        if (WindowsIdentity.GetCurrent().User is { } ownerSid)
            security.AddAccessRule(new PipeAccessRule(ownerSid, PipeAccessRights.FullControl, AccessControlType.Allow));
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                // Only one server instance exists at a time and it is recreated after each
                // connection; a sender that finds no instance keeps retrying in its own loop.
                await using var server = NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.In,
                    1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
                await server.WaitForConnectionAsync(cancellation).ConfigureAwait(false);
                using var reader = new StreamReader(server, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 4096, leaveOpen: true);
                var buffer = new char[4096];
                // Makes a single read of up to 4096 chars. Only the first line is kept, and
                // messages that are empty or longer than 4000 chars are dropped.
                var read = await reader.ReadAsync(buffer.AsMemory(), cancellation).ConfigureAwait(false);
                var message = new string(buffer, 0, read).Split('\n', 2)[0].Trim();
                if (message.Length > 0 && message.Length <= 4000) onMessage(message);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception) { await Task.Delay(200, cancellation).ContinueWith(_ => { }); }
        }
    }
}
