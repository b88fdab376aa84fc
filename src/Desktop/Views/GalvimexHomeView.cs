using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ReactiveUI;
using ReactiveUI.Avalonia;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;
using ServiceLib.Services;
using ServiceLib.ViewModels;
using v2rayN.Desktop.Common;

namespace v2rayN.Desktop.Views;

public partial class GalvimexHomeView : ReactiveUserControl<GalvimexHomeViewModel>
{
    private const double PageInOffset = 6;
    private GalvimexHomeViewModel? _vm;
    private Window? _window;
    private bool _updateStartupConfirmationQueued;
    private bool _applyingWindowBounds;
    private readonly List<Visual> _watchedAncestors = new List<Visual>();
    // The subscriptions to the hooked view model, released when it is unhooked.
    private readonly MultipleDisposable _vmSubscriptions = new();

    // Preferred on macOS; Windows uses Segoe UI, other platforms keep the default font.
    private const string SystemFontName = "Helvetica Neue";

    /// <summary>A routing id's name in the shell's language, for the routing page.</summary>
    public static FuncValueConverter<string, string> RoutingName { get; } = new(id => GalvimexLocale.Current.RoutingName(id));

    public GalvimexHomeView()
    {
        InitializeComponent();
        GalvimexMotion.DetectOnce();
        ApplySystemFont();
        // Tabular figures on every countdown readout so digits don't jitter.
        if (ParseFontFeatures("+tnum") is { } tnum)
        {
            txtSubStatus.FontFeatures = tnum;
            txtCountdown.FontFeatures = tnum;
            txtBalance.FontFeatures = tnum;
        }

        // Pages and sheets show instantly: whenever one becomes visible, its
        // transitions are dropped and its opacity and slide are reset.
        var pages = new (global::Avalonia.Controls.Control Control, string Name)[]
        {
            (pageHome, "home"),
            (pagePicker, "servers"),
            (pageSettings, "settings"),
            (pageStats, "stats"),
            (pageRouting, "routing"),
            (pageAccount, "account"),
            (pageSupport, "support"),
            (firstRun, "first-run"),
            (frChoice, "fr-choice"),
            (frWaiting, "fr-waiting"),
            (frLink, "fr-link"),
            (logoutSheet, "logout-sheet"),
            (paySheet, "pay-sheet"),
            (acctSheet, "acct-sheet"),
            (pageCheck, "check"),
            (reportSheet, "report-sheet"),
            (updateSheet, "update-sheet"),
        };
        foreach (var (control, name) in pages)
        {
            // Each page gets its own transform so OnShown can reset its slide; any transform set
            // in markup is replaced.
            control.RenderTransform = new TranslateTransform();
            control.PropertyChanged += (_, e) =>
            {
                // Only the change to visible resets the page; hiding keeps whatever transitions
                // the page has.
                if (e.Property == IsVisibleProperty && e.NewValue is true)
                    OnShown(control, name);
            };
        }

        txtSupportInput.KeyDown += OnSupportInputKeyDown;

        // The check rows, its advice banners and the report topics take the view's own item builders.
        checkRows.ItemTemplate = new FuncDataTemplate<object>((_, _) => CheckTemplates.BuildCheckRow());
        checkAdvice.ItemTemplate = new FuncDataTemplate<object>((_, _) => CheckTemplates.BuildAdviceBanner());
        reportChips.ItemTemplate = ChipTemplate;

        // Escape inside an open sheet closes it; the tunnel stage sees the key
        // before the focused control does.
        this.AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        logoutSheet.PropertyChanged += (_, e) =>
        {
            if (e.Property == IsVisibleProperty && e.NewValue is true)
                // Defer the focus to input priority.
                Dispatcher.UIThread.Post(() => btnLogoutCancel.Focus(), DispatcherPriority.Input);
        };
        acctSheet.PropertyChanged += (_, e) =>
        {
            // Only rename mode focuses and selects the text box, so typing replaces the current
            // name.
            if (e.Property == IsVisibleProperty && e.NewValue is true && _vm is { AcctSheetRename: true })
                Dispatcher.UIThread.Post(() =>
                {
                    txtAcctRename.Focus();
                    txtAcctRename.SelectAll();
                }, DispatcherPriority.Input);
        };

        // Rehooks whenever the DataContext changes; a DataContext of another type unhooks to null.
        DataContextChanged += (_, _) => HookVm(DataContext as GalvimexHomeViewModel);
        // Out of the visual tree the view lets go of its view model, which may live on, and hooks
        // it again when it comes back (unless a new DataContext hooked it meanwhile).
        AttachedToVisualTree += (_, _) =>
        {
            HookWindow();
            if (_vm == null) HookVm(DataContext as GalvimexHomeViewModel);
            GalvimexUiWatchdog.StartOnce();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            UnhookWindow();
            HookVm(null);
        };
    }

