/*
 * Meters image bytes with a token bucket that starts full at BurstBytes and refills at one of two
 * allowed rates per elapsed millisecond. The bucket never holds more than BurstBytes. TryCharge
 * does the accounting against caller-supplied times, which must not go backwards. Wait and
 * WaitWhileWanted drive it with Environment.TickCount64, and RefundUnsent returns tokens for bytes
 * that were charged but not sent.
 */
namespace CybeRen.Pilot;

/// <summary>
///     Byte-rate token budget for image-bearing screencast presentations. Small and explicit so the remote-help tests
///     can replay controlled frame timings and byte counts without a display loop.
/// </summary>
public sealed class RemoteHelpImageBudget
{
    public const int BytesPerSecond = 32768;
    public const int BurstBytes = 262144;
    public const int InteractiveBytesPerSecond = 262144;

    readonly int rate;
    /// <summary>
    /// Kept as a double so that fractional bytes per millisecond of refill are not lost.
    /// </summary>
    double tokens;
    long last;

    public RemoteHelpImageBudget(long now, int bytesPerSecond = BytesPerSecond)
    {
        if (bytesPerSecond != BytesPerSecond && bytesPerSecond != InteractiveBytesPerSecond)
            throw new ArgumentOutOfRangeException(nameof(bytesPerSecond));
        rate = bytesPerSecond;
        tokens = BurstBytes;
        last = now;
    }

    public static int Negotiate(int offered)
    {
        // An offer of 0 selects the default rate, and apart from that only the interactive rate is
        // accepted.
        return offered switch
        {
            0 => BytesPerSecond,
            InteractiveBytesPerSecond => InteractiveBytesPerSecond,
            _ => throw new IOException("Bildrate der Gegenstelle ungültig.")
        };
    }

    public static bool CurrentView(bool viewing, long captured, long current)
    {
        return viewing && captured == current;
    }

    /// <summary>Charges the bytes at the given millisecond time; returns 0 on success or the wait in milliseconds.</summary>
    public int TryCharge(int bytes, long time)
    {
        if (bytes < 1 || bytes > BurstBytes)
            throw new IOException("Bildnachricht überschreitet Datenrahmen.");
        if (time < last)
            throw new IOException("Ungültige Messzeit.");
        // At 32768 bytes per second, 125 ms adds 4096 tokens, capped at BurstBytes.
        tokens = Math.Min(BurstBytes, tokens + (time - last) * (rate / 1000d));
        last = time;
        if (tokens >= bytes)
        {
            tokens -= bytes;
            return 0;
        }
        // A refused charge deducts nothing, and the wait is rounded up so that charging again that
        // many ms later succeeds. For example, a 1000-byte deficit at 32768 bytes per second gives
        // ceil(30.52) = 31 ms.
        return (int)Math.Ceiling((bytes - tokens) * 1000d / rate);
    }

    public async Task Wait(int bytes, CancellationToken cancellation)
    {
        int wait;
        while ((wait = TryCharge(bytes, Environment.TickCount64)) > 0)
            await Task.Delay(Math.Min(wait, 1000), cancellation);
    }

    public async Task<bool> WaitWhileWanted(int bytes, Func<bool> wanted, CancellationToken cancellation)
    {
        while (wanted())
        {
            cancellation.ThrowIfCancellationRequested();
            var wait = TryCharge(bytes, Environment.TickCount64);
            if (wait == 0)
                return true;
            // Short sleeps let a frame that stops being wanted give up within about 100 ms,
            // returning false without charging.
            await Task.Delay(Math.Min(wait, 100), cancellation);
        }
        return false;
    }

    public void RefundUnsent(int bytes)
    {
        if (bytes < 1 || bytes > BurstBytes)
            throw new IOException("Ungültiges ungesendetes Bildbudget.");
        tokens = Math.Min(BurstBytes, tokens + bytes);
    }
}
