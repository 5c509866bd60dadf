using System.Net.Security;
namespace CybeRen.Pilot;
