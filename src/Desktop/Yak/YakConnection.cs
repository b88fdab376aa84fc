/*
 * Connects and disconnects by publishing proxy change requests, and stamps the connection time in
 * shared saved settings. IsConnected reads the shared config on every access: it is true when the
 * system proxy type is ForcedChange or Pac, or when TUN is on. Connect requests ForcedChange and
 * saves the current time. Disconnect turns TUN off if it is on, requests ForcedClear and then
 * Unchanged, and saves 0. The tray menu built here keeps its toggle label in step with that state.
 */
using Avalonia.Controls;
using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Enums;
using ServiceLib.Events;
using ServiceLib.ViewModels;
using ServiceLib.Yak;

namespace v2rayN.Desktop.Yak;

/// <summary>
/// Одна кнопка VPN, включающая по сути системный прокси.
/// Никакого выбора ядра/маршрутизации — дефолт (системный прокси без TUN).
/// </summary>
public static class YakConnection
{
    /// <summary>
    /// Looked up on the AppManager singleton each time, so every check sees the current config
    /// object.
    /// </summary>
    private static ServiceLib.Models.Configs.Config Config => ServiceLib.Manager.AppManager.Instance.Config;

    /// <summary>Текущее состояние: системный прокси или TUN включён.</summary>
    public static bool IsConnected =>
        Config.SystemProxyItem.SysProxyType is ESysProxyType.ForcedChange or ESysProxyType.Pac
        || Config.TunModeItem.EnableTun;

    /// <summary>Подключить: дефолт = системный прокси.</summary>
    public static void Connect()
    {
        AppEvents.SysProxyChangeRequested.Publish(ESysProxyType.ForcedChange);
        // Unix epoch milliseconds in UTC, saved at once; Disconnect writes 0 in its place.
        YakSettings.Instance.ConnectedSince = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        YakSettings.Instance.Save();
    }

    /// <summary>Отключить: выключить TUN (если был), сбросить прокси.</summary>
    public static void Disconnect()
    {
        // TUN is switched off through the status bar view model only when it is enabled, so a
        // proxy-only session skips that step.
        if (Config.TunModeItem.EnableTun)
        {
            StatusBarViewModel.Instance.EnableTun = false;
        }
        AppEvents.SysProxyChangeRequested.Publish(ESysProxyType.ForcedClear);
        AppEvents.SysProxyChangeRequested.Publish(ESysProxyType.Unchanged);
        YakSettings.Instance.ConnectedSince = 0;
        YakSettings.Instance.Save();
    }

    public static void Toggle()
    {
        if (IsConnected)
        {
            Disconnect();
        }
        else
        {
            Connect();
        }
    }

    /// <summary>
    /// Меню трея: собственное.
    /// Состояние пересчитывается при каждом открытии.
    /// </summary>
    public static NativeMenu BuildTrayMenu(Action showWindow, Func<Task> exit)
    {
        var menu = new NativeMenu();

        var open = new NativeMenuItem("Открыть Yak VPN");
        open.Click += (_, _) => showWindow();

        var toggle = new NativeMenuItem(IsConnected ? "Отключить VPN" : "Подключить VPN");
        toggle.Click += (_, _) =>
        {
            Toggle();
            // The label is recomputed from IsConnected as it reads right after Toggle returns.
            toggle.Header = IsConnected ? "Отключить VPN" : "Подключить VPN";
        };

        var quit = new NativeMenuItem("Выход");
        quit.Click += async (_, _) => await exit();

        menu.Items.Add(open);
        menu.Items.Add(toggle);
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(quit);

        // Relabelling on open picks up state changed outside this menu. The subscription below
        // also relabels on every proxy change request, moved to the main thread first because the
        // header is UI state.
        menu.Opening += (_, _) => toggle.Header = IsConnected ? "Отключить VPN" : "Подключить VPN";
        // пересчёт после изменения прокси
        AppEvents.SysProxyChangeRequested.AsObservable().ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => toggle.Header = IsConnected ? "Отключить VPN" : "Подключить VPN");

        return menu;
    }
}
