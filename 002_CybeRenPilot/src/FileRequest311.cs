/*
 * Records describing a file request: an action, token, file metadata, index, offset and text
 * payloads.
 */
namespace CybeRen.Pilot;

public sealed record FileMeta311(string Name, long Length, string Sha256);

public sealed record FileRequest311(string Action, string Token = "", FileMeta311[]? Files = null,
    int Index = 0, long Offset = 0, string Data = "", string Text = "");
