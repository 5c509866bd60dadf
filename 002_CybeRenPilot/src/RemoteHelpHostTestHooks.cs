using System.Drawing;

namespace CybeRen.Pilot;

/// <summary>
/// Replaces screen capture and input of the host window in the product window tests. Event receives
/// "WindowsEvent:..." and "End:..." notices; Lock, when set, is the test's own lock action.
/// </summary>
public sealed record RemoteHelpHostTestHooks(Func<Bitmap> Capture, IRemoteHelpInput Input, Action<string> Event, Action? Lock);
