namespace CybeRen.Pilot;

/// <summary>
/// Copies Width x Height pixels from (SourceX, SourceY) of frame SourceSequence (0 = the frame the
/// viewer currently holds) to (X, Y). On the screen wire it is six ushorts and one long, 20 bytes.
/// </summary>
public sealed record RemoteHelpCopy(int SourceX, int SourceY, int X, int Y, int Width, int Height, long SourceSequence = 0);
