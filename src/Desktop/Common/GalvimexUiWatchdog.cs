using System.Diagnostics;
using ServiceLib.Common;
using ServiceLib.Services;
using Avalonia.Threading;

namespace v2rayN.Desktop.Common;

/// <summary>
/// Samples the Avalonia UI thread every 50 ms with a throwaway Send-priority
/// callback and reports anything over 100 ms. Send is the most urgent
/// dispatcher queue, so this measures the primitive every click rides.
/// Each stall is logged with a perf snapshot diff and the recent marks.
/// </summary>
internal static class GalvimexUiWatchdog
{
	private static readonly TimeSpan Every = TimeSpan.FromMilliseconds(50);
	private const double ReportOverMs = 100;

	private static int _started;

	public static void StartOnce()
	{
		// Does nothing when perf is off; Exchange lets only the first caller start the thread.
		if (!GalvimexPerf.Enabled || Interlocked.Exchange(ref _started, 1) == 1)
		{
			return;
		}

		new Thread(Loop)
		{
			IsBackground = true,
			Name = "TER UI watchdog",
			Priority = ThreadPriority.AboveNormal, // this thread must not share the fate it reports
		}.Start();
		Logging.SaveLog($"TER perf: ui watchdog on (ping every {Every.TotalMilliseconds:0} ms, " +
			$"report > {ReportOverMs:0} ms)");
	}

	private static void Loop()
	{
		using var done = new ManualResetEventSlim(false);
		while (true)
		{
			Thread.Sleep(Every);
			// Cleared before each ping so only this round's callback can release the wait.
			done.Reset();
			var started = Stopwatch.GetTimestamp();
			var before = GalvimexPerf.Snapshot.Take();
			try
			{
				Dispatcher.UIThread.Post(() => done.Set(), DispatcherPriority.Send);
			}
			catch
			{
				return; // dispatcher gone: the app is exiting
			}

			if (done.Wait(TimeSpan.FromMilliseconds(ReportOverMs)))
			{
				continue; // healthy
			}

			// Blocked. Wait out the rest of the stall (bounded), then describe it.
			done.Wait(TimeSpan.FromSeconds(30));
			// Measured from before the post, so it includes the 100 ms already waited; a stall
			// that clears at 350 ms reports about 350.
			var ms = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
			var after = GalvimexPerf.Snapshot.Take();
			var note = after.Diff(before);
			// Frequency / 2 ticks is half a second, so marks from just before the ping are
			// included.
			var marks = GalvimexPerf.MarksSince(started - Stopwatch.Frequency / 2);
			Logging.SaveLog($"TER perf: ui-blocked {GalvimexPerf.Fmt(ms)} ms | {note} | marks: {marks}");
		}
	}
}
