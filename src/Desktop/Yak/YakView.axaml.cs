/*
 * Drives the client's main screen. It switches between three side tabs, shows a welcome panel or
 * the home panel depending on whether a subscription URL or any server profile exists, and keeps a
 * filtered server list in step with the profiles that AppManager returns. Sign-in, email, trial,
 * purchase and link events all end in RefreshAsync or a subscription sync, which rebuild the
 * visible state. A one-second timer and a 40 ms animation timer run only while the control is
 * loaded. A bottom sheet holds a single piece of content plus an optional refresh callback that is
 * re-run when the server list changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ReactiveUI;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Dto;
using ServiceLib.Resx;
using ServiceLib.Enums;
using ServiceLib.ViewModels;
using ServiceLib.Yak;

namespace v2rayN.Desktop.Yak
{
    public partial class YakView : UserControl
    {
        /// <summary>
        /// Shared application config; its IndexId is the currently selected server, which
        /// RefreshServersAsync and Selected read and compare against the list.
        /// </summary>
        private readonly Config _config = AppManager.Instance.Config;
        /// <summary>
        /// Fires once per second into OnTickAsync; both timers start in Loaded and stop in
        /// Unloaded.
        /// </summary>
        private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
        private readonly DispatcherTimer _anim = new() { Interval = TimeSpan.FromMilliseconds(40) };
        private readonly DateTime _animStart = DateTime.Now;

        /// <summary>
        /// DateTime.MinValue means the next check is due at once, which is why window activation
        /// resets it to that value.
        /// </summary>
        private DateTime _nextSessionCheck = DateTime.MinValue;
        private string? _subUrl;
        private List<ProfileItemModel> _servers = new();
        private readonly Dictionary<string, int> _pings = new();
        private bool _pinging;
        private string _listSignature = "";
        /// <summary>
        /// Set only by a user-requested refresh; RefreshServersAsync clears it and posts the result
        /// notice once the list changes or eight seconds pass.
        /// </summary>
        private bool _refreshing;
        private DateTime _refreshStarted = DateTime.MinValue;
        /// <summary>
        /// Server id chosen before the config has caught up; Selected prefers it until
        /// _config.IndexId equals it, then drops it.
        /// </summary>
        private string? _pendingSelect;
        private int _pollCountdown;
        private bool _checking;
        private DateTime _nextOfferLoad = DateTime.MinValue;
        private DateTime? _expireAt;
        private DateTime _connectingUntil = DateTime.MinValue;
        private YakUpdate.Release? _update;
        private DateTime _nextUpdateCheck = DateTime.MinValue;
        private int _tab;
        private int _lastState = -1;
        /// <summary>
        /// Callback of the open sheet, re-invoked when the server list changes; CloseSheet clears
        /// it so a closed sheet is never refreshed.
        /// </summary>
        private Action? _sheetRefresh;
        private DateTime _toastUntil = DateTime.MinValue;

        public event Action? AdvancedRequested;

        public YakView()
        {
            InitializeComponent();

            navHome.Click += (_, _) => ShowTab(0);
            navSub.Click += (_, _) => ShowTab(1);
            navSettings.Click += (_, _) => ShowTab(2);

            // The connect control reacts to pointer release and, through the next handler, to
            // Enter or Space, so it works from both mouse and keyboard.
            btnConnect.PointerReleased += (_, _) => ToggleConnection();
            btnConnect.KeyDown += (_, e) => { if (e.Key is Key.Enter or Key.Space) ToggleConnection(); };

            // шторка: подложка, Esc
            sheetDim.PointerPressed += (_, _) => CloseSheet();
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape && sheetHost.IsVisible) { CloseSheet(); e.Handled = true; }
            };

            btnBuyNew.Click += (_, _) => OpenBuy();

            authPanel.SignedIn += async registered =>
            {
                // The error is hidden first, so after a trial attempt its visibility reflects only
                // that attempt; a successful trial for a new account therefore skips the extra
                // refresh.
                txtWelcomeError.IsVisible = false;
                if (registered) await ActivateTrialAsync();
                // A refused trial still leaves the user signed in: the welcome shows that state beside the error.
                if (!registered || txtWelcomeError.IsVisible) await RefreshAsync(checkDevice: true);
            };

            btnLinkEmail.Click += async (_, _) => await EmailFlowAsync(YakEmailWindow.Mode.Link);

            btnTrial.Click += async (_, _) => await ActivateTrialAsync();

            txtSearch.TextChanged += (_, _) => RebuildServerList(force: true);

            btnPaste.Click += async (_, _) => await PasteLinkAsync();
            menuPaste.Click += async (_, _) => await PasteLinkAsync();
            btnScan.Click += async (_, _) => await ScanScreenAsync();
            menuScan.Click += async (_, _) => await ScanScreenAsync();

            btnUpdate.Click += (_, _) =>
            {
                if (_update != null) ProcUtils.ProcessStart(_update.Url);
            };

            tabSub.RenewRequested += () => OpenBuy();
            tabSub.AddDevicesRequested += () => OpenBuy(addDevices: true);
            tabSub.SignOutRequested += async () =>
            {
                if (await YakDialog.AskAsync(Owner,
                        "Выйти на этом устройстве? Подписка останется на аккаунте — войти снова можно по почте.",
                        "Выйти из аккаунта",
                        "Выйти", "Отмена"))
                {
                    await YakPay.SignOutAsync();
                    await SignedOutAsync();
                }
            };
            tabSub.SignInRequested += async () =>
            {
                if (await EmailFlowAsync(YakEmailWindow.Mode.SignIn))
                {
                    await SyncSubscriptionAsync(forceUpdate: false);
                    await tabSub.RefreshAsync();
                }
            };
            tabSub.SubscriptionChanged += async () => await SyncSubscriptionAsync(forceUpdate: false);

            tabSettings.AdvancedRequested += () => AdvancedRequested?.Invoke();

            // любое действие получает один понятный ответ внизу
            YakUi.ToastRequested += ShowToast;

            _anim.Tick += (_, _) => Animate();
            _tick.Tick += async (_, _) => await OnTickAsync();

            // First load starts both timers, shows the home tab, refreshes with a device check and
            // then processes any pending link, in that order, so the link handler sees the
            // refreshed state.
            Loaded += async (_, _) =>
            {
                _tick.Start();
                _anim.Start();

                // вернулись в клиент: перепроверить сессию сразу,
                // а не ждать следующего опроса
                if (TopLevel.GetTopLevel(this) is Window w)
                    w.Activated += (_, _) => _nextSessionCheck = DateTime.MinValue;

                ShowTab(0);
                await RefreshAsync(checkDevice: true);
                await HandleLinkAsync();          // ссылка могла прийти первым запуском
            };

            // клиент уже запущен, а ссылка пришла снаружи (второй экземпляр)
            YakLinks.Arrived += () => Dispatcher.UIThread.Post(async () => await HandleLinkAsync());

            // Stopping the timers keeps ticks from reaching a detached view; Loaded starts them
            // again.
            Unloaded += (_, _) => { _tick.Stop(); _anim.Stop(); };
        }

        /// <summary>
        /// Null when the control has no top level; the cast assumes that top level is a Window.
        /// </summary>
        private Window? Owner => (Window?)TopLevel.GetTopLevel(this);

        // боковые вкладки: главная, подписка, настройки
        private void ShowTab(int tab)
        {
            _tab = tab;
            // The sheet is closed before switching so its content never stays over a different
            // tab.
            CloseSheet();
            tabHome.IsVisible = tab == 0;
            tabSub.IsVisible = tab == 1;
            tabSettings.IsVisible = tab == 2;
            foreach (var (pill, i) in new[] { (pillHome, 0), (pillSub, 1), (pillSettings, 2) })
            {
                bool on = i == tab;
                if (on) YakUi.Dyn(pill, Border.BackgroundProperty, "YakBrownBrush");
                else pill.Background = Brushes.Transparent;
                if (pill.Parent is StackPanel sp)
                {
                    if (sp.Children.OfType<TextBlock>().FirstOrDefault() is { } label)
                    {
                        YakUi.Dyn(label, TextBlock.ForegroundProperty, on ? "YakCreamBrush" : "YakDustBrush");
                        label.FontWeight = on ? FontWeight.Bold : FontWeight.Normal;
                    }
                }
                if (pill.Child is YakIcon icon)
                    YakUi.Dyn(icon, YakIcon.BrushProperty, on ? "YakCreamBrush" : "YakDustBrush");
            }
            // The subscription tab's refresh is started without awaiting, so switching tabs does
            // not wait on it.
            if (tab == 1) tabSub.RefreshAsync();
            else if (tab == 2) tabSettings.Refresh();
        }

        private void ShowSheet(Control content, Action? refresh = null)
        {
            _sheetRefresh = refresh;
            sheetContent.Content = content;
            // Leaves a 40-pixel margin with a 300-pixel floor: a 700-pixel-high view gives 660,
            // while a 320-pixel one gives 300.
            sheet.MaxHeight = Math.Max(300, Bounds.Height - 40);
            sheetHost.IsVisible = true;
        }

        private void CloseSheet()
        {
            sheetHost.IsVisible = false;
            sheetContent.Content = null;
            _sheetRefresh = null;
        }

        private static bool IsConnected => YakConnection.IsConnected;

        private async Task RefreshAsync(bool checkDevice)
        {
            try
            {
                _subUrl = await YakPay.SubscriptionUrlAsync();
                // A null profile list makes Count null, and null > 0 is false, so a missing list
                // counts as no servers.
                bool hasServers = (await AppManager.Instance.ProfileModels("", ""))?.Count > 0;
                // The welcome panel appears only when there is neither a subscription URL nor any
                // profile; either one alone leads to the home panel.
                if (_subUrl == null && !hasServers)
                {
                    await ShowWelcomeAsync(checkDevice);
                }
                else
                {
                    ShowHome();
                    await RefreshServersAsync();
                    await LoadOfferAsync();
                }
            }
            catch (Exception ex)
            {
                Logging.SaveLog("YakView refresh", ex);
            }
            finally
            {
                // The progress indicator is hidden even after a logged failure, and the connection
                // UI is updated afterwards in every case.
                progress.IsVisible = false;
            }
            UpdateConnectionUi();
        }

        private void ShowHome()
        {
            panelWelcome.IsVisible = false;
            panelHome.IsVisible = true;
            homeHeader.IsVisible = true;
        }

        private void SetWelcome(WelcomeState state, int? trialDays = null)
        {
            bool signedOut = state == WelcomeState.SignedOut;
            // SignedOut shows only the auth panel; NeedsEmail shows the link-email button;
            // SignedIn shows buy and, when trialDays is given, the trial button.
            authPanel.IsVisible = signedOut;
            txtWelcomeLead.IsVisible = txtWelcomeTitle.IsVisible = !signedOut;
            btnLinkEmail.IsVisible = state == WelcomeState.NeedsEmail;
            btnBuyNew.IsVisible = state == WelcomeState.SignedIn;
            btnTrial.IsVisible = state == WelcomeState.SignedIn && trialDays.HasValue;
            if (trialDays is int days)
                btnTrial.Content = $"Попробовать бесплатно — {days} {YakUi.Plural(days, "день", "дня", "дней")}";
            // When a trial is offered, the buy button drops to the ghost style so the trial is the
            // main action.
            btnBuyNew.Theme = YakUi.Theme(btnTrial.IsVisible ? "YakGhostButton" : "YakBigButton");
            txtWelcomeLead.Text = state switch
            {
                WelcomeState.SignedOut => "Войдите по почте — это и есть ваш Yak ID: один аккаунт для бота, сайта и приложений.",
                WelcomeState.NeedsEmail => "Чтобы пользоваться сервисом, привяжите к аккаунту почту: теперь почта — это и есть ваш Yak ID.",
                _ => "Попробуйте бесплатно или купите подписку прямо здесь.",
            };
        }

        private async Task<bool> EmailFlowAsync(YakEmailWindow.Mode mode)
        {
            var win = new YakEmailWindow(mode);
            await win.ShowDialog(Owner);
            // Done is false when the dialog closed without finishing; callers then skip their
            // follow-up sync.
            if (!win.Done) return false;

            txtWelcomeError.IsVisible = false;
            // New registrations go to trial activation, and existing accounts get a full refresh
            // with a device check.
            if (win.Registered) await ActivateTrialAsync();
            else await RefreshAsync(checkDevice: true);
            return true;
        }

        private async Task RefreshServersAsync(bool userRefresh = false)
        {
            if (userRefresh)
            {
                // The user's refresh asks for a subscription update; the end-of-refresh notice below
                // answers it.
                _refreshing = true;
                _refreshStarted = DateTime.Now;
                StatusBarViewModel.Instance.SubscriptionsUpdateRequested.Publish(false);
            }
            // Separator entries are dropped, so every later count, pick and comparison sees only
            // real servers.
            var servers = (await AppManager.Instance.ProfileModels("", "") ?? new List<ProfileItemModel>())
                .Where(m => !YakSub.IsSeparator(m))
                .ToList();
            // Order-sensitive comparison of IndexId joined with Remarks, so a rename, reorder,
            // addition or removal each count as a change.
            bool changed = !servers.Select(m => m.IndexId + m.Remarks)
                .SequenceEqual(_servers.Select(m => m.IndexId + m.Remarks));
            _servers = servers;

            // If the configured server is not in the list, the first server whose flag name is
            // auto is made default, or else the first server; for example, with servers A, Auto, B
            // and a stale IndexId, Auto is chosen.
            if (servers.Count > 0 && servers.All(m => m.IndexId != _config.IndexId))
            {
                var pick = servers.FirstOrDefault(m => YakFlags.IsAuto(YakFlags.Split(m.Remarks).Name)) ?? servers[0];
                StatusBarViewModel.Instance.SetDefaultServerRequested.Publish(pick.IndexId);
            }

            UpdateServerRow();
            UpdateInfoRow();
            if (changed) _sheetRefresh?.Invoke();

            // A user refresh gets its notice once the list differs or more than eight seconds have
            // passed; for example, a refresh started at 10:00:00 with an unchanged list is
            // reported on the first call after 10:00:08.
            if (_refreshing && (changed || DateTime.Now - _refreshStarted > TimeSpan.FromSeconds(8)))
            {
                _refreshing = false;
                RebuildServerList(force: true);
                ShowInfo(servers.Count > 0
                    ? "Список серверов обновлён"
                    : "Серверы не загрузились — проверьте интернет и попробуйте ещё раз");
            }
        }

        private ProfileItemModel? Selected
        {
            get
            {
                // Once the config reports the pending id as selected, the override is no longer
                // needed.
                if (_pendingSelect != null && _config.IndexId == _pendingSelect)
                    _pendingSelect = null;
                var id = _pendingSelect ?? _config.IndexId;
                // Falls back to the first server when the id is not in the list, and gives null
                // only when the list is empty.
                return _servers.FirstOrDefault(m => m.IndexId == id) ?? _servers.FirstOrDefault();
            }
        }

        /// <summary>
        /// Non-forced rebuild; search edits and the end of a user refresh force a rebuild instead.
        /// </summary>
        private void UpdateServerRow() => RebuildServerList(force: false);
    }
}
