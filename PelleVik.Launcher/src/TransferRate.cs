namespace PelleVik.Launcher;

/// <summary>The launcher's download speed, measured from the bytes that
/// have arrived rather than reported by anyone: a running rate over the
/// last few seconds, turned into how long the rest will take.</summary>
public sealed class TransferRate(double window = 4)
{
    /// <summary>
    /// Each sample holds a time in seconds and the running total of bytes at that time.
    /// </summary>
    private readonly Queue<(double At, long Bytes)> samples = new();

    public double? BytesPerSecond { get; private set; }

    public void Add(double seconds, long bytes)
    {
        // Old samples drop out of the window, but at least two are kept so a stalled gap still has
        // a baseline.
        samples.Enqueue((seconds, bytes));
        while (samples.Count > 2 && seconds - samples.Peek().At > window) samples.Dequeue();
        var (at, sent) = samples.Peek();
        var elapsed = seconds - at;
        // Under half a second the rate is too noisy to report; a total that went backwards is
        // skipped until Reset.
        if (elapsed >= 0.5 && bytes >= sent) BytesPerSecond = (bytes - sent) / elapsed;
    }

    public void Reset()
    {
        samples.Clear();
        BytesPerSecond = null;
    }

    /// <summary>The subtitle under the screen's sentence: how fast, and how
    /// long at that speed. Null while there is no measurement yet (or none
    /// above zero), which the screen shows as nothing.</summary>
    public string? Describe(long done, long total)
    {
        if (BytesPerSecond is not double rate || rate <= 0) return null;
        // Example: 300 MB left at 2 MB/s is 150 s, shown as "3 min left"; 9000 s shows as "2.5 h
        // left".
        var left = Math.Max(0, total - done) / rate;
        var time = left < 60 ? "under a minute left"
            : left < 3600 ? $"{(int)Math.Ceiling(left / 60)} min left"
            : $"{left / 3600:0.#} h left";
        return Size((long)rate) + "/s · " + time;
    }

    /// <summary>
    /// Decimal units: 1,500,000 bytes is "1.5 MB", 999,999 bytes is "1000 KB".
    /// </summary>
    public static string Size(long bytes) =>
        bytes < 1_000_000 ? $"{bytes / 1e3:0} KB"
            : bytes < 1_000_000_000 ? $"{bytes / 1e6:0.0} MB" : $"{bytes / 1e9:0.0} GB";
}