    private void ApplySystemFont()
    {
        var preferred = OperatingSystem.IsWindows() ? "Segoe UI"
                      : OperatingSystem.IsMacOS() ? SystemFontName
                      : null;
        // Platforms other than Windows and macOS keep the inherited font.
        if (preferred == null) return;
        try
        {
            var family = new global::Avalonia.Media.FontFamily(preferred);
            // Verify the family is really installed before switching; otherwise keep the default.
            var normal = new global::Avalonia.Media.Typeface(family);   // default weight + stretch
            // The lookup can resolve to a different family, so the name it returns is checked
            // before switching.
            if (FontManager.Current.TryGetGlyphTypeface(normal, out var gt)
                && gt.FamilyName.Equals(preferred, StringComparison.OrdinalIgnoreCase))
            {
                FontFamily = family;
                ServiceLib.Common.Logging.SaveLog("TER: system font '" + gt.FamilyName + "'");
            }
            else
            {
                // The glyph typeface is null when the lookup fails.
                ServiceLib.Common.Logging.SaveLog("TER: system font not available (" + (gt?.FamilyName ?? "none") + "), keeping the default");
            }
        }
        catch (Exception e)
        {
            ServiceLib.Common.Logging.SaveLog("TER: system font failed (" + e.GetType().Name + ")");
        }
    }

    private static FontFeatureCollection? ParseFontFeatures(string s)
    {
        // A feature string that fails to parse yields null and the caller skips it.
        try { var c = new FontFeatureCollection(); c.Add(FontFeature.Parse(s)); return c; }
        catch { return null; }
    }

    protected override global::Avalonia.Size MeasureOverride(global::Avalonia.Size availableSize)
    {
        // With perf tracking off, the pass runs untimed.
        if (!ServiceLib.Services.GalvimexPerf.Enabled) return base.MeasureOverride(availableSize);
        var t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        var size = base.MeasureOverride(availableSize);
        MarkIfSlow("measure", t0);
        return size;
    }

    protected override global::Avalonia.Size ArrangeOverride(global::Avalonia.Size finalSize)
    {
        if (!ServiceLib.Services.GalvimexPerf.Enabled) return base.ArrangeOverride(finalSize);
        var t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        var size = base.ArrangeOverride(finalSize);
        MarkIfSlow("arrange", t0);
        return size;
    }

    // Only record passes above a quarter frame at 60fps — everything below it is noise.
    private static void MarkIfSlow(string what, long start)
    {
        var ms = System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds;
        if (ms >= 4) ServiceLib.Services.GalvimexPerf.Mark(what + " " + ServiceLib.Services.GalvimexPerf.Fmt(ms) + "ms");
    }

    private void OnShown(global::Avalonia.Controls.Control page, string name)
    {
        if (ServiceLib.Services.GalvimexPerf.Enabled) MeasureFirstFrame(name);
        page.Transitions = null;
        page.Opacity = 1;
        // Reset the slide as well.
        if (page.RenderTransform is TranslateTransform tt)
        {
            tt.Transitions = null;
            tt.Y = 0;
        }
    }

