/*
 * Changes the system proxy mode three ways: through the status bar command, through the selection
 * property, and by publishing SysProxyChangeRequested. After each change it checks the status bar
 * flags and the mode saved in the reloaded config.
 */
using ReactiveUI.Primitives;
using ServiceLib.Enums;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.ViewModels;

namespace ServiceLib.Tests;

public class SysProxyTests
{
    [Fact]
    public async Task ProxyRequestsChangeShowAndKeepTheState()
    {
        TestEnv.Fresh();
        var bar = StatusBarViewModel.Instance;

        await Applied(() => bar.SystemProxySetCmd.Execute().Subscribe(_ => { }));
        Assert.True(bar.BlSystemProxySet);
        Assert.Equal(ESysProxyType.ForcedChange, ConfigHandler.LoadConfig().SystemProxyItem.SysProxyType);

        // Assigning the enum's int value to SystemProxySelected is itself a request, which is
        // applied like the command.
        await Applied(() => bar.SystemProxySelected = (int)ESysProxyType.ForcedClear);
        Assert.True(bar.BlSystemProxyClear);
        Assert.Equal(ESysProxyType.ForcedClear, ConfigHandler.LoadConfig().SystemProxyItem.SysProxyType);

        await Applied(() => AppEvents.SysProxyChangeRequested.Publish(ESysProxyType.Unchanged));
        Assert.True(bar.BlSystemProxyNothing);
        // A request published from outside also moves the selection to the new mode.
        Assert.Equal((int)ESysProxyType.Unchanged, bar.SystemProxySelected);
        Assert.Equal(ESysProxyType.Unchanged, ConfigHandler.LoadConfig().SystemProxyItem.SysProxyType);
    }

    /// <summary>Runs the request and waits until the handler has applied and saved it.</summary>
    private static async Task Applied(Action request)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The subscription is made before request runs, so a SysProxyChanged event raised during
        // the request is not missed. The 20-second wait fails the test if no event comes.
        using var watch = AppEvents.SysProxyChanged.AsObservable().Subscribe(_ => done.TrySetResult());
        request();
        await done.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }
}
