using System.Diagnostics;
using System.Globalization;
using ServiceLib.Common;

namespace ServiceLib.Services;

/// <summary>
/// Timing marks for finding slow pages and UI stalls; on only when a test instance sets
/// TER_TEST_PERF=1.
/// </summary>
public static class GalvimexPerf
{
    private const int MaxMarks = 200;
    private static readonly Lock _lock = new();
    private static readonly Queue<(long At, string Text)> _marks = new();
    private static long _markCount;
    private static long _reportCount;

    public static bool Enabled { get; } = GalvimexTestHooks.Env("TER_TEST_PERF") == "1";

    /// <summary>Notes a moment; the latest marks are kept for the watchdog's stall lines.</summary>
    public static void Mark(string text)
    {
        lock (_lock)
        {
            _marks.Enqueue((Stopwatch.GetTimestamp(), text));
            if (_marks.Count > MaxMarks)
            {
                _marks.Dequeue();
            }
            _markCount++;
        }
    }

    public static string Fmt(double ms)
    {
        return ms.ToString("0.0", CultureInfo.InvariantCulture);
    }

    public static void Report(string name, double ms)
    {
        Interlocked.Increment(ref _reportCount);
        Logging.SaveLog($"TER perf: {name} {Fmt(ms)} ms");
    }

    /// <summary>The marks taken since a Stopwatch timestamp, oldest first.</summary>
    public static string MarksSince(long timestamp)
    {
        lock (_lock)
        {
            return string.Join(", ", _marks.Where(t => t.At >= timestamp).Select(t => t.Text));
        }
    }

    /// <summary>Counters at one moment, so two can be compared around a slow step.</summary>
    public readonly record struct Snapshot(long Marks, long Reports, int Gc0, int Gc1, int Gc2, long Allocated)
    {
        public static Snapshot Take()
        {
            return new Snapshot(Interlocked.Read(ref _markCount), Interlocked.Read(ref _reportCount),
                GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2), GC.GetTotalAllocatedBytes());
        }

        public string Diff(Snapshot before)
        {
            return $"marks +{Marks - before.Marks}, reports +{Reports - before.Reports}, " +
                $"gc {Gc0 - before.Gc0}/{Gc1 - before.Gc1}/{Gc2 - before.Gc2}, alloc +{Utils.HumanFy(Allocated - before.Allocated)}";
        }
    }
}
