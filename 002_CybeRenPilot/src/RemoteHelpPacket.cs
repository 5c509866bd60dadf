/*
 * Defines an immutable message in which only Kind and SessionId are required, while every other
 * field defaults to null, zero or false unless the sender sets it.
 */
namespace CybeRen.Pilot;

/// <summary>
/// As a positional record it compares by value across all parameters, and with-expressions produce
/// altered copies.
/// </summary>
public sealed record RemoteHelpPacket(
    string Kind,
    string SessionId,
    RemoteHelpInput? Input = null,
    RemoteHelpSignedPermit? Permit = null,
    string? Frame = null,
    int ScreenVersion = 0,
    bool? Viewing = null,
    long ViewRevision = 0,
    int MaxScreenWidth = 0,
    int MaxScreenHeight = 0,
    int MaxImageBytesPerSecond = 0,
    string? Text = null,
    string? RequestId = null,
    bool ClipboardText = false,
    bool AdminEpoch = false,
    long DesktopEpoch = 0,
    bool ClipboardFiles = false);
