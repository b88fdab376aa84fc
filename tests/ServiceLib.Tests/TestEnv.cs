using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Concurrency;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServiceLib.Tests;

/// <summary>Gives each test an empty config folder and reloads the shared state from it.</summary>
public static class TestEnv
{
    private static bool _started;

    public static void Fresh()
    {
        // No UI thread here: what the views would see on it happens at once.
        RxSchedulers.MainThreadScheduler = Sequencer.Immediate;
        if (_started)
        {
            // Off the test's context: a continuation posted to it would wait for this very thread.
            Task.Run(Settle).GetAwaiter().GetResult();
        }
        // A file the stopped core or a save still holds may linger a moment.
        for (var i = 0; ; i++)
        {
            try
            {
                Directory.Delete(Utils.GetConfigPath(), true);
                break;
            }
            catch (IOException) when (i < 20)
            {
                Thread.Sleep(50);
            }
        }
        AppManager.Instance.InitApp();
        _started = true;
    }

    /// <summary>
    /// Lets what the test before left running end before its folder goes: a system proxy change (its
    /// save would bring the old config back), a core (re)start and the saves still queued.
    /// </summary>
    private static async Task Settle()
    {
        // Proxy requests are applied in order, so once a no-op one is answered the earlier ones are done.
        var applied = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using (AppEvents.SysProxyChanged.AsObservable().Subscribe(t =>
        {
            if (t == ESysProxyType.Unchanged)
            {
                applied.TrySetResult();
            }
        }))
        {
            AppEvents.SysProxyChangeRequested.Publish(ESysProxyType.Unchanged);
            await applied.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }
        // Core loads wait in line too; this stop comes after them.
        await CoreManager.Instance.CoreStop();
        // And so do saves.
        await ConfigHandler.SaveConfig(AppManager.Instance.Config);
    }

    /// <summary>A free port for Config.InItem.LocalPort, its control API port free too.</summary>
    public static int FreeLocalPort()
    {
        return EnvironmentCheckService.FreeLocalPort();
    }
}
