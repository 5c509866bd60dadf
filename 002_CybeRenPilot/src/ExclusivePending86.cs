/*
 * Holds a device, instance and bus identifier, a GUID string and a restart flag.
 */
using System.Drawing.Drawing2D;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
namespace CybeRen.Pilot;

public sealed record ExclusivePending86(string DeviceId, string InstanceId, string BusId, string Guid,
    bool RestartRequired);
