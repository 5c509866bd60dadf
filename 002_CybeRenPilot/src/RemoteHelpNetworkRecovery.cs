using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using Microsoft.Azure.Relay;

namespace CybeRen.Pilot;

public sealed class RemoteHelpControlUnavailable : IOException
{
    public RemoteHelpControlUnavailable(string action, Exception inner)
        : base("Die Fernzugriff-Zentrale ist momentan nicht erreichbar. Bitte die Netzwerkverbindung prüfen und erneut verbinden.", inner) { Action = action; }
    public string Action { get; }
}

public sealed class RemoteHelpRequestEnded : IOException
{
    public RemoteHelpRequestEnded() : base("Die Anfrage wurde am Zielrechner abgelehnt oder beendet. Für einen neuen Versuch erneut anfragen.") { }
}

public sealed class RemoteHelpRequestTimedOut : IOException
{
    public RemoteHelpRequestTimedOut() : base("Der Zielrechner hat den Zugriff nicht rechtzeitig angenommen. Bitte den eingerichteten Dauerzugriff am Ziel prüfen.") { }
}

public static class RemoteHelpNetworkRecovery
{
    // A network failure that reaches the UI is handed to the end callback and becomes one quiet exit;
    // any other failure is left to the caller.
    public static bool HandleUiFailure(Exception error, Action<Exception> end)
    {
        // Anything that is not a network failure returns false untouched, so the caller still sees
        // and handles it.
        if (!IsNetworkFailure(error)) return false;
        end(error);
        return true;
    }

    public static bool IsNetworkFailure(Exception error)
    {
        bool sawNetwork = false;
        Exception? exception = error;
        // At most 16 levels of InnerException are walked. A deeper chain leaves exception
        // non-null, so it is not counted as a network failure.
        for (int level = 0; exception is not null && level < 16; level++, exception = exception.InnerException)
        {
            // Authentication, cancellation or an HTTP reply carrying a status code anywhere in the
            // chain rules out a network failure, so server answers and user stops are never
            // retried.
            if (exception is AuthenticationException
                || exception is OperationCanceledException
                || (exception is HttpRequestException http && http.StatusCode is not null)) return false;
            if (exception is SocketException || exception is TimeoutException) sawNetwork = true;
            else if (exception is HttpRequestException noStatus && noStatus.InnerException is null) sawNetwork = true;
            else if (exception is not (IOException or HttpRequestException or RelayException or WebSocketException)) return false;
        }
        return exception is null && sawNetwork;
    }

    // Everything that is not a defect of this code or a cryptographic failure is an expected
    // runtime ending — connectivity, the remote machine still establishing its channel, or a
    // session torn down by anyone.
    public static bool IsExpected(Exception error) =>
        IsNetworkFailure(error) || error is HttpRequestException or IOException or OperationCanceledException
            or AuthenticationException or Win32Exception or ExternalException or ObjectDisposedException;

    /// <summary>
    /// The three specific endings keep their own user-facing text; every other error gets the
    /// generic end message.
    /// </summary>
    public static string EndMessage(Exception error) =>
        error is RemoteHelpRequestEnded or RemoteHelpRequestTimedOut or RemoteHelpControlUnavailable ? error.Message
            : "Fernzugriff beendet. Für eine neue Sitzung bitte erneut verbinden.";

    // Only idempotent reads retry after a connectivity failure. Commands stay single-try because
    // replaying a command for a pairing, queued transfer or end could produce a duplicate action.
    public static async Task<T> Call<T>(string action, Func<CancellationToken, Task<T>> attempt, CancellationToken ct)
    {
        // Read-only actions get three attempts in all; every other action gets one.
        bool retry = action is "poll" or "remote-incoming" or "remote-status";
        for (int number = 0; ; number++)
        {
            ct.ThrowIfCancellationRequested();
            try { return await attempt(ct); }
            catch (Exception exception) when (IsNetworkFailure(exception))
            {
                // Checked again so a cancel that arrives during a failing attempt surfaces as
                // cancellation, not as an unreachable control service.
                ct.ThrowIfCancellationRequested();
                if (!retry || number >= 2) throw new RemoteHelpControlUnavailable(action, exception);
                // Waits 250 ms after the first failure and 500 ms after the second; the third
                // failure throws.
                await Task.Delay(number == 0 ? 250 : 500, ct);
            }
        }
    }
}
