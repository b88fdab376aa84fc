/*
 * Builds the settings page as a scrollable stack of cards that Refresh throws away and rebuilds
 * from the shared Config held by AppManager. The constructor fetches that Config and calls Refresh
 * once, and every control reads its starting state from Config at that moment. A theme choice goes
 * through SetThemeAsync: it stores the mode, applies it to the running Application, saves, then
 * calls Refresh so the picker's highlight moves. The update check is guarded by a busy flag and
 * reuses a release already set in UpdateAvailable before checking again. The About window is
 * created anew on each call and shown modally over the window that hosts this control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Resx;
using ServiceLib.ViewModels;
using ServiceLib.Yak;
using v2rayN.Desktop.Common;

namespace v2rayN.Desktop.Yak;

// Yak VPN settings screen: theme picker, autostart, server list refresh, account,
// support, updates, about, advanced mode and exit. Servers, routing, logs and core
// are reached through the advanced mode jump into the classic v2rayN UI.
public class YakSettingsTab : UserControl
{
    /// <summary>
    /// Refresh clears and refills this panel, so anything added to it outside Refresh is lost the
    /// next time Refresh runs.
    /// </summary>
    private readonly StackPanel _stack;
    /// <summary>
    /// The same Config instance is used across the app, so changes made here affect the whole app
    /// and are persisted with ConfigHandler.SaveConfig.
    /// </summary>
    private readonly Config _config;
    /// <summary>
    /// True while CheckUpdateAsync runs, so repeated clicks during a check return at once instead
    /// of opening a second dialog.
    /// </summary>
    private bool _checking;

    // Raised when the user asks for the full advanced mode.
    public event Action? AdvancedRequested;

    // A release already known to be pending; used instead of a new check.
    public YakUpdate.Release? UpdateAvailable { get; set; }

    public YakSettingsTab()
    {
        _stack = new StackPanel { Margin = new Thickness(16), Spacing = 12, MaxWidth = 560 };
        _config = AppManager.Instance.Config;
        Content = new ScrollViewer { Content = _stack, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        Refresh();
    }

    /// <summary>
    /// This is null until the control is placed inside a Window, and in that case the update and
    /// About actions do nothing.
    /// </summary>
    private Window? Owner => TopLevel.GetTopLevel(this) as Window;

    public void Refresh()
    {
        // Clearing first means calling Refresh again gives one copy of each card rather than
        // duplicates.
        _stack.Children.Clear();
        var title = YakUi.Title("Настройки");
        title.Margin = new Thickness(4, 4, 0, 0);
        _stack.Children.Add(title);

        // ── Appearance: dark / light / system ──
        _stack.Children.Add(ThemeCard());

        // ── General ──
        var autorun = new ToggleSwitch { IsChecked = _config.GuiItem.AutoRun, OnContent = "", OffContent = "", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        // The row's action sets IsChecked too, so both the switch and the row reach this handler.
        // The steps run in order (store flag, update autostart task, save), and if UpdateTask
        // throws, the save is never reached.
        autorun.IsCheckedChanged += async (_, _) =>
        {
            _config.GuiItem.AutoRun = autorun.IsChecked ?? false;
            await AutoStartupHandler.UpdateTask(_config);
            await ConfigHandler.SaveConfig(_config);
        };
        // The switch's own click stops here, so the row's button does not flip it back.
        autorun.Click += (_, e) => e.Handled = true;
        _stack.Children.Add(YakUi.Group(
            YakUi.SettingsRow("power", "Запускать при входе в систему", "Yak VPN будет ждать в трее", () => autorun.IsChecked = !(autorun.IsChecked ?? false), trailing: autorun),
            YakUi.SettingsRow("refresh", "Обновить список серверов", "Обновляется и сам, раз в 12 часов", () =>
            {
                // This only publishes the request and shows a toast right away, without waiting
                // for the refresh to finish.
                StatusBarViewModel.Instance.SubscriptionsUpdateRequested.Publish(false);
                YakUi.Toast("Список серверов обновляется…");
            })));

        // ── Account ──
        _stack.Children.Add(YakUi.Group(
            YakUi.SettingsRow("user", "Почта и аккаунт", "Сменить почту или удалить аккаунт — в личном кабинете", () => ProcUtils.ProcessStart("https://app.service.example/?lang=ru")),
            YakUi.SettingsRow("support", "Поддержка", "Ответим в Telegram: @examplesupport", () => ProcUtils.ProcessStart("https://t.me/examplesupport")),
            YakUi.SettingsRow("download", "Проверить обновления", "Версия " + YakSettings.AppVersion, async () => await CheckUpdateAsync()),
            YakUi.SettingsRow("info", "О приложении", null, async () => await AboutAsync())));

        // ── Advanced ──
        _stack.Children.Add(YakUi.Group(
            YakUi.SettingsRow("wrench", "Для опытных пользователей", "Подписки вручную, маршрутизация, журнал, ядро — полный режим v2rayN", () => AdvancedRequested?.Invoke())));

        _stack.Children.Add(YakUi.Group(
            YakUi.SettingsRow("logout", "Выйти из Yak VPN", "Крестик окна сворачивает в трей; так программа закрывается полностью", async () =>
            {
                // The exit work is awaited before Shutdown so that it finishes before the app is
                // told to stop.
                await AppManager.Instance.AppExitAsync(false);
                AppManager.Instance.Shutdown(true);
            })));
    }

    // The 3-way theme picker (dark / light / system) on a card.
    private Control ThemeCard()
    {
        var card = new StackPanel();
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        head.Children.Add(YakUi.IconTile("moon", 38));
        var headText = YakUi.Text("Тема", 16, FontWeight.SemiBold, "YakCreamBrush", true);
        headText.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(headText);
        card.Children.Add(head);

        // Any stored value other than "Dark" or "Light", null included, is treated as the system
        // option.
        var current = _config.UiItem.CurrentTheme;
        (string Mode, string Label)[] modes =
        [
            ("Dark", "Тёмная"),
            ("Light", "Светлая"),
            ("FollowSystem", "Системная"),
        ];
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*") };
        for (var i = 0; i < modes.Length; i++)
        {
            var (mode, label) = modes[i];
            // For example, current "Light" highlights only Light, and current null or "Custom"
            // matches neither Dark nor Light, so only FollowSystem is highlighted.
            var active = current == mode || (mode == "FollowSystem" && current is not "Dark" and not "Light");
            var swatch = new Border { Height = 36, CornerRadius = new CornerRadius(18), Child = YakUi.Dyn(new TextBlock { Text = label, FontSize = 14, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, TextBlock.ForegroundProperty, active ? "YakOnAmberBrush" : "YakCreamBrush") };
            // Only the active swatch gets the amber background; the others leave the brown segment
            // behind them visible.
            if (active) YakUi.Dyn(swatch, Border.BackgroundProperty, "YakAmberBrush");
            // mode is a fresh local on each pass of the loop, so each button passes its own mode
            // and not the last one.
            var btn = YakUi.Clickable(swatch, async () => await SetThemeAsync(mode));
            // Places the button in column i of the three equal star columns, in the same order as
            // the modes array.
            Grid.SetColumn(btn, i);
            grid.Children.Add(btn);
        }

        var segment = new Border { CornerRadius = new CornerRadius(22), Padding = new Thickness(4), Margin = new Thickness(0, 12, 0, 0), Child = grid };
        card.Children.Add(YakUi.Dyn(segment, Border.BackgroundProperty, "YakBrownBrush"));
        return YakUi.Card(card);
    }

    private async Task SetThemeAsync(string mode)
    {
        _config.UiItem.CurrentTheme = mode;
        ApplyTheme(mode);
        await ConfigHandler.SaveConfig(_config);
        // Rebuilding the whole page is how the picker's highlight follows the new mode.
        Refresh();
    }

    /// <summary>
    /// Static, so it can be called without an instance of the tab. It does nothing when there is no
    /// current Application.
    /// </summary>
    public static void ApplyTheme(string mode)
    {
        if (Avalonia.Application.Current is { } app)
        {
            // "Light" maps to Light, "FollowSystem" maps to Default (follow the OS), and every
            // other value, null included, maps to Dark.
            app.RequestedThemeVariant = mode switch
            {
                "Light" => Avalonia.Styling.ThemeVariant.Light,
                "FollowSystem" => Avalonia.Styling.ThemeVariant.Default,
                _ => Avalonia.Styling.ThemeVariant.Dark,
            };
        }
    }

    private async Task CheckUpdateAsync()
    {
        if (_checking || Owner is not { } owner)
        {
            return;
        }
        _checking = true;
        try
        {
            // A known pending release skips the new check; a null result means the installed
            // version is the latest.
            var release = UpdateAvailable ?? await YakUpdate.CheckAsync();
            if (release is not null)
            {
                // The release URL is opened only when AskAsync returns true.
                if (await YakDialog.AskAsync(owner, $"Вышла новая версия Yak VPN — {release.Version}.\n\nСкачать обновление сейчас?", "Доступно обновление", "Скачать", "Позже"))
                {
                    ProcUtils.ProcessStart(release.Url);
                }
            }
            else
            {
                await YakDialog.InfoAsync(owner, $"У вас последняя версия Yak VPN — {YakSettings.AppVersion}.", "Обновлений нет");
            }
        }
        finally
        {
            // Resetting the flag in finally keeps the check usable again even if the check or a
            // dialog throws.
            _checking = false;
        }
    }

    private async Task AboutAsync()
    {
        if (Owner is not { } owner)
        {
            return;
        }
        // The width is fixed at 400, and the height grows to fit the content because of
        // SizeToContent.Height.
        var win = new Window
        {
            Width = 400,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            CanResize = false,
            Title = "О приложении",
        };
        win.Classes.Add("yak");
        var lockup = new YakLockup { Height = 30, HorizontalAlignment = HorizontalAlignment.Left };
        YakUi.Dyn(lockup, YakLockup.TextBrushProperty, "YakCreamBrush");
        YakUi.Dyn(lockup, YakLockup.AccentBrushProperty, "YakAmberBrush");
        var stack = new StackPanel { Margin = new Thickness(22), Spacing = 10 };
        stack.Children.Add(lockup);
        stack.Children.Add(YakUi.Muted($"Версия {YakSettings.AppVersion} · на основе v2rayN {Utils.GetVersionInfo()}", 13));
        var info = new StackPanel();
        info.Children.Add(YakUi.Muted("ID устройства (HWID) — тот же, что в списке устройств подписки", 12));
        info.Children.Add(YakUi.Text(YakIdentity.Hwid, 14, FontWeight.Normal, "YakCreamBrush", true, YakUi.Mono));
        // Shows "Linux" on Linux and "Windows" on every other OS.
        info.Children.Add(YakUi.Muted($"{(OperatingSystem.IsLinux() ? "Linux" : "Windows")} {Environment.OSVersion.Version} · {Environment.MachineName}", 11));
        var tile = YakUi.Tile(info);
        tile.Margin = new Thickness(0, 6, 0, 0);
        stack.Children.Add(tile);
        stack.Children.Add(YakUi.Ghost("Копировать ID", "copy", async () =>
        {
            // The clipboard is reached through the About window itself, which is the active top
            // level while it is open.
            await AvaUtils.SetClipboardData(win, YakIdentity.Hwid);
            YakUi.Toast("Скопировано");
        }));
        var links = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var privacy = new Button { Content = "Политика конфиденциальности", FontSize = 12, Theme = YakUi.Theme("YakLinkButton") };
        privacy.Click += (_, _) => ProcUtils.ProcessStart("https://service.example/privacy/");
        var terms = new Button { Content = "Пользовательское соглашение", FontSize = 12, Theme = YakUi.Theme("YakLinkButton") };
        terms.Click += (_, _) => ProcUtils.ProcessStart("https://service.example/terms/");
        links.Children.Add(privacy);
        links.Children.Add(terms);
        stack.Children.Add(links);
        stack.Children.Add(YakUi.Big("Закрыть", () => win.Close()));
        win.Content = stack;
        // The awaited call returns only after the window closes, either through the Close button
        // or by the user closing it.
        await win.ShowDialog(owner);
    }
}
