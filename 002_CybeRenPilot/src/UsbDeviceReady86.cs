/*
 * Uses the Windows configuration manager to check whether a device node, found by instance ID, is
 * started with no problem code. Healthy applies only that status test. HealthyForced also requires
 * that the node has no child node and that three named services report Running. A failed call or
 * an exception yields false.
 */
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace CybeRen.Pilot;

// Device readiness probes based on the configuration manager node status.
internal static class UsbDeviceReady86
{
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] static extern uint CM_Locate_DevNodeW(out uint node, string id, uint flags);
    [DllImport("cfgmgr32.dll")] static extern uint CM_Get_DevNode_Status(out uint status, out uint problem, uint node, uint flags);
    [DllImport("cfgmgr32.dll")] static extern uint CM_Get_Child(out uint child, uint node, uint flags);

    // Query succeeded, no problem code, and the started bit (0x00000008) set in status.
    internal static bool HealthyStatus(uint queryResult, uint status, uint problem)
        => queryResult == 0 && problem == 0 && (status & 0x00000008) != 0;

    /// <summary>
    /// Short-circuiting means the status is queried only when the lookup succeeded, so n is never
    /// read after a failed locate.
    /// </summary>
    internal static bool Healthy(string instance)
        => CM_Locate_DevNodeW(out uint n, instance, 0) == 0 && HealthyStatus(CM_Get_DevNode_Status(out uint status, out uint prob, n, 0), status, prob);

    internal static bool HealthyForced(string instance)
    {
        if (CM_Locate_DevNodeW(out uint n, instance, 0) != 0
            || CM_Get_DevNode_Status(out uint status, out uint problem, n, 0) != 0
            || problem != 0 || (status & 0x00000008) == 0)
        {
            return false;
        }

        // A zero result means a child node exists, which counts as not ready here.
        if (CM_Get_Child(out uint child, n, 0) == 0)
        {
            return false;
        }

        // ServiceController throws when a service is missing or cannot be queried; the catch turns
        // that into false.
        try
        {
            using var vbox = new ServiceController("VBoxUSB");
            using var mon = new ServiceController("VBoxUSBMon");
            using var usbipd = new ServiceController("usbipd");
            return vbox.Status == ServiceControllerStatus.Running
                   && mon.Status == ServiceControllerStatus.Running
                   && usbipd.Status == ServiceControllerStatus.Running;
        }
        catch
        {
            return false; // readiness unconfirmed = unknown = fail-closed
        }
    }
}
