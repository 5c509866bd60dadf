/*
 * Holds AVD session preferences; by default nothing is remembered and the keyboard is "de-DE".
 */
namespace CybeRen.Pilot;

internal sealed record AvdPreference284(
    bool Remember,
    string Keyboard);

internal static class AvdPreferences284
{
    public static AvdPreference284 Default =>
        new(false, "de-DE");
}
