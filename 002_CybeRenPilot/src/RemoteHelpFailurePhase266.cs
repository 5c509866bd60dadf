namespace CybeRen.Pilot;

/// <summary>
/// Records in which loop of a remote-help connection a failure arose. The phase travels in the
/// exception's Data, so the first-end record can name it without any message text.
/// </summary>
public static class RemoteHelpFailurePhase266
{
    const string Key = "RemoteHelpPhase266";
    public static Exception Mark(Exception error, RemoteHelpPhase266 phase)
    {
        if (!error.Data.Contains(Key)) error.Data[Key] = phase;
        return error;
    }
    public static RemoteHelpPhase266 Get(Exception? error)
    {
        // The outermost recorded phase wins; the chain is followed at most 8 levels.
        for (int depth = 0; error is not null && depth < 8; error = error.InnerException, depth++)
            if (error.Data.Contains(Key) && error.Data[Key] is RemoteHelpPhase266 phase) return phase;
        return RemoteHelpPhase266.None;
    }
}