    private void MeasureFirstFrame(string name)
    {
        var tl = TopLevel.GetTopLevel(this);
        if (tl == null) return;
        var t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        // The first callback runs before the next frame renders and the second runs after it, so
        // the time reported includes the page's first rendered frame.
        tl.RequestAnimationFrame(_ => tl.RequestAnimationFrame(_ =>
            ServiceLib.Services.GalvimexPerf.Report("page-first-frame:" + name,
                System.Diagnostics.Stopwatch.GetElapsedTime(t0).TotalMilliseconds)));
    }

    private void HookVm(GalvimexHomeViewModel? vm)
    {
        // Detach from the previous view model's chat list and requests first, or its messages
        // would keep scrolling this view and its requests reach it.
        if (_vm != null) _vm.SupportMessages.CollectionChanged -= OnChatChanged;
        _vmSubscriptions.Clear();
        _vm = vm;
        if (_vm != null)
        {
            _vm.SupportMessages.CollectionChanged += OnChatChanged;
            // The view only supplies what needs a live control — the clipboard, the decoded
            // QR bitmap, quitting and the theme apply.
            _vm.ReportCopyRequested.AsObservable().ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(async void (text) =>
                {
                    // An exception thrown out of an async void lambda would go unobserved, so
                    // clipboard failures are caught and logged here.
                    try { await AvaUtils.SetClipboardData(this, text); }
                    catch (Exception ex) { ServiceLib.Common.Logging.SaveLog("TER: copy failed (" + ex.GetType().Name + ")"); }
                }).DisposeWith(_vmSubscriptions);
            _vm.AcctCopyRequested.AsObservable().ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(async void (text) =>
                {
                    try { await AvaUtils.SetClipboardData(this, text); }
                    catch (Exception ex) { ServiceLib.Common.Logging.SaveLog("TER: copy failed (" + ex.GetType().Name + ")"); }
                }).DisposeWith(_vmSubscriptions);
            _vm.WhenAnyValue(x => x.AcctQrPng).ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(png =>
                {
                    // Each image gets its own bitmap from its own stream. The old bitmap is
                    // disposed only after the new source is set, so an image never shows a
                    // disposed bitmap. A null PNG clears both images, and a decode failure also
                    // clears both.
                    try { var old = acctQr.Source as IDisposable; acctQr.Source = png == null ? null : new Bitmap(new MemoryStream(png)); old?.Dispose(); var old2 = friendQr.Source as IDisposable; friendQr.Source = png == null ? null : new Bitmap(new MemoryStream(png)); old2?.Dispose(); }
                    catch (Exception ex) { acctQr.Source = null; friendQr.Source = null; ServiceLib.Common.Logging.SaveLog("TER: QR image failed (" + ex.GetType().Name + ")"); }
                }).DisposeWith(_vmSubscriptions);
            _vm.QuitForUpdateRequested.AsObservable().ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(_ => GalvimexTray.QuitApp()).DisposeWith(_vmSubscriptions);
            _vm.WhenAnyValue(x => x.ThemeChoice).ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(t => { if (Application.Current is { } app) app.RequestedThemeVariant = t switch { "light" => ThemeVariant.Light, "dark" => ThemeVariant.Dark, _ => ThemeVariant.Default }; }).DisposeWith(_vmSubscriptions);
            UpdateUiActive();
            GalvimexSelfTest.StartOnce(this, _vm);
        }
    }

    public void DebugScrollEnd(string page)
    {
        // Unknown page names fall back to the settings page.
        var sv = page switch { "settings" => pageSettings, "support" => pageSupport, "check" => pageCheck, "account" => pageAccount, _ => pageSettings };
        sv.ScrollToEnd();
    }

    public void DebugScrollAccount(double fraction)
    {
        // Offset is clamped to the scrollable range: extent 1200 and viewport 500 give a maximum
        // of 700, so fraction 0.5 scrolls to 350. Fractions outside 0 to 1 are clamped to the
        // ends.
        var max = Math.Max(0, pageAccount.Extent.Height - pageAccount.Viewport.Height);
        pageAccount.Offset = new Avalonia.Vector(0, max * Math.Clamp(fraction, 0, 1));
    }

