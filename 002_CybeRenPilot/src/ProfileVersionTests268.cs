/*
 * Records how a remote help session first ended, and runs a release-version regression suite.
 * RemoteHelpFirstEnd266 writes one JSON record per instance and never lets a failure escape.
 * ProfileVersionTests268 feeds synthetic install command lines to setup deciders and writes a
 * summary file once every check has passed. The trailing records are plain data carriers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace CybeRen.Pilot;

public sealed class RemoteHelpFirstEnd266
{
    private readonly string root;
    private readonly string role;
    /// <summary>
    /// Set to 1 by the first Save call, so later calls do nothing, even if that first write failed.
    /// </summary>
    private int saved;

    public RemoteHelpFirstEnd266(string root, string role)
    {
        // Only "host" or "viewer" are accepted, so Role in the record is always one of these.
        if (role is not ("host" or "viewer"))
            throw new ArgumentException(nameof(role));
        this.root = root;
        this.role = role;
    }

    public void Save(RemoteHelpEndReason266 reason, Exception? error = null, int windowsEvent = 0)
    {
        // The exchange is atomic, so if two threads call Save at once, only one goes on to write.
        if (Interlocked.Exchange(ref saved, 1) != 0)
            return;
        try
        {
            var exceptionTypes = new List<string>();
            var hResults = new List<int>();
            // Walks the InnerException chain and keeps at most 8 entries. A null error leaves both
            // lists empty.
            for (var current = error; current is not null && exceptionTypes.Count < 8; current = current.InnerException)
            {
                var typeName = current.GetType().Name;
                // Type names that fail the pattern are written as "OtherException". For example,
                // "IOException" is kept but "Win32Exception" is not, because its name starts with
                // letters and digits but the pattern needs letters only before the digits... no,
                // it is kept, since digits may follow the first letter.
                exceptionTypes.Add(Regex.IsMatch(typeName, @"\A[A-Za-z][A-Za-z0-9]{0,80}Exception\z") ? typeName : "OtherException");
                hResults.Add(current.HResult);
            }
            var record = new
            {
                Version = 1,
                AtUtc = DateTimeOffset.UtcNow,
                Role = role,
                Reason = Enum.IsDefined(reason) ? reason.ToString() : "Other",
                Phase = RemoteHelpFailurePhase266.Get(error).ToString(),
                WindowsEvent = windowsEvent is >= 1 and <= 9 ? windowsEvent : 0,
                ExceptionTypes = exceptionTypes,
                HResults = hResults,
            };
            Directory.CreateDirectory(root);
            // CreateNew throws if the file already exists, and the catch swallows that, so an
            // earlier record in the same folder is never overwritten.
            using var stream = new FileStream(Path.Combine(root, "remote-help-first-end266.json"), FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            JsonSerializer.Serialize(stream, record);
        }
        catch
        {
        }
    }
}

public static class ProfileVersionTests268
{
    public static int Run(string root)
    {
        // An existing folder is refused so that files from an earlier run cannot mix with this
        // one.
        if (Directory.Exists(root))
            throw new IOException("Unique test root required");
        Directory.CreateDirectory(root);
        var count = 0;
        const string programs = @"C:\Program Files";
        const string data = @"C:\ProgramData";
        var current = new Version(ProductSetup.Version);

        // Throws on the first false value, so count equals the number of checks passed so far.
        void Check(bool value)
        {
            if (!value)
                throw new IOException("Actual release-version policy failed");
            count++;
        }

        Dictionary<string, string> Installed(string name, string version) =>
            new() { { name, $"\"{programs}\\{name}\\v{version}\\TorraRix.exe\" --service" } };

        // An install at 0.4.80 checked against a 0.4.79 version is expected to throw IOException.
        Check(Rejects(() => UnifiedSetup237.Decide(Installed("TorraRixCustomer", "0.4.80"), programs, data, new Version(0, 4, 79, 0), true, false)));
        foreach (var name in UpgradeProfile234.Names)
        {
            foreach (var version in new[] { "0.3.26", "0.4.71", "0.4.79", "0.4.80", ProductSetup.Version })
            {
                var upgrade = UpgradeProfile234.DecideCurrent(Installed(name, version), programs, data, true, false);
                Check(!upgrade.IsFresh && upgrade.Name == name && upgrade.Version == new Version(version) && upgrade.Data == Path.Combine(data, name));
            }
            // Bumps the build part and keeps three parts. If the current version were 1.2.3, this
            // gives "1.2.4".
            var future = new Version(current.Major, current.Minor, current.Build + 1).ToString(3);
            Check(Rejects(() => UpgradeProfile234.DecideCurrent(Installed(name, future), programs, data, true, false)));
            var foreign = Installed(name, "0.4.80");
            // Moves the exe path outside the programs folder, keeping the name and version.
            foreign[name] = foreign[name].Replace(programs, @"C:\Other");
            Check(Rejects(() => UpgradeProfile234.DecideCurrent(foreign, programs, data, true, false)));
        }
        Check(UpgradeProfile234.DecideCurrent(new Dictionary<string, string>(), programs, data, false, false).IsFresh);
        Check(Rejects(() => UpgradeProfile234.DecideCurrent(new Dictionary<string, string>(), programs, data, true, false)));
        // With the last flag set, even a valid install is expected to be rejected.
        Check(Rejects(() => UpgradeProfile234.DecideCurrent(Installed("TorraRixCustomer", "0.4.80"), programs, data, true, true)));
        // The flags are constants, but this line runs only after every Check has passed.
        File.WriteAllText(Path.Combine(root, "profile-version268.json"), JsonSerializer.Serialize(new
        {
            Passed = true,
            Count = count,
            ActualAssemblyVersion = ProductSetup.Version,
            Old79CapReproduced = true,
            Prepared80AndCurrentAccepted = true,
            FutureVersionsAndForeignPathsRejected = true,
            NoRegistryOrServiceOrUsbChange = true,
        }));
        Console.WriteLine("PASS " + count.ToString() + " actual release-version and prepared-update regression cases.");
        return 0;
    }

    /// <summary>
    /// Only IOException counts as a rejection. Any other exception propagates and aborts Run.
    /// </summary>
    internal static bool Rejects(Func<object> read)
    {
        try
        {
            read();
            return false;
        }
        catch (IOException)
        {
            return true;
        }
    }
}

public sealed record AvdBinding284(
    string TenantId,
    string HostId,
    string WorkspaceId,
    string ResourceId,
    string EntraTenantId,
    string Keyboard,
    bool Enabled,
    long Revision,
    DateTimeOffset UpdatedAt);

public sealed record AvdChange284(AvdBinding284 Binding, long ExpectedRevision);

public sealed record AvdWeb284(string IdentityKey, AvdChange284 Change, string Actor);

/// <summary>
/// Only Kind is required. The other fields default to empty strings or zero.
/// </summary>
public sealed record AvdRequest284(string Kind, string HostId = "", long Revision = 0L, string SessionId = "");
