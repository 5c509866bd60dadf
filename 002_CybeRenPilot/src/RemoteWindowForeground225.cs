using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CybeRen.Pilot;

/// <summary>
/// Brings a window back in front: restores it from the taskbar, shows and activates it.
/// </summary>
public static class RemoteWindowForeground225
{
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr window);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr window, int command);
    public static void Show(Form form)
    {
        if (form.IsDisposed) return;
        if (form.InvokeRequired) { form.BeginInvoke(new Action(() => Show(form))); return; }
        if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
        form.Show(); form.BringToFront(); form.Activate();
        // 9 is SW_RESTORE.
        if (OperatingSystem.IsWindows()) { ShowWindow(form.Handle, 9); SetForegroundWindow(form.Handle); }
    }
}