    // Expands every Expander inside the report sheet.
    public void DebugExpandReportPreview()
    {
        foreach (var ex in reportSheet.GetVisualDescendants().OfType<Expander>())
            ex.IsExpanded = true;
    }

    // Escape inside an open sheet runs its close/cancel action, unless the sheet
    // is busy; otherwise the key falls through untouched.
    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // The first open, non-busy sheet in this order takes the key, so one press closes only one
        // sheet. A busy sheet leaves Escape unhandled.
        if (e.Key == Key.Escape
            && _vm is { ShowReport: true, ReportSending: false })
        {
            e.Handled = true;
            // The empty error handler keeps a failing command from throwing out of this key
            // handler.
            _vm.ReportCloseCmd.Execute().Subscribe(_ => { }, _ => { });
        }
        else if (e.Key == Key.Escape
                 && _vm is { ShowUpdateSheet: true, UpdateBusyStage: false })
        {
            e.Handled = true;
            _vm.UpdateCloseCmd.Execute().Subscribe(_ => { }, _ => { });
        }
        else if (e.Key == Key.Escape
                 && _vm is { ShowTunAsk: true })
        {
            e.Handled = true;
            _vm.TunAskSkipCmd.Execute().Subscribe(_ => { }, _ => { });
        }
        else if (e.Key == Key.Escape
                 && _vm is { AcctShowSheet: true, AcctSheetBusy: false })
        {
            e.Handled = true;
            _vm.AcctSheetCloseCmd.Execute().Subscribe(_ => { }, _ => { });
        }
        else if (e.Key == Key.Escape
                 && _vm is { ShowLogoutConfirm: true, IsLoggingOut: false })
        {
            e.Handled = true;
            _vm.LogoutCancelCmd.Execute().Subscribe(_ => { }, _ => { });
        }
    }

    private void OnChatChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Background priority runs the scroll after the added message has been laid out, so the
        // extent already includes it.
        if (e.Action is NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Reset)
            Dispatcher.UIThread.Post(() => chatScroll.ScrollToEnd(), DispatcherPriority.Background);
    }

    private void OnSupportInputKeyDown(object? sender, KeyEventArgs e)
    {
        // Only a bare Return sends; with any modifier the key stays with the text box.
        if (e.Key == Key.Return && e.KeyModifiers == KeyModifiers.None && _vm is not null)
        {
            e.Handled = true;
            _vm.SendSupportCmd.Execute().Subscribe(_ => { }, _ => { });
        }
    }

    private void HookWindow()
    {
        // Unhooking first means a second attach never subscribes the same handlers twice.
        UnhookWindow();
        _window = TopLevel.GetTopLevel(this) as Window;
        _window?.AddHandler(KeyDownEvent, OnWindowShortcutKeyDown, RoutingStrategies.Tunnel);
        // A key pressed while nothing inside the view has focus (its button just hid with its sheet)
        // starts at the window, so Escape is also watched there; the first handler marks it handled.
        _window?.AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);

        // Scaling, position and screen-change tracking are wired on Windows only.
        if (OperatingSystem.IsWindows() && _window is not null)
        {
            _window.ScalingChanged += OnWindowWorkAreaChanged;
            _window.PositionChanged += OnWindowPositionChanged;
            _window.Screens.Changed += OnWindowWorkAreaChanged;
        }

        // Every visual ancestor up to the root is watched and recorded, so UnhookWindow can remove
        // exactly these handlers.
        var parent = this.GetVisualParent();
        while (parent is not null)
        {
            parent.PropertyChanged += OnAncestorChanged;
            _watchedAncestors.Add(parent);
            parent = parent.GetVisualParent();
        }

        UpdateUiActive();
        ApplyWindowBounds();
        ApplyTranslucency();
    }
}
