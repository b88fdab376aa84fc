using System.Windows;
using System.Windows.Media;
using ServiceLib.Handler;
using v2rayN.Views;
using WindowsManager = v2rayN.Manager.WindowsManager;

namespace v2rayN.Manager;

/// <summary>
/// Owns the two UI shells (Classic / Modern) and drives the switch
/// between them.
/// </summary>
public sealed class UiShellManager
{
    private static readonly Lazy<UiShellManager> _instance = new(() => new());
    public static UiShellManager Instance => _instance.Value;

    private MainWindow? _classic;
    private ModernMainWindow? _modern;

    /// <summary>The shell dictated by the persisted style; the window
    /// shown for it is <see cref="ActiveWindow"/>.</summary>
    public EUiStyle ActiveStyle => AppManager.Instance.Config.UiItem.UiStyle;

    /// <summary>The classic window is registered from outside; the modern one is
    /// built lazily on first use.</summary>
    public MainWindow? Classic => _classic;

    public void RegisterClassic(MainWindow window)
    {
        _classic = window;
    }

    /// <summary>The window for the persisted style; the modern shell is
    /// built when first requested.</summary>
    public Window? ActiveWindow =>
        ActiveStyle == EUiStyle.Modern ? GetModern() : _classic;

    private ModernMainWindow GetModern()
    {
        if (_modern == null)
        {
            _modern = new ModernMainWindow();
            _modern.Icon = WindowsManager.Instance.GetAppIcon(AppManager.Instance.Config);
        }

        return _modern;
    }

    public void ShowHideWindow(bool? blShow)
    {
        // A null argument toggles visibility based on the current taskbar state.
        var show = blShow ?? !AppManager.Instance.ShowInTaskbar;
        if (show)
        {
            var target = ActiveWindow;
            // No window yet, for example classic style before RegisterClassic; the taskbar flag is
            // left unchanged.
            if (target == null)
            {
                return;
            }

            // Whichever shell is not the target gets hidden, so at most one shell is visible after
            // showing.
            var other = ReferenceEquals(target, _classic)
                ? (Window?)_modern
                : _classic;
            ShowWindow(target);
            other?.Hide();
        }
        else
        {
            _classic?.Hide();
            _modern?.Hide();
        }

        AppManager.Instance.ShowInTaskbar = show;
    }

    /// <summary>Persists the style and shows the window of the chosen shell,
    /// hiding the other one.</summary>
    public async Task SwitchTo(EUiStyle style)
    {
        // Same style just brings the current shell forward without rewriting the config.
        if (style == ActiveStyle)
        {
            ShowHideWindow(true);
            return;
        }

        var config = AppManager.Instance.Config;
        // The style is saved before showing, because ActiveWindow reads it from config to pick the
        // shell.
        config.UiItem.UiStyle = style;
        await ConfigHandler.SaveConfig(config);
        Logging.SaveLog($"UI style switched to {style}");

        ShowHideWindow(true);
    }

    private static void ShowWindow(Window window)
    {
        // Keep Application.MainWindow on the visible shell so closing it
        // still shuts the app down.
        Application.Current.MainWindow = window;
        window.Show();
        // Show alone does not restore a minimized window, so the state is reset explicitly.
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
        window.Focus();
    }

    /// <summary>Routes an operational status message to the Modern shell's
    /// snackbar host. Returns false when the Modern shell is not active
    /// or not built yet.</summary>
    public bool TryEnqueueModernSnack(string content)
    {
        // Never builds the modern shell just to show a message; the caller falls back when this
        // returns false.
        if (ActiveStyle != EUiStyle.Modern || _modern == null)
        {
            return false;
        }

        _modern.EnqueueSnack(content);
        return true;
    }

    /// <summary>Applied to both shells so a side switch keeps the current
    /// icon.</summary>
    public void SetAppIcon(ImageSource icon)
    {
        if (_classic != null)
        {
            _classic.Icon = icon;
        }

        if (_modern != null)
        {
            _modern.Icon = icon;
        }
    }

    /// <summary>Persists the Modern shell's window size when it is loaded
    /// and in the normal state.</summary>
    public void StorageUI()
    {
        // Maximized or minimized sizes are skipped so the stored size stays the restore size.
        if (_modern is { IsLoaded: true, WindowState: WindowState.Normal })
        {
            ConfigHandler.SaveWindowSizeItem(AppManager.Instance.Config,
                nameof(ModernMainWindow), _modern.Width, _modern.Height);
        }
    }
}
