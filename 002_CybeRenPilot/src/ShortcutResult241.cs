namespace CybeRen.Pilot;
/// <summary>Counts of one shortcut pass: retargeted shortcuts and the ones left alone because they could not be checked or saved.</summary>
public sealed record ShortcutResult241(int Changed,int Skipped);
