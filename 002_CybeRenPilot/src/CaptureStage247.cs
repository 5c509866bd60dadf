namespace CybeRen.Pilot;
/// <summary>
/// Holds one named stage's errors with its thread, desktop and impersonation state.
/// </summary>
public sealed record CaptureStage247(string Stage,CaptureNative244[] Errors,uint SourceType,uint TargetType,uint ThreadId,bool DesktopHandleValid,bool DefaultThreadDesktop,string Impersonation);
