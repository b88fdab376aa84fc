using System.Diagnostics;
using ReactiveUI.Primitives;
using ServiceLib.Events;
using ServiceLib.Manager;
using ServiceLib.Models;
using ServiceLib.Models.Dto;

namespace ServiceLib.Handler;

/// <summary>
/// While the core runs, reads its traffic totals over its control API once a second and publishes
/// AppEvents.DispatcherStatisticsRequested: the rates since the reading before, and today's totals.
/// </summary>
public static class StatisticsHandler
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);
    private static readonly Lock _lock = new();
    private static CancellationTokenSource? _run;
    private static DateTime _day = DateTime.Today;
    private static long _todayUp;
    private static long _todayDown;

    internal static void Start()
    {
        AppEvents.CoreStateChanged.AsObservable().Subscribe(item =>
        {
            lock (_lock)
            {
                _run?.Cancel();
                _run = item == null ? null : new CancellationTokenSource();
                if (_run != null)
                {
                    _ = RunAsync(_run.Token);
                }
                else
                {
                    // A stopped core relays nothing: the rates go back to zero.
                    AppEvents.DispatcherStatisticsRequested.Publish(new ServerSpeedItem { TodayUp = _todayUp, TodayDown = _todayDown });
                }
            }
        });
    }

    private static async Task RunAsync(CancellationToken ct)
    {
        // A core counts from its own start, which has just been.
        var last = new ClashConnections();
        var watch = Stopwatch.StartNew();
        using var timer = new PeriodicTimer(Interval);
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                var now = await ClashApiManager.Instance.GetClashConnectionsAsync();
                lock (_lock)
                {
                    // A reading after the core stopped or restarted belongs to no run of this loop.
                    if (now == null || ct.IsCancellationRequested)
                    {
                        continue;
                    }
                    Add(last, now, watch.Elapsed.TotalSeconds);
                    watch.Restart();
                }
                last = now;
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Adds what was relayed between two readings to today's totals and publishes the figures.</summary>
    private static void Add(ClashConnections before, ClashConnections now, double seconds)
    {
        if (_day != DateTime.Today)
        {
            _day = DateTime.Today;
            _todayUp = 0;
            _todayDown = 0;
        }
        var up = now.uploadTotal - before.uploadTotal;
        var down = now.downloadTotal - before.downloadTotal;
        _todayUp += up;
        _todayDown += down;
        AppEvents.DispatcherStatisticsRequested.Publish(new ServerSpeedItem
        {
            ProxyUp = (long)(up / seconds),
            ProxyDown = (long)(down / seconds),
            TodayUp = _todayUp,
            TodayDown = _todayDown,
        });
    }
}
