/*
 * Describes one listed file or folder.
 */
using System.Threading.Channels;
namespace CybeRen.Pilot;
public sealed record StorageEntry(string Name,bool Directory,long Length,DateTimeOffset Modified,string ETag);
