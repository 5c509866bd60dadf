using System.Runtime.InteropServices;

namespace CybeRen.Pilot;

/// <summary>
/// True only while the interactive input desktop is the user's normal "Default" desktop. A locked
/// workstation, the secure desktop (UAC, Ctrl+Alt+Del) or a disconnected session fail the check.
/// </summary>
public static class RemoteHelpDesktopGuard
{
    [DllImport("user32.dll", SetLastError = true)] static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll", SetLastError = true)] static extern bool CloseDesktop(IntPtr desktop);
    [DllImport("user32.dll", SetLastError = true)] static extern bool SwitchDesktop(IntPtr desktop);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool GetUserObjectInformation(IntPtr handle, int index, char[] info, int length, out int needed);
    public static bool Available()
    {
        if (!OperatingSystem.IsWindows()) return false;
        // DESKTOP_READOBJECTS | DESKTOP_SWITCHDESKTOP. SwitchDesktop fails while the workstation is
        // locked even though the input desktop can still be opened.
        var desktop = OpenInputDesktop(0, false, 0x0001 | 0x0100);
        if (desktop == IntPtr.Zero) return false;
        try
        {
            var name = new char[64];
            // Index 2 is UOI_NAME.
            if (!GetUserObjectInformation(desktop, 2, name, name.Length * 2, out _)) return false;
            return new string(name).TrimEnd('\0').Equals("Default", StringComparison.OrdinalIgnoreCase) && SwitchDesktop(desktop);
        }
        finally { CloseDesktop(desktop); }
    }
}
