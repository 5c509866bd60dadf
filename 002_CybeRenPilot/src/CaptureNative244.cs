/*
 * Holds a type string, an HResult and an optional native code.
 */
namespace CybeRen.Pilot;
public sealed record CaptureNative244(string Type,int HResult,int? NativeCode);
