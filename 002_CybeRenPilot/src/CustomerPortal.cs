namespace CybeRen.Pilot;
using System.Diagnostics;

/// <summary>
///     The approved public portal address.
/// </summary>
public static class CustomerPortal
{
    public const string Address = "https://portal.example/anmelden";

    /// <summary>
    ///     Launch the default browser and show the address only when the shell cannot be started.
    /// </summary>
    public static void Open(System.Windows.Forms.IWin32Window? owner = null)
    {
        try
        {
            // UseShellExecute is needed so the address opens in the default browser instead of
            // being started as an executable. Disposing the Process object does not close the
            // browser.
            using var process = Process.Start(new ProcessStartInfo(Address) { UseShellExecute = true });
        }
        catch
        {
            // Any launch failure falls back to showing the address so the user can type it.
            System.Windows.Forms.MessageBox.Show(owner,
                "Der Browser konnte nicht geöffnet werden. Öffne dein Kundenportal unter:\n\n" + Address,
                "Kundenportal öffnen", System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
        }
    }
}
