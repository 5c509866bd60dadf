using System.Collections.Concurrent;
using System.Windows.Forms;
using MS=global::CybeRen.Pilot.RemoteHelpSession;
using TC=global::CybeRen.Pilot.RemoteHelpAccessTiming299;
namespace CybeRen.Pilot.RemoteAccessStaging;
