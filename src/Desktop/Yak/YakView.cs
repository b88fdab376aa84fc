/*
 * Builds and refreshes the main screen: the grouped, searchable server list with ping results, the
 * traffic and expiry row, and the connect button with its state, timer and animation. Every change
 * to _servers, _pings, the selection or the busy flags (_pinging, _refreshing) is followed by
 * RebuildServerList, whose signature check skips redraws when nothing it shows has changed.
 * OnTickAsync is the periodic driver: it refreshes the connection UI on every call, then runs
 * server, offer, payment, link, update and session checks, with _checking keeping two ticks from
 * overlapping. ToggleConnection and UpdateConnectionUi share _connectingUntil and _lastState,
 * which Animate reads to pick its effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ServiceLib.Base;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.Models.Entities;
using ServiceLib.Resx;
using ServiceLib.Services;
using ServiceLib.ViewModels;
using ServiceLib.Yak;

namespace v2rayN.Desktop.Yak;

public partial class YakView
{
    /// <summary>
    /// Redraws the tool buttons, selected-server header, ping button and server list from scratch.
    /// Unless force is true, it returns early when the signature matches the last one, so callers
    /// can call it freely after every small change.
    /// </summary>
    private void RebuildServerList(bool force = false)
    {
        var selected = Selected;
        var query = (txtSearch.Text ?? "").Trim();
        // The signature joins each server's IndexId and Remarks, the selected id, both busy flags,
        // the search text and every ping entry, so a change to any of these (for example one new
        // ping result) forces a full rebuild.
        var sig = string.Join('|', _servers.Select(m => m.IndexId + m.Remarks)) + "#" + selected?.IndexId + "#" + _pinging + "#" + _refreshing
                  + "#" + query + "#" + string.Join(',', _pings.Select(p => p.Key + ":" + p.Value));
        if (!force && sig == _listSignature)
        {
            return;
        }
        _listSignature = sig;

        listTools.Children.Clear();
        // Tool buttons are disabled while their own operation runs, and their handlers start the
        // task without awaiting it.
        listTools.Children.Add(ToolButton("refresh", _refreshing ? "Обновляем…" : "Обновить список серверов", () => _ = RefreshServersAsync(true), !_refreshing));
        listTools.Children.Add(ToolButton("speed", "Проверить пинг", () => _ = PingAllAsync(), !_pinging));

        if (selected != null)
        {
            var (country, city) = YakFlags.Title(selected.Remarks);
            var selectedRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
            selectedRow.Children.Add(YakUi.ServerBadge(selected.Remarks));
            selectedRow.Children.Add(YakUi.Text(city != null ? $"{country} · {city}" : country, 16, FontWeight.SemiBold, "YakCreamBrush"));
            selectedHost.Content = selectedRow;
        }
        else
        {
            selectedHost.Content = null;
        }

        var pingButton = YakUi.Ghost(_pinging ? "Проверяем…" : "Тест пинга", null, () => _ = PingAllAsync(), true, 46);
        pingButton.IsEnabled = !_pinging;
        pingHost.Content = pingButton;

        // With no servers loaded, only a loading message is shown; the tools, header and ping
        // button above are still refreshed.
        serverList.Children.Clear();
        if (_servers.Count == 0)
        {
            serverList.Children.Add(YakUi.Muted("Серверы ещё загружаются…", 14));
            return;
        }

        // Only servers whose name or shown city contains the search text are listed.
        var servers = _servers.Where(m => $"{m.Remarks} {YakFlags.Title(m.Remarks).Sub}".Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        var auto = servers.Where(m => m.Remarks.Contains(ServerCatalog.AutoTag)).ToList();
        var bypass = servers.Where(m => YakFlags.IsBypass(m.Remarks)).ToList();
        var mobile = servers.Where(m => m.Remarks.Contains(ServerCatalog.MobileTag)).ToList();
        var others = servers.Except(bypass).Except(mobile).Where(m => !m.Remarks.Contains(ServerCatalog.AutoTag)).ToList();

        foreach (var m in auto.Where(m => !YakFlags.IsBypass(m.Remarks)))
        {
            serverList.Children.Add(ServerRow(m, m.IndexId == selected?.IndexId));
        }

        AddTwoColumns(bypass, selected);

        // The section caption appears only when there are untagged or mobile servers to put under
        // it.
        if (mobile.Count + others.Count > 0)
        {
            var section = YakUi.Text("Если мобильный интернет ограничен", 13, FontWeight.SemiBold, "YakCreamBrush", true, YakUi.Head);
            section.Margin = new Thickness(6, 14, 0, 6);
            section.Opacity = 0.7;
            serverList.Children.Add(section);
            AddTwoColumns(others.Concat(mobile), selected);
        }

        // The list can be empty here only when the search matched nothing, because the no-servers
        // case returned earlier.
        if (serverList.Children.Count == 0)
        {
            serverList.Children.Add(YakUi.Muted("Ничего не найдено", 14));
        }
    }

    /// <summary>
    /// Pairs rows into two-column grids, in order. Example: 5 rows give 3 grids, and the last grid
    /// holds only row 4 in the left column. The 3-pixel inner margins leave a 6-pixel gap between
    /// the columns.
    /// </summary>
    private void AddTwoColumns(IEnumerable<ProfileItemModel> rows, ProfileItemModel selected)
    {
        var items = rows.ToList();
        for (var i = 0; i < items.Count; i += 2)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), Margin = new Thickness(0, 0, 0, 4) };
            var left = ServerRow(items[i], items[i].IndexId == selected?.IndexId);
            left.Margin = new Thickness(0, 0, 3, 0);
            Grid.SetColumn(left, 0);
            grid.Children.Add(left);
            if (i + 1 < items.Count)
            {
                var right = ServerRow(items[i + 1], items[i + 1].IndexId == selected?.IndexId);
                right.Margin = new Thickness(3, 0, 0, 0);
                Grid.SetColumn(right, 1);
                grid.Children.Add(right);
            }
            serverList.Children.Add(grid);
        }
    }

    /// <summary>
    /// Round 36×36 icon button with a tooltip; enabled is applied only when the button is created,
    /// so a rebuild is needed to change it.
    /// </summary>
    private static Button ToolButton(string icon, string tip, Action onClick, bool enabled)
    {
        var b = new Button
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(18),
            Theme = YakUi.Theme("YakPlainButton"),
            Content = YakUi.Icon(icon, 20, "YakAmberBrush"),
            IsEnabled = enabled,
        };
        ToolTip.SetTip(b, tip);
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// Builds one clickable card: a badge, the country name, and a line with the city and ping
    /// result, plus an amber bar on the left when selected.
    /// </summary>
    private Control ServerRow(ProfileItemModel m, bool selected)
    {
        var (country, city) = YakFlags.Title(m.Remarks);
        var row = new DockPanel();

        var badge = YakUi.ServerBadge(m.Remarks, selected);
        DockPanel.SetDock(badge, Dock.Left);
        row.Children.Add(badge);

        var text = new StackPanel { Margin = new Thickness(10, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(YakUi.Text(country, 15, FontWeight.SemiBold, "YakCreamBrush"));
        var sub = new StackPanel { Orientation = Orientation.Horizontal };
        if (city != null)
        {
            sub.Children.Add(YakUi.Muted(city, 12));
        }
        // A stored ping above 0 is shown in milliseconds; 0 or below shows the no-reply text in
        // the bad-result brush. With no result yet during a ping run, an ellipsis stands in.
        if (_pings.TryGetValue(m.IndexId, out var ms))
        {
            if (city != null)
            {
                sub.Children.Add(YakUi.Muted(" · ", 12));
            }
            var label = YakUi.Text(ms > 0 ? $"{ms} мс" : "нет ответа", 12, FontWeight.Normal, "YakDustBrush", false, YakUi.Mono);
            if (ms <= 0)
            {
                YakUi.Dyn(label, TextBlock.ForegroundProperty, "YakBadBrush");
            }
            sub.Children.Add(label);
        }
        else if (_pinging)
        {
            sub.Children.Add(YakUi.Muted(city != null ? " · …" : "…", 12));
        }
        if (sub.Children.Count > 0)
        {
            text.Children.Add(sub);
        }
        row.Children.Add(text);

        var accent = new Border
        {
            Width = 3,
            CornerRadius = new CornerRadius(2),
            Margin = new Thickness(0, 6, 8, 6),
            IsVisible = selected,
        };
        YakUi.Dyn(accent, Border.BackgroundProperty, "YakAmberBrush");
        DockPanel.SetDock(accent, Dock.Left);

        // The accent bar is docked left in the outer panel, so the row takes the remaining width.
        var line = new DockPanel();
        line.Children.Add(accent);
        line.Children.Add(row);

        var card = new Border
        {
            Child = line,
            Padding = new Thickness(6, 8, 12, 8),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        YakUi.Dyn(card, Border.BorderBrushProperty, "YakLineBrush");
        if (selected)
        {
            YakUi.Dyn(card, Border.BackgroundProperty, "YakBrownBrush");
        }
        else
        {
            card.Background = Brushes.Transparent;
        }

        // A click publishes a default-server request only for a server other than the configured
        // one, and records it in _pendingSelect. The rebuild is queued at Background priority
        // rather than run inline, and the signature check skips it if nothing shown has changed
        // yet.
        return YakUi.Clickable(card, () =>
        {
            if (m.IndexId != _config.IndexId)
            {
                _pendingSelect = m.IndexId;
                StatusBarViewModel.Instance.SetDefaultServerRequested.Publish(m.IndexId);
            }
            Dispatcher.UIThread.Post(() => RebuildServerList(), DispatcherPriority.Background);
        }, new Thickness(0));
    }

    /// <summary>
    /// Pings every server at once. The guard makes repeated presses no-ops while a run is active.
    /// Old results are cleared and the list redrawn first, so rows show placeholders while the run
    /// is in progress.
    /// </summary>
    private async Task PingAllAsync()
    {
        if (_pinging)
        {
            return;
        }
        _pinging = true;
        _pings.Clear();
        RebuildServerList();
        try
        {
            // One status lookup is shared by all pings; the server list is copied so that
            // reassigning _servers during the run does not affect it.
            var status = await YakPay.ServerStatusAsync();
            await Task.WhenAll(_servers.ToList().Select(async m =>
            {
                var ms = await Task.Run(() => YakSub.PingAsync(m, status));
                // Results are written to _pings on the UI thread, one at a time, and each one
                // redraws the list as it arrives.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _pings[m.IndexId] = ms;
                    RebuildServerList();
                });
            }));
        }
        finally
        {
            // Reset in finally so the ping buttons are re-enabled even if the status lookup or a
            // ping throws.
            _pinging = false;
            RebuildServerList();
        }
    }

    /// <summary>
    /// Fills the traffic bar and the expiry text from the subscription info loaded for _subUrl.
    /// </summary>
    private void UpdateInfoRow()
    {
        var info = YakSub.LoadUserInfo(_subUrl);
        // Unlimited plans, or a Total of 0 or less, show a full bar in its alternate mode.
        // Otherwise the fill is Used/Total: for example, 3 GB used of 10 GB gives 0.3 and reports
        // 7 GB left. When Used ≥ Total, the limit-reached text is shown instead.
        trafficHost.Child = info == null
            ? YakUi.Muted("—", 14)
            : YakUi.TrafficBar($"{YakSub.FormatBytes(info.Used)} / {(info.Unlimited ? "∞" : YakSub.FormatBytes(info.Total))}",
                info.Unlimited || info.Total <= 0 ? 1 : (double)info.Used / info.Total,
                info.Unlimited || info.Total <= 0,
                info.Unlimited || info.Total <= 0 ? "Без ограничения трафика"
                      : info.Used >= info.Total ? "Лимит на сегодня исчерпан · сброс в 03:00 по Москве"
                      : $"Осталось {YakSub.FormatBytes(info.Total - info.Used)} на сегодня · сброс в 03:00 по Москве");

        // A locally known _expireAt wins over the date from the subscription info. Dates 3650 days
        // or more ahead count as no expiry and clear the text.
        DateTime? expire = _expireAt ?? info?.ExpireAt;
        if (expire is { } exp && (exp - DateTime.UtcNow).TotalDays < 3650)
        {
            var expired = exp <= DateTime.UtcNow;
            txtExpire.Text = $"Истекает: {exp.ToLocalTime():dd.MM.yyyy}";
            if (expired)
            {
                txtExpire.Foreground = (IBrush)this.FindResource("YakBadBrush")!;
            }
            else
            {
                YakUi.Dyn(txtExpire, TextBlock.ForegroundProperty, "YakDustBrush");
            }
        }
        else
        {
            txtExpire.Text = "";
        }
    }

    // ----------------------------------------------------------------- connection

    private void ToggleConnection()
    {
        if (_servers.Count == 0)
        {
            ShowInfo("Серверы ещё загружаются…");
            return;
        }
        if (IsConnected)
        {
            YakConnection.Disconnect();
        }
        else
        {
            _connectingUntil = DateTime.Now.AddSeconds(2);
            YakConnection.Connect();
        }
        UpdateConnectionUi();
    }

    /// <summary>
    /// State 0 is disconnected, 1 connecting and 2 connected. State 1 applies only when the
    /// connection already reports as up within the window. For example, Connect at 12:00:00 shows
    /// state 1 until 12:00:02, then state 2.
    /// </summary>
    private void UpdateConnectionUi()
    {
        var connected = IsConnected;
        var connecting = connected && DateTime.Now < _connectingUntil;
        var state = connecting ? 1 : connected ? 2 : 0;
        // Brushes, texts and visibility are reassigned only on a state change; the timer below
        // updates on every call.
        if (state != _lastState)
        {
            _lastState = state;
            YakUi.Dyn(ringConnect, Avalonia.Controls.Shapes.Shape.StrokeProperty, connected && !connecting ? "YakAmberBrush" : "YakLineBrush");
            YakUi.Dyn(halo, Avalonia.Controls.Shapes.Shape.StrokeProperty, "YakAmberBrush");
            YakUi.Dyn(icoPower, YakIcon.BrushProperty, state == 0 ? "YakDustBrush" : state == 1 ? "YakCreamBrush" : "YakAmberBrush");
            YakUi.Dyn(dotState, Avalonia.Controls.Shapes.Shape.FillProperty, state == 0 ? "YakBadBrush" : state == 1 ? "YakAmberBrush" : "YakOkBrush");
            txtState.Text = state == 0 ? "Не подключено" : state == 1 ? "Подключение…" : "Подключено";
            txtState.FontWeight = state == 2 ? FontWeight.SemiBold : FontWeight.Normal;
            txtHint.Text = state == 0 ? "Нажмите на кнопку, чтобы подключиться" : state == 1 ? "Подключаемся…" : "Нажмите на кнопку, чтобы отключиться";
            ToolTip.SetTip(btnConnect, connected ? "Отключить" : "Подключить");
            halo.IsVisible = state == 2;
            txtTimer.IsVisible = state == 2;
            icoPower.Margin = new Thickness(0, 0, 0, state == 2 ? 16 : 0);
        }

        // The connection start time is kept in settings and stamped the first time a connection is
        // seen with none recorded. It is not cleared here on disconnect.
        if (connected && ServiceLib.Yak.YakSettings.Instance.ConnectedSince == 0)
        {
            ServiceLib.Yak.YakSettings.Instance.ConnectedSince = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
        var since = ServiceLib.Yak.YakSettings.Instance.ConnectedSince;
        var elapsed = connected && since > 0
            ? TimeSpan.FromMilliseconds(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - since)
            : TimeSpan.Zero;
        // Hours are not wrapped at 24: 27 h 5 min 3 s shows as 27:05:03. When disconnected, the
        // timer shows 00:00:00.
        txtTimer.Text = $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
    }

    private void Animate()
    {
        // Elapsed milliseconds since _animStart drive both effects below.
        var t = (DateTime.Now - _animStart).TotalMilliseconds;
        if (_lastState == 1)
        {
            // Жест подключения: кнопка слегка «дышит», а не пульсирует панически.
            var scale = 1.0 + 0.08 * (0.5 - 0.5 * Math.Cos(t / 700.0 * Math.PI));
            // The invariant culture keeps a decimal point in the transform text; a comma-decimal
            // culture would turn 1.04 into "1,04".
            btnConnect.RenderTransform = TransformOperations.Parse($"scale({scale.ToString(System.Globalization.CultureInfo.InvariantCulture)})");
        }
        else if (btnConnect.RenderTransform != null)
        {
            btnConnect.RenderTransform = null;
        }

        if (_lastState == 2)
        {
            // phase runs 0..1 every 1.8 s: the halo grows to 1.12 while fading from 0.7 opacity to
            // 0, then restarts.
            var phase = (t % 1800) / 1800.0;
            halo.RenderTransform = TransformOperations.Parse($"scale({(1.0 + 0.12 * phase).ToString(System.Globalization.CultureInfo.InvariantCulture)})");
            halo.Opacity = 0.7 * (1 - phase);
        }
    }

    /// <summary>
    /// UpdateConnectionUi runs before the _checking guard, so the timer and state keep updating
    /// while a previous tick's checks are still awaiting.
    /// </summary>
    private async Task OnTickAsync()
    {
        UpdateConnectionUi();
        if (_checking)
        {
            return;
        }
        _checking = true;
        try
        {
            // Один раз за 3 секунды, чтобы не заспамить VPN Pay.
            if (panelHome.IsVisible && DateTime.Now.Second % 3 == 0)
            {
                await RefreshServersAsync();
                if (_servers.Count > 0)
                {
                    progress.IsVisible = false;
                }
            }

            // Предложение VPN Pay — с таймером, чтобы не дёргать API на каждом такте.
            if (panelHome.IsVisible && DateTime.Now > _nextOfferLoad)
            {
                await LoadOfferAsync();
            }
            if (panelWelcome.IsVisible)
            {
                // Подписка приходит отдельной задачей и может лечь в буфер позже экрана входа.
                if (DateTime.Now.Second % 2 == 0 && (await AppManager.Instance.ProfileModels("", "") )?.Count > 0)
                {
                    await RefreshAsync(false);
                }
            }
            // Every fourth tick that passes the guard checks pending payments, then handles links.
            if (--_pollCountdown <= 0)
            {
                _pollCountdown = 4;
                await CheckPendingPaymentAsync();
                await HandleLinkAsync();
            }
            if (DateTime.Now >= _nextUpdateCheck)
            {
                // The next check time is set before awaiting, so a failed or slow check is not
                // retried on the following tick.
                _nextUpdateCheck = DateTime.Now.AddHours(6);
                await CheckUpdateAsync();
            }

            // Аккаунт могли удалить на сайте — тогда не ждём, пока кончится оплаченный срок.
            if (DateTime.Now >= _nextSessionCheck)
            {
                _nextSessionCheck = DateTime.Now.AddSeconds(60);
                // Only an explicit false result signs the user out. The next check is again
                // scheduled before the call.
                if (await YakPay.SessionAliveAsync() == false)
                {
                    await SignedOutAsync();
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure ends this tick's remaining checks; the finally block clears _checking so
            // the next tick runs normally.
            Logging.SaveLog("YakView tick", ex);
        }
        finally
        {
            _checking = false;
        }
    }

    /// <summary>
    /// When a release is found, the banner, update button and settings tab are always set. The
    /// dialog is shown once per version, and the version is marked as asked before the dialog
    /// opens, so choosing Later also counts as asked.
    /// </summary>
    private async Task CheckUpdateAsync()
    {
        var release = await YakUpdate.CheckAsync();
        if (release == null)
        {
            return;
        }
        _update = release;
        txtUpdate.Text = $"Доступна версия {release.Version} — обновите приложение";
        btnUpdate.IsVisible = true;
        tabSettings.UpdateAvailable = release;
        if (YakUpdate.WasAsked(release.Version))
        {
            return;
        }
        YakUpdate.MarkAsked(release.Version);
        var notes = string.IsNullOrWhiteSpace(release.Notes) ? "" : $"\n\n{release.Notes}";
        var yes = await YakDialog.AskAsync(Owner,
            $"Вышла новая версия Yak VPN — {release.Version}. Обновите приложение: в ней исправления и улучшения.{notes}\n\nСкачать обновление сейчас?",
            "Доступно обновление", "Скачать", "Позже");
        if (yes)
        {
            ProcUtils.ProcessStart(release.Url);
        }
    }

    /// <summary>Аккаунт удалили на сайте — пускаем заново войти.</summary>
    private async Task SignedOutAsync()
    {
        // Disconnects, removes only subscriptions whose URL YakPay recognises, forgets the session
        // and pending state, and clears local servers before returning to tab 0. The error text is
        // set after the refresh completes.
        try
        {
            if (IsConnected)
            {
                YakConnection.Disconnect();
            }
            var subs = await AppManager.Instance.SubItems() ?? new List<SubItem>();
            foreach (var sub in subs.Where(s => YakPay.IsYakSub(s.Url)).ToList())
            {
                await ConfigHandler.DeleteSubItem(_config, sub.Id);
            }
            YakPay.ForgetSession();
            ServiceLib.Yak.YakSettings.Instance.ClearPending();
            _subUrl = null;
            _servers = new List<ProfileItemModel>();
            authPanel.Reset();
            ShowTab(0);
            await RefreshAsync(true);
            txtWelcomeError.Text = "Вы вышли из аккаунта на этом устройстве. Войдите снова, чтобы пользоваться VPN.";
            txtWelcomeError.IsVisible = true;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("YakView signed out", ex);
        }
    }
}
