using System.Collections.Concurrent;
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.Azure.Relay;
using System.Security.Cryptography.X509Certificates;
namespace CybeRen.Pilot;
