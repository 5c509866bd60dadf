/*
 * Keeps a per-user record of the connection choice for each remote desktop target as empty marker
 * files in one folder. The file's existence is the whole record: a plain ".avd" file, or a sibling
 * with ".standard" appended. Key builds the file identity from the agent snapshot only when the
 * pairing is current and the host appears exactly once on the board. Mode reads the two files, and
 * the writers that create one file delete the other. Tests runs a self-check against a scratch
 * folder and writes a JSON result.
 */
using System.Security.Cryptography;
using System.Text;

namespace CybeRen.Pilot;

/// <summary>
/// The folder is not created up front: writers create it on demand, and readers treat a missing
/// folder as having no marks, because File.Exists just returns false.
/// </summary>
internal sealed class AvdMarking(string folder)
{
    /// <summary>
    /// Shared instance under the local application data folder, so marks are kept per Windows user
    /// and per machine.
    /// </summary>
    internal static AvdMarking Local { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BrameRixConnect",
        "AvdMarkings"));

    /// <summary>
    /// Record struct equality compares all three parts, so two keys built from the same server,
    /// tenant and host compare equal even if the host's display name changed.
    /// </summary>
    internal readonly record struct Mark(
        string Server,
        Guid Tenant,
        Guid Host);

    /// <summary>
    /// Returns null instead of throwing whenever the snapshot cannot prove which account and host
    /// the mark belongs to, so callers simply show or store nothing.
    /// </summary>
    internal static Mark? Key(
        AgentSnapshot? state,
        RemoteHost host)
    {
        var reg = state?.Registration;
        // A registration that exists but is flagged as removed gives no key, so marks from a
        // dropped pairing are not read.
        if (reg is null
            || state?.RegistrationRemoved != false)
            { return null; }
        var board = state.Board;
        // The board must belong to this registration (SelfId equals HostId), both ids must be 32
        // hex digits with no dashes, which rejects path text such as "../", and the host must
        // occur exactly once, so a missing or duplicated host yields null.
        if (board is null
            || board.SelfId != reg.HostId
            || !Guid.TryParseExact(reg.TenantId, "N", out var tenant)
            || tenant == Guid.Empty
            || !Guid.TryParseExact(host.Id, "N", out var id)
            || id == Guid.Empty
            || string.IsNullOrWhiteSpace(reg.Endpoint)
            || board.Hosts.Count(item => item.Id == host.Id) != 1)
            { return null; }
        // The endpoint is hashed to 64 uppercase hex characters, so the server part of the file
        // name holds no URL characters and separate servers never share a file.
        return new Mark(
            Convert.ToHexString(
                SHA256.HashData(
                    Encoding.UTF8.GetBytes(reg.Endpoint))),
            tenant,
            id);
    }

    /// <summary>
    /// Every part is hex, so the name cannot leave the folder; for example it has 64 + 1 + 32 + 1 +
    /// 32 characters followed by ".avd".
    /// </summary>
    private string FilePath(Mark mark) =>
        Path.Combine(
            folder,
            $"{mark.Server}-{mark.Tenant:N}-{mark.Host:N}.avd");

    internal bool Contains(Mark mark) =>
        File.Exists(FilePath(mark));

    /// <summary>
    /// ".standard" takes precedence: when it exists the result is Direct whatever the plain mark
    /// says; otherwise the plain mark selects Microsoft, and no file at all means Automatic.
    /// </summary>
    internal ConnectionMode Mode(Mark mark) =>
        UsesStandard(mark)
            ? ConnectionMode.Direct
            : Contains(mark)
                ? ConnectionMode.Microsoft
                : ConnectionMode.Automatic;

    internal void ResetChoice(Mark mark)
    {
        // File.Delete throws when the directory itself is missing, so that case returns early;
        // missing files in an existing folder are not an error.
        if (!Directory.Exists(folder)) { return; }
        File.Delete(FilePath(mark));
        File.Delete(FilePath(mark) + ".standard");
    }

    internal bool UsesStandard(Mark mark) =>
        File.Exists(FilePath(mark) + ".standard");

    internal void ResetToStandard(Mark mark)
    {
        Directory.CreateDirectory(folder);
        // OpenOrCreate creates an empty file or opens an existing one without truncating it, and
        // the stream is closed at once because only the file's existence is read.
        using (new FileStream(FilePath(mark) + ".standard",
            FileMode.OpenOrCreate,
            FileAccess.Write,
            FileShare.ReadWrite)) { }
        // Removing the plain mark afterwards leaves only the ".standard" file, so Mode reports
        // Direct.
        File.Delete(FilePath(mark));
    }

    internal void Set(Mark mark, bool enabled)
    {
        var path = FilePath(mark);
        if (enabled)
        {
            Directory.CreateDirectory(folder);
            using (new FileStream(path,
                FileMode.OpenOrCreate,
                FileAccess.Write,
                FileShare.ReadWrite)) { }
            // Enabling clears any ".standard" file, otherwise Mode would keep reporting Direct.
            File.Delete(path + ".standard");
        }
        else if (Directory.Exists(folder))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Throws with the case name on the first failing check, so count only ever holds the number of
    /// checks passed so far.
    /// </summary>
    private static void Check(
        bool passed,
        string name,
        ref int count)
    {
        if (!passed) { throw new IOException(name); }
        count++;
    }

    /// <summary>
    /// Each scenario copies one snapshot with a single changed field, so each check isolates one
    /// condition of Key or of the stored marks.
    /// </summary>
    internal static int Tests(string output)
    {
        var marking = new AvdMarking(Path.Combine(output, "markers"));
        var now = DateTimeOffset.UtcNow;
        var selfId = Guid.NewGuid().ToString("N");
        var tenantId = Guid.NewGuid().ToString("N");
        var host = new RemoteHost(
            Guid.NewGuid().ToString("N"),
            "Test AVD",
            "",
            now,
            [],
            "");
        var board = new Board(
            selfId,
            3,
            [host],
            []);
        var registration = new Registration(
            selfId,
            tenantId,
            "https://control-endpoint.example/test");
        var state = new AgentSnapshot(
            registration,
            board,
            [],
            "test",
            now,
            now.AddDays(1),
            "",
            true,
            null);
        var count = 0;
        var key = Key(state, host)
            ?? throw new IOException("Paired AVD missing key");
        Check(!marking.Contains(key), "Initially unmarked", ref count);
        marking.Set(key, true);
        // A second instance on the same folder shows that the mark is read back from disk rather
        // than held in memory.
        Check(new AvdMarking(
                Path.Combine(output, "markers")).Contains(key),
            "Persists after app reload",
            ref count);
        // The test expects this label for a target that carries only the plain mark.
        Check(
            AvdDetectionClient292.Label(
                state, host, marking) == "Zuordnung prüfen",
            "Unverified legacy mark requires validation",
            ref count);
        // Key ignores the display name, so renaming the host yields an equal key.
        var renamed = Key(state, host with { Name = "Renamed" });
        Check(renamed == key,
            "Survives rename",
            ref count);
        var other = state with
        {
            Registration = registration with
            {
                TenantId = Guid.NewGuid().ToString("N")
            }
        };
        Check(!marking.Contains(
                Key(other, host)!.Value),
            "Separate customer accounts",
            ref count);
        Check(AvdDetectionClient292.Label(
                other, host, marking) == "",
            "No badge in another account",
            ref count);
        var serverOther = state with
        {
            Registration = registration with
            {
                Endpoint = "https://example.invalid"
            }
        };
        Check(!marking.Contains(
                Key(serverOther, host)!.Value),
            "Separate servers",
            ref count);
        Check(Key(state with { RegistrationRemoved = true }, host) is null,
            "Removed pairing",
            ref count);
        Check(Key(state with
            {
                Board = board with
                {
                    Hosts = [host, host]
                }
            }, host) is null,
            "Duplicate target",
            ref count);
        Check(Key(state with
            {
                Board = board with { Hosts = [] }
            }, host) is null,
            "Removed target",
            ref count);
        Check(Key(state with
            {
                Board = board with { SelfId = host.Id }
            }, host) is null,
            "Stale account board",
            ref count);
        // "../" fails the 32-hex-digit parse, so a path-like id never reaches FilePath.
        Check(Key(state, host with { Id = "../" }) is null,
            "Malformed identity",
            ref count);
        marking.Set(key, false);
        Check(!marking.Contains(key),
            "Mark can be removed",
            ref count);
        Check(AvdDetectionClient292.Label(
                state, host, marking) == "",
            "Badge removed",
            ref count);
        // Reaching this point means every check passed, since Check throws on the first failure.
        File.WriteAllText(
            Path.Combine(output, "avd-marking.json"),
            Wire.Serialize(new
            {
                Passed = true,
                Count = count
            }));
        return 0;
    }
}
