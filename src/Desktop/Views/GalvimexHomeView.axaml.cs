/*
 * Ties the home view to the window that hosts it. Attaching hooks the window and starts the
 * watchdog, and detaching removes the key handlers, the Windows-only screen handlers and the
 * ancestor subscriptions. Property changes on the window and the other watched ancestors arrive in
 * OnAncestorChanged, which posts ApplyWindowBounds, ApplyTranslucency or UpdateUiActive at
 * Background priority. These share _window, _vm and two flags: _applyingWindowBounds and
 * _updateStartupConfirmationQueued. The sheet handlers post focus moves at Input priority so that
 * focus lands once the sheet is shown.
 */
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Styling;

namespace v2rayN.Desktop.Views;

public partial class GalvimexHomeView : ReactiveUserControl<GalvimexHomeViewModel>
{
    private static readonly TimeSpan PageIn = TimeSpan.FromMilliseconds(140);
    private static readonly Easing PageEasing = new CubicEaseOut();

    private void LogoutSheetPropChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != IsVisibleProperty) return;
        // Only the change to visible moves focus, and posting waits until the visibility change
        // has been handled instead of focusing inside the callback.
        if (e.NewValue is bool on && on) Dispatcher.UIThread.Post(() => btnLogoutCancel.Focus(), DispatcherPriority.Input);
    }
    private void FocusLogoutCancel() => btnLogoutCancel.Focus();
    private void AcctSheetPropChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != IsVisibleProperty) return;
        // Focus goes to the text box only when the sheet opens in rename mode, and SelectAll lets
        // typing replace the current name.
        if (e.NewValue is bool on && on && _vm is { AcctSheetRename: true })
            Dispatcher.UIThread.Post(() => { txtAcctRename.Focus(); txtAcctRename.SelectAll(); }, DispatcherPriority.Input);
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // A DataContext of any other type passes null to HookVm.
        HookVm(DataContext as GalvimexHomeViewModel);
    }

    private void OnViewAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        HookWindow();
        v2rayN.Desktop.Common.GalvimexUiWatchdog.StartOnce();
    }

    private void OnViewDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        UnhookWindow();
    }

    private void ApplyTranslucency()
    {
        try
        {
            WindowTransparencyLevel level = _window?.ActualTransparencyLevel ?? WindowTransparencyLevel.None;
            // Only blur, acrylic blur or mica count as translucent; any other level, including
            // None when there is no window, gives opaque brushes.
            bool translucent = level == WindowTransparencyLevel.AcrylicBlur || level == WindowTransparencyLevel.Blur || level == WindowTransparencyLevel.Mica;
            ThemeVariant? requested = Application.Current?.RequestedThemeVariant;
            // An explicit Light or Dark request turns translucency off, and only Default keeps it.
            if (requested is not null && requested != ThemeVariant.Default) translucent = false;
            ThemeVariant theme = ActualThemeVariant;
            // If the resource lookup fails or the result is not a brush, the sidebar keeps its
            // current background.
            if (this.TryFindResource(translucent ? "TermSidebar" : "TermSurface", theme, out object? sidebarRes) && sidebarRes is IBrush sidebarBrush)
                sidebar.Background = sidebarBrush;
            if (_window is not null && this.TryFindResource("TermBg", theme, out object? bgRes) && bgRes is IBrush bgBrush)
                _window.Background = translucent ? Brushes.Transparent : bgBrush;
            ServiceLib.Common.Logging.SaveLog($"TER ui: window transparency {level}, translucent sidebar {(translucent ? "on" : "off")}");
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, and any brush already set stays.
            ServiceLib.Common.Logging.SaveLog("TER ui: translucency failed (" + ex.GetType().Name + ")");
        }
    }

    private void OnWindowShortcutKeyDown(object? sender, KeyEventArgs e)
    {
        // The modifiers must match exactly, so Cmd+Shift+M does not minimize.
        if (System.OperatingSystem.IsMacOS() && e.Key == Key.M && e.KeyModifiers == KeyModifiers.Meta && _window is not null)
        {
            e.Handled = true;
            _window.WindowState = WindowState.Minimized;
            return;
        }
        if (System.OperatingSystem.IsMacOS() && e.Key == Key.F && e.KeyModifiers == (KeyModifiers.Meta | KeyModifiers.Control) && _window is not null)
        {
            e.Handled = true;
            // Any state other than FullScreen, such as Maximized, switches to FullScreen.
            _window.WindowState = _window.WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState.FullScreen;
        }
    }
    private void UnhookWindow()
    {
        _window?.RemoveHandler(KeyDownEvent, OnWindowShortcutKeyDown);
        _window?.RemoveHandler(KeyDownEvent, OnPreviewKeyDown);
        // These screen handlers are removed only on Windows.
        if (OperatingSystem.IsWindows() && _window is not null)
        {
            _window.ScalingChanged -= OnWindowWorkAreaChanged;
            _window.PositionChanged -= OnWindowPositionChanged;
            _window.Screens.Changed -= OnWindowWorkAreaChanged;
        }
        _window = null;

        // Clearing the list keeps a detached view from reacting to its old window.
        foreach (var ancestor in _watchedAncestors)
            ancestor.PropertyChanged -= OnAncestorChanged;
        _watchedAncestors.Clear();
    }

    private void ApplyWindowBounds()
    {
        // The flag blocks a nested call while Width and Height are being changed.
        if (_window is null || _applyingWindowBounds) return;
        _applyingWindowBounds = true;
        try
        {
            GalvimexWindowLimits limits = GalvimexWindowBounds.Preferred;
            if (OperatingSystem.IsWindows())
            {
                Screen? screen = _window.Screens.ScreenFromWindow(_window) ?? _window.Screens.Primary;
                if (screen is not null)
                {
                    // Chrome is frame minus client: a 1216x839 frame around a 1200x800 client
                    // gives 16x39, and a null FrameSize gives zero.
                    Size chrome = (_window.FrameSize ?? _window.ClientSize) - _window.ClientSize;
                    limits = GalvimexWindowBounds.ForWorkingArea(
                        screen.WorkingArea.Width, screen.WorkingArea.Height, screen.Scaling,
                        chrome.Width, chrome.Height);
                }
                // Minimum sizes are set only on Windows, and elsewhere the Preferred limits serve
                // only as the maximum clamp.
                _window.MinWidth = limits.MinWidth;
                _window.MinHeight = limits.MinHeight;
            }
            // Maximized, minimized and full-screen windows are left unclamped.
            if (_window.WindowState != WindowState.Normal) return;
            // The size is only ever shrunk to the limit, never grown.
            if (_window.Bounds.Width > limits.MaxWidth) _window.Width = limits.MaxWidth;
            if (_window.Bounds.Height > limits.MaxHeight) _window.Height = limits.MaxHeight;
        }
        finally
        {
            _applyingWindowBounds = false;
        }
    }

    private void OnWindowWorkAreaChanged(object? sender, EventArgs e)
    {
        // Background priority puts the recompute after pending higher-priority dispatcher work.
        Dispatcher.UIThread.Post(ApplyWindowBounds, DispatcherPriority.Background);
    }

    private void OnWindowPositionChanged(object? sender, PixelPointEventArgs e)
    {
        Dispatcher.UIThread.Post(ApplyWindowBounds, DispatcherPriority.Background);
    }

    private void OnAncestorChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Bounds and window state count only when the sender is the window itself, while theme and
        // transparency changes from any watched ancestor reapply translucency.
        if (sender == _window && (e.Property == Window.WindowStateProperty || e.Property == BoundsProperty))
            Dispatcher.UIThread.Post(ApplyWindowBounds, DispatcherPriority.Background);
        if (e.Property == TopLevel.ActualTransparencyLevelProperty || e.Property == ThemeVariantScope.ActualThemeVariantProperty)
            Dispatcher.UIThread.Post(ApplyTranslucency, DispatcherPriority.Background);
        if (e.Property == IsVisibleProperty || e.Property == Window.WindowStateProperty)
            Dispatcher.UIThread.Post(UpdateUiActive, DispatcherPriority.Background);
    }

    private void UpdateUiActive()
    {
        bool active = _window is not null && _window.IsVisible && _window.WindowState != WindowState.Minimized && IsEffectivelyVisible;
        _vm?.SetUiActive(active);
        // The flag stops a second confirmation from being queued, and it is cleared only when no
        // bundle is found, so after a confirmation starts it stays set.
        if (active && OperatingSystem.IsMacOS() && !_updateStartupConfirmationQueued && _window is not null)
        {
            _updateStartupConfirmationQueued = true;
            // Two nested animation-frame requests wait for rendering before the bundle is checked.
            _window.RequestAnimationFrame(_ =>
                _window?.RequestAnimationFrame(_ =>
                {
                    string? bundle = _window?.IsVisible == true ? GalvimexUpdater.CurrentBundle() : null;
                    if (bundle is null)
                    {
                        _updateStartupConfirmationQueued = false;
                        return;
                    }
                    // The confirmation runs on the thread pool with the current version info, off
                    // the UI thread.
                    Task.Run(() => GalvimexUpdater.ConfirmMacStartup(bundle, ServiceLib.Common.Utils.GetVersionInfo()));
                }));
        }
    }
}
