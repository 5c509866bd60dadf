using System.Security.Cryptography;
using Microsoft.Azure.Relay;
using MS=global::CybeRen.Pilot.RemoteHelpSession;
using TC=global::CybeRen.Pilot.RemoteHelpAccessTiming299;
namespace CybeRen.Pilot.RemoteAccessStaging;
