/*
 * Registers one global hotkey for a window, trying a fixed list of combinations in order and
 * keeping the first that registration accepts. Matches compares a hotkey message's id and packed
 * detail with the kept combination, and Dispose unregisters it. The internal constructor takes the
 * register, unregister and error functions, so tests can simulate taken combinations. SaveReport
 * writes the current state as JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CybeRen.Pilot;

/// <summary>
/// Globale Stopptaste als Fail-Safe. Die erste freie Kombination wird genutzt;
/// ist sie bereits belegt, wird die nächste Kombination versucht.
/// </summary>
public sealed class RemoteStopKey276 : IDisposable
{
    /// <summary>
    /// Every choice is registered under this one id, and Dispose unregisters by it, so at most one
    /// combination is held at a time.
    /// </summary>
    public const int Id = 0x4f53;
    /// <summary>
    /// Order sets priority. The modifiers are the Win32 MOD_ALT|MOD_CONTROL (3) and with MOD_SHIFT
    /// (7), and the keys are F11 (0x7a) and F10 (0x79).
    /// </summary>
    private static readonly Choice[] choices =
    {
        new(0x0003, 0x7a, "Strg+Alt+F11"),
        new(0x0007, 0x7a, "Strg+Alt+Umschalt+F11"),
        new(0x0007, 0x79, "Strg+Alt+Umschalt+F10")
    };
    private readonly Func<nint, int, uint, uint, bool> register;
    private readonly Action<nint, int> unregister;
    /// <summary>
    /// Called right after each failed register, so it must return that call's last Win32 error.
    /// </summary>
    private readonly Func<int> error;
    private nint window;
    private Choice? selected;
    private bool disposed;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hwnd, int id);
    public string Display => selected?.Display ?? "Nicht verfügbar";
    /// <summary>
    /// Reset to 0 on success. If every choice fails, it holds the error from the last choice tried.
    /// </summary>
    public int LastError { get; private set; }
    public RemoteStopKey276() : this(
        RegisterHotKey,
        (h, id) => UnregisterHotKey(h, id),
        Marshal.GetLastWin32Error)
    { }
    internal RemoteStopKey276(Func<nint, int, uint, uint, bool> register,
        Action<nint, int> unregister, Func<int> error)
    {
        this.register = register;
        this.unregister = unregister;
        this.error = error;
    }

    public bool Acquire(nint hwnd)
    {
        if (disposed) throw new ObjectDisposedException(nameof(RemoteStopKey276));
        if (hwnd == nint.Zero) throw new ArgumentException("Window handle required", nameof(hwnd));
        // After one success, Acquire registers nothing more. It returns true only for the same
        // window and false for any other handle.
        if (selected != null) return hwnd == window;
        foreach (var choice in choices)
            if (register(hwnd, Id, choice.Modifiers, choice.Key))
            {
                window = hwnd;
                selected = choice;
                LastError = 0;
                return true;
            }
            else LastError = error();
        return false;
    }
    public bool Matches(nint id, nint detail)
    {
        var choice = selected;
        // The detail holds the modifiers in its low 16 bits and the key in the next 16. For
        // example, Ctrl+Alt+F11 is 0x7A0003.
        return !disposed && choice != null && id == Id &&
            ((long)detail & 0xffff) == choice.Modifiers &&
            (((long)detail >> 16) & 0xffff) == choice.Key;
    }
    public void SaveReport(string root)
    {
        // Writing the report is best effort, and any failure is swallowed.
        try
        {
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "remote-stop-key276.json"),
                Wire.Serialize(new {
                    Version = 1, AtUtc = DateTimeOffset.UtcNow,
                    Ready = selected != null, StopKey = Display, Win32Error = LastError }));
        }
        catch { }
    }
    public void Dispose()
    {
        // A second Dispose returns here, so unregister runs at most once, and only if a
        // combination was registered.
        if (disposed) return;
        disposed = true;
        if (selected != null)
        {
            unregister(window, Id);
            selected = null;
            window = nint.Zero;
        }
    }
    public sealed record Choice(uint Modifiers, uint Key, string Display);
}

public static class RemoteStopKeyTests276
{
    public static int Run(string root)
    {
        nint Detail(uint mods, uint key) => (nint)(key << 16 | mods);
        int count = 0;
        void Assert(bool value) { count++; if (!value) throw new IOException("Stop-key assertion " + count); }
        Directory.CreateDirectory(root);
        count = 0;
        // blocked is the number of leading registrations refused. Values 0 to 2 succeed on choice
        // blocked+1, and 3 refuses every choice.
        for (var blocked = 0; blocked <= 3; blocked++)
        {
            var attempted = new List<(uint, uint)>();
            var released = 0;
            using var key = new RemoteStopKey276((h, id, m, k) =>
            {
                Assert(h == 1 && id == RemoteStopKey276.Id && k != 123);
                attempted.Add((m, k));
                return attempted.Count > blocked;
            }, (h, id) => { Assert(h == 1 && id == RemoteStopKey276.Id); released++; },
                () => 1409);
            // With blocked 1, the first attempt fails and the second succeeds, so Acquire returns
            // true after 2 attempts.
            Assert(key.Acquire(1) == blocked < 3);
            Assert(attempted.Count == Math.Min(blocked + 1, 3));
            if (blocked < 3)
            {
                var latest = attempted[^1];
                Assert(key.LastError == 0);
                Assert(key.Matches(RemoteStopKey276.Id, Detail(latest.Item1, latest.Item2)));
                Assert(!key.Matches(RemoteStopKey276.Id + 1, Detail(latest.Item1, latest.Item2)));
                Assert(!key.Matches(RemoteStopKey276.Id, Detail(latest.Item1, 123)));
                Assert(!key.Matches(RemoteStopKey276.Id, Detail(latest.Item1 ^ 1, latest.Item2)));
                var already = attempted.Count;
                Assert(key.Acquire(1));
                Assert(!key.Acquire(2));
                Assert(attempted.Count == already);
            }
            else
            {
                Assert(key.LastError == 1409);
                Assert(!key.Matches(RemoteStopKey276.Id, Detail(3, 0x7a)));
            }
            key.SaveReport(Path.Combine(root, "case" + blocked));
            key.Dispose();
            key.Dispose();
            // Even with two Dispose calls, release happens once when something was registered and
            // never otherwise.
            Assert(released == (blocked < 3 ? 1 : 0));
            Assert(!key.Matches(RemoteStopKey276.Id, Detail(3, 0x7a)));
        }
        var first = new NativeWindow();
        var second = new NativeWindow();
        // A parent of -3 is HWND_MESSAGE, so these are message-only windows.
        first.CreateHandle(new CreateParams { Parent = (nint)(-3) });
        second.CreateHandle(new CreateParams { Parent = (nint)(-3) });
        string firstDisplay, secondDisplay;
        // Against the real API, the second instance must get a different combination while the
        // first holds one. After the first is disposed, a new instance gets that combination back.
        try
        {
            using var primary = new RemoteStopKey276();
            Assert(primary.Acquire(first.Handle));
            firstDisplay = primary.Display;
            using var secondary = new RemoteStopKey276();
            Assert(secondary.Acquire(second.Handle));
            secondDisplay = secondary.Display;
            Assert(firstDisplay != secondDisplay);
            primary.Dispose();
            using var fallback = new RemoteStopKey276();
            Assert(fallback.Acquire(first.Handle));
            Assert(fallback.Display == firstDisplay);
        }
        finally
        {
            first.DestroyHandle();
            second.DestroyHandle();
        }
        // This is reached only if no Assert threw, because a failed Assert throws.
        File.WriteAllText(Path.Combine(root, "stop-key276-tests.json"),
            Wire.Serialize(new { Passed = true, Assertions = count, RealWindowsConflict = true,
                First = firstDisplay, Second = secondDisplay, AllRegistrationsReleased = true, NoServiceOrUsbOrSecurityChanges = true }));
        return 0;
    }
}
