/*
 * Takes an inventory of present USB devices, ends older copies of the TorraRix window, and carries
 * a persistent control channel of length-prefixed frames, with a self-check for pairing recovery
 * at the end. The inventory opens a SetupAPI device set, reads each device's instance id and
 * registry properties, and destroys the set before it checks the result. The upgrade step inspects
 * every other TorraRix process in the caller's session and kills only those that Eligible accepts.
 * On the control channel, PersistentControlServer and PersistentControlClient both use
 * ControlFrames. A non-200 reply ends the server loop and also makes the client drop its stream,
 * so both sides treat that connection as finished.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Azure.Relay;
using Microsoft.Win32;
namespace CybeRen.Pilot;

/// <summary>
/// Builds the device list from the "USB" enumerator of SetupAPI; the set handle is always released
/// in the finally block, even when a device read throws.
/// </summary>
public static class WindowsUsbInventory
{
    private const uint Present = 2;
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern nint SetupDiGetClassDevsW(nint classGuid, string enumerator, nint parent, uint flags);
    [DllImport("setupapi.dll", SetLastError = true)] private static extern bool SetupDiEnumDeviceInfo(nint set, uint index, ref DeviceInfo info);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool SetupDiGetDeviceInstanceIdW(nint set, ref DeviceInfo info, StringBuilder value, uint length, out uint required);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool SetupDiGetDeviceRegistryPropertyW(nint set, ref DeviceInfo info, uint property, out uint type, byte[] value, uint length, out uint required);
    [DllImport("setupapi.dll")] private static extern bool SetupDiDestroyDeviceInfoList(nint set);
    /// <summary>
    /// Reads one registry property into a 4096-byte buffer. It returns "" when the call fails, when
    /// the value type is neither 1 nor 7, or when the reported size exceeds the buffer. Otherwise
    /// it decodes exactly `required` bytes as UTF-16 and strips only trailing NULs.
    /// </summary>
    private static string Property(nint set, ref DeviceInfo info, uint property)
    {
        var buffer = new byte[4096];
        if (!SetupDiGetDeviceRegistryPropertyW(set, ref info, property, out var type, buffer, (uint)buffer.Length, out var required) ||
            type is not (1 or 7) || required > buffer.Length) return "";
        return Encoding.Unicode.GetString(buffer, 0, (int)required).TrimEnd('\0');
    }
    public static List<DeviceReport> Read()
    {
        var devices = new List<DeviceReport>();
        var set = SetupDiGetClassDevsW(nint.Zero, "USB", nint.Zero, Present | 4);
        if (set == (nint)(-1)) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            // The loop has no condition: it ends only through the break on error 259, or through
            // an exception for any other enumeration error.
            for (uint i = 0;; i++)
            {
                // Size must be filled in before every enumeration call, so the struct is rebuilt
                // on each pass.
                var info = new DeviceInfo { Size = (uint)Marshal.SizeOf<DeviceInfo>() };
                if (!SetupDiEnumDeviceInfo(set, i, ref info))
                {
                    var error = Marshal.GetLastWin32Error();
                    if (error == 259) break;
                    throw new Win32Exception(error);
                }
                var value = new StringBuilder(2048);
                // A failed instance-id read aborts the whole inventory rather than skipping that
                // device.
                if (!SetupDiGetDeviceInstanceIdW(set, ref info, value, (uint)value.Capacity, out _)) throw new Win32Exception(Marshal.GetLastWin32Error());
                var path = value.ToString();
                // Example: "USB\VID_04B9&PID_0300\123" is kept, while an id containing "&MI_00" is
                // skipped, so each physical device is reported once.
                if (!path.StartsWith(@"USB\VID_", StringComparison.OrdinalIgnoreCase) || path.Contains("&MI_", StringComparison.OrdinalIgnoreCase)) continue;
                // The regex needs exactly four hex digits for each id. They are joined and
                // upper-cased, so "vid_04b9&pid_0300" becomes "04B9:0300".
                var match = Regex.Match(path, @"VID_([0-9A-F]{4})&PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
                if (!match.Success) continue;
                var name = Property(set, ref info, 12); // SPDRP_FRIENDLYNAME
                // Fallback chain for the display name: property 12, then property 0, then a fixed
                // label.
                if (name.Length == 0) name = Property(set, ref info, 0); // description
                if (name.Length == 0) name = "USB-Gerät";
                var klass = Property(set, ref info, 7);
                var driver = Property(set, ref info, 2);
                var service = Property(set, ref info, 4);
                // Property 2 containing USB\Class_08, or service USBSTOR or UASPStor, replaces
                // whatever class property 7 returned.
                if (driver.Contains(@"USB\Class_08", StringComparison.OrdinalIgnoreCase) || service is "USBSTOR" or "UASPStor") klass = "Massenspeicher";
                // The path is upper-cased before hashing, so instance ids that differ only in
                // letter case give the same hash input.
                var id = Wire.Hash(path.ToUpperInvariant());
                // The same hash fills both the first and the last positional field; the remaining
                // fields are fixed values.
                devices.Add(new(id, name, (match.Groups[1].Value + ":" + match.Groups[2].Value).ToUpperInvariant(), klass, "", true, false, false, false, id));
            }
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
        // The list is refused as a whole, never trimmed, if it has more than 128 entries or if two
        // entries share an Id.
        if (devices.Count > 128 || devices.GroupBy(d => d.Id).Any(g => g.Count() > 1)) throw new IOException("USB-Geräteliste nicht eindeutig.");
        return devices;
    }
    [StructLayout(LayoutKind.Sequential)] private struct DeviceInfo { public uint Size; public Guid ClassGuid; public uint DevInst; public nuint Reserved; }
}
public static class WindowUpgrade
{
    /// <summary>
    /// Access masks passed to OpenProcess and OpenProcessToken.
    /// </summary>
    private const uint QueryLimited = 0x1000, Token = 8;
    [DllImport("kernel32.dll")] private static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("ntdll.dll")] private static extern int NtQueryInformationProcess(nint process, int info, nint buffer, int size, out int needed);
    internal static bool Eligible(string path, string command, string sid, int session, string currentSid, int currentSession)
    {
        // Session 0 is never eligible, and both the SID and the session must equal the caller's.
        if (sid != currentSid || session == 0 || session != currentSession) return false;
        // The trailing separator stops a sibling folder whose name merely starts with the Bin path
        // from passing the prefix test.
        var product = Path.GetFullPath(ServicePaths.Bin) + Path.DirectorySeparatorChar;
        if (!path.StartsWith(product, StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(path).Equals("TorraRix.exe", StringComparison.OrdinalIgnoreCase)) return false;
        // Example: the remainder "v2.0.5\TorraRix.exe" splits into ["v2.0.5", "TorraRix.exe"]; any
        // deeper or shallower path gives a different count.
        var parts = path[product.Length..].Split(Path.DirectorySeparatorChar);
        // The path must be exactly Bin\v<version>\TorraRix.exe, and the version must be strictly
        // older than ProductSetup.Version. With 2.1.0 installed, v2.0.5 qualifies but v2.1.0 and
        // v2.2 do not.
        if (parts.Length != 2 || !parts[0].StartsWith('v') || !Version.TryParse(parts[0][1..], out var version) || version >= Version.Parse(ProductSetup.Version)) return false;
        // After trimming, the command line must be the path alone, either quoted or bare; any
        // extra argument makes the process ineligible.
        return command.Trim().Equals("\"" + path + "\"", StringComparison.OrdinalIgnoreCase) || command.Trim().Equals(path, StringComparison.OrdinalIgnoreCase);
    }
    public static void RetireOlderWindow()
    {
        using var current = Process.GetCurrentProcess();
        var currentSid = WindowsIdentity.GetCurrent().User!.Value;
        // Each Process object is disposed through the using block.
        foreach (var process in Process.GetProcessesByName("TorraRix"))
        using (process)
        {
            // The handles start at zero, so the finally block frees only what was actually
            // acquired; a `continue` inside the try still runs it.
            nint handle = nint.Zero, token = nint.Zero, buffer = nint.Zero;
            try
            {
                // The caller itself and processes in other sessions are skipped before any handle
                // is opened.
                if (process.Id == current.Id || process.SessionId != current.SessionId) continue;
                // Reading MainModule can throw Win32Exception for a protected process; the catch
                // below turns that into a skip.
                var path = process.MainModule?.FileName ?? "";
                handle = OpenProcess(QueryLimited, false, process.Id);
                if (handle == nint.Zero || !OpenProcessToken(handle, Token, out token)) continue;
                using var identity = new WindowsIdentity(token);
                // This first call passes no buffer and only learns the needed size. Its status is
                // ignored, and sizes outside 1..32768 skip the process.
                NtQueryInformationProcess(handle, 60, nint.Zero, 0, out var size);
                if (size <= 0 || size > 32768) continue;
                buffer = Marshal.AllocHGlobal(size);
                if (NtQueryInformationProcess(handle, 60, buffer, size, out _) != 0) continue;
                // The buffer starts with a counted UTF-16 string header; Length counts bytes,
                // hence the division by two.
                var raw = Marshal.PtrToStructure<Unicode>(buffer);
                // A Length larger than the allocation, or a null data pointer, is treated as
                // unreadable.
                if (raw.Length > size || raw.Buffer == nint.Zero) continue;
                var command = Marshal.PtrToStringUni(raw.Buffer, raw.Length / 2) ?? "";
                if (!Eligible(path, command, identity.User?.Value ?? "", process.SessionId, currentSid, current.SessionId)) continue;
                // Waits at most 4 seconds for the exit and does not check whether the process
                // actually ended.
                process.Kill(); process.WaitForExit(4000);
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or UnauthorizedAccessException) { }
            finally { if (buffer != nint.Zero) Marshal.FreeHGlobal(buffer); if (token != nint.Zero) Close(token); if (handle != nint.Zero) Close(handle); }
        }
    }
    private static void Close(nint handle) => CloseHandle(handle);
    /// <summary>
    /// Two 16-bit counts followed by a pointer; Length is measured in bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Unicode { public ushort Length, Maximum; public nint Buffer; }
}
public sealed record ControlReply(int Version, int Status, string Body);
/// <summary>
/// A frame is a 4-byte big-endian length followed by that many UTF-8 bytes.
/// </summary>
public static class ControlFrames
{
    public const int RequestLimit = 200_000, ReplyLimit = 1_000_000;
    /// <summary>
    /// The limit applies to encoded bytes, not characters, and empty text is rejected. Example:
    /// "hi" is written as 00 00 00 02 68 69.
    /// </summary>
    public static async Task Write(Stream stream, string text, int maximum, CancellationToken ct)
    {
        var body = Encoding.UTF8.GetBytes(text);
        if (body.Length < 1 || body.Length > maximum) throw new IOException("Steuernachricht zu groß.");
        var header = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(header, body.Length);
        await stream.WriteAsync(header, ct); await stream.WriteAsync(body, ct); await stream.FlushAsync(ct);
    }
    /// <summary>
    /// The length is checked before allocating, so a header can never cause a buffer above
    /// `maximum`; a header with its top bit set reads as negative and is rejected.
    /// </summary>
    public static async Task<string> Read(Stream stream, int maximum, CancellationToken ct)
    {
        var header = new byte[4]; await stream.ReadExactlyAsync(header, ct);
        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        if (length < 1 || length > maximum) throw new IOException("Ungültiger Steuerrahmen.");
        var body = new byte[length]; await stream.ReadExactlyAsync(body, ct);
        // Strict decoding throws on invalid UTF-8 instead of substituting characters.
        return new UTF8Encoding(false, true).GetString(body);
    }
}
public static class PersistentControlServer
{
    public static async Task Run(Stream stream, SignedRequest first, Func<SignedRequest, object> handle, CancellationToken stop)
    {
        // The first request's HostId must be a 32-hex-digit GUID; it pins the host for the rest of
        // the connection.
        if (first is null || !Guid.TryParseExact(first.HostId, "N", out _)) throw new IOException("Gerätekennung fehlt.");
        var host = first.HostId; var next = first;
        while (!stop.IsCancellationRequested)
        {
            // A reply is always produced: 200 with the handler result, 401 for ApiError codes
            // auth, replay or removed, 400 for other ApiErrors, and 503 for any other exception.
            ControlReply reply;
            try
            {
                // A later request with another HostId, a null request, or action "data" is
                // answered with 401, which ends the session.
                if (next is null || next.HostId != host || next.Action == "data") throw new ApiError("auth", "Gerätewechsel auf dem Steuerkanal abgewiesen.");
                reply = new(1, 200, Wire.Serialize(handle(next)));
            }
            catch (ApiError ex) { reply = new(1, ex.Code is "auth" or "replay" or "removed" ? 401 : 400, Wire.Serialize(new { Error = ex.Message, Code = ex.Code })); }
            catch { reply = new(1, 503, Wire.Serialize(new { Error = "Verwaltung momentan nicht verfügbar.", Code = "unavailable" })); }
            using var write = CancellationTokenSource.CreateLinkedTokenSource(stop); write.CancelAfter(TimeSpan.FromSeconds(20));
            await ControlFrames.Write(stream, Wire.Serialize(reply), ControlFrames.ReplyLimit, write.Token);
            // After any non-200 reply the server stops; the stream itself is not closed here.
            if (reply.Status != 200) return;
            // The client gets 45 seconds to send its next request; when that time runs out, the
            // read is cancelled and the exception leaves Run.
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(stop); idle.CancelAfter(TimeSpan.FromSeconds(45));
            next = Wire.Parse<SignedRequest>(await ControlFrames.Read(stream, ControlFrames.RequestLimit, idle.Token));
        }
    }
}
/// <summary>
/// Keeps one lazily opened stream for repeated exchanges, and reconnects only after that stream has
/// been dropped.
/// </summary>
public sealed class PersistentControlClient : IDisposable
{
    private readonly Func<CancellationToken, Task<Stream>> connect;
    /// <summary>
    /// Frames on one stream cannot interleave, so exchanges run one at a time.
    /// </summary>
    private readonly SemaphoreSlim serial = new(1);
    private readonly CancellationTokenSource stop = new();
    private Stream? stream;
    private volatile bool disposed;
    public PersistentControlClient(Func<CancellationToken, Task<Stream>> connect) => this.connect = connect;
    public async Task<ControlReply> Exchange(SignedRequest request, CancellationToken ct)
    {
        await serial.WaitAsync(ct);
        // Any failure, including the timeout, drops the stream before rethrowing, so a half-read
        // frame is never reused.
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // One 20-second budget covers connect, write and read; Dispose cancels it through
            // `stop`.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, stop.Token); deadline.CancelAfter(TimeSpan.FromSeconds(20));
            stream ??= await connect(deadline.Token);
            // Dispose does not take the semaphore and may run while connect is awaited, so the
            // flag is checked again.
            ObjectDisposedException.ThrowIf(disposed, this);
            await ControlFrames.Write(stream, Wire.Serialize(request), ControlFrames.RequestLimit, deadline.Token);
            var reply = Wire.Parse<ControlReply>(await ControlFrames.Read(stream, ControlFrames.ReplyLimit, deadline.Token));
            // Accepts only version 1, the four statuses the server can send, and a non-null body.
            if (reply.Version != 1 || reply.Status is not (200 or 400 or 401 or 503) || reply.Body is null) throw new IOException("Unbekannte Steuerantwort.");
            // The server stops after a non-200 reply, so the client drops the stream and the next
            // call reconnects.
            if (reply.Status != 200) Close();
            return reply;
        }
        catch { Close(); throw; }
        finally { serial.Release(); }
    }
    /// <summary>
    /// Interlocked.Exchange makes sure only one caller disposes a given stream when Close and
    /// Dispose race; dispose errors are ignored.
    /// </summary>
    private void Close() { try { Interlocked.Exchange(ref stream, null)?.Dispose(); } catch { } }
    public void Dispose() { disposed = true; stop.Cancel(); Close(); }
}
public static class PairingRecoveryTests
{
    public static int Run()
    {
        var count = 0;
        // Counts passing checks and throws, carrying the case name, on the first failing one.
        void Check(bool valid, string name) { if (!valid) throw new Exception(name); count++; Console.WriteLine("PASS pairing recovery: " + name); }
        var id = Guid.NewGuid().ToString("N");
        var record = new ImportRecord(id, "2-4", "04B9:0300", 41001, 2, "Detached");
        // Any failed check or unexpected exception is printed and turns into exit code 1.
        try
        {
            PairingRecovery.Validate(id, record);
            PairingRecovery.RequireAbsent(record, []);
            Check(true, "completed recovery record alone does not block new pairing");
            PairingRecovery.RequireAbsent(record with { Phase = "Pending", Port = 0 }, []);
            Check(true, "successful empty enumeration resolves an interrupted pending import without detaching anything");
            // A port block naming the record's device, endpoint port 41001 and bus id 2-4.
            var own = new PortRecord(2, "Port 02: device in use at high-speed\n SafeNet (04b9:0300)\n -> usbip://127.0.0.1:41001/2-4\n");
            Check(Throws(() => PairingRecovery.RequireAbsent(record, [own])), "active own import remains protected even if stale metadata says Detached");
            Check(Throws(() => PairingRecovery.RequireAbsent(record, [own with { Number = 3 }])), "renumbered own import remains protected");
            Check(Throws(() => PairingRecovery.RequireAbsent(record, [own with { Block = "Port 02: device in use at high-speed\n Foreign (04b9:0300)\n -> usbip://127.0.0.1:3240/2-4\n" }])), "reused foreign port never detached or silently adopted");
            Check(Throws(() => PairingRecovery.RequireAbsent(record with { Port = 0 }, [own with { Number = 4 }])), "ambiguous pending import stays protected");
            Check(Throws(() => PairingRecovery.Validate(id, record with { LeaseId = Guid.NewGuid().ToString("N") })), "mismatched archive identity refused");
            Check(Throws(() => PairingRecovery.Validate(id, record with { Phase = "unknown" })), "unknown recovery phase refused");
            // Each run writes to a fresh folder under outputs that is not deleted afterwards.
            var root = Path.Combine(Environment.CurrentDirectory, "outputs", "pairing-recovery-fixture-" + Guid.NewGuid().ToString("N"));
            var files = new PrivateFiles(root);
            var name = "import-" + id;
            files.Save(name, record);
            var reads = 0;
            Func<CancellationToken, Task<string>> query = _ => { reads++; return Task.FromResult(""); };
            // `reads` stays 0 only if an unconfirmed reset never calls the query.
            Check(Throws(() => PairingRecovery.PrepareReset(files, false, [], false, query).GetAwaiter().GetResult()) && reads == 0 && files.Exists(name), "unconfirmed removal cannot touch recovery data");
            Check(Throws(() => PairingRecovery.PrepareReset(files, true, [], false, _ => Task.FromException<string>(new IOException("driver failed"))).GetAwaiter().GetResult()) && files.Exists(name), "failed native query preserves original recovery data");
            Check(Throws(() => PairingRecovery.PrepareReset(files, true, [], false, _ => Task.FromResult("unrecognized")).GetAwaiter().GetResult()) && files.Exists(name), "unknown native output does not prove absence");
            Check(Throws(() => PairingRecovery.PrepareReset(files, true, [Guid.NewGuid().ToString("N")], false, _ => Task.FromResult("")).GetAwaiter().GetResult()) && files.Exists(name), "unproven source stream is never canceled");
            // With the reset confirmed and the record's id listed, empty query output lets the
            // record be archived and removed.
            var before = PairingRecovery.PrepareReset(files, true, [id], false, _ => Task.FromResult("")).GetAwaiter().GetResult();
            Check(before.SequenceEqual([id]) && !files.Exists(name), "positively absent target stream may be retired without a kernel detach");
            var archives = Directory.GetFiles(root, "retired-import-*.dpapi");
            Check(archives.Length == 1 && files.Read<RetiredImport>(Path.GetFileNameWithoutExtension(archives[0])).Original == record, "original recovery information preserved in protected archive");
            // The query throws a plain Exception, which would fail the run, so this passes only if
            // no query is made once no record remains.
            var secondUse = PairingRecovery.PrepareReset(files, true, [], false, _ => throw new Exception("unnecessary native query")).GetAwaiter().GetResult();
            Check(secondUse.Count == 0, "repeated pairing reset has no stale-file barrier");
            Console.WriteLine($"PASS {count} permanent pairing-recovery cases; no real USB or service changes.");
            return 0;
        }
        catch (Exception ex) { Console.Error.WriteLine(ex); return 1; }
    }
    /// <summary>
    /// Only IOException counts as the expected refusal; any other exception propagates and fails
    /// the run.
    /// </summary>
    internal static bool Throws(Action work) { try { work(); return false; } catch (IOException) { return true; } }
}
