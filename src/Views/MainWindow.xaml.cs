using System.Windows;
using ReactiveUI;
using v2rayN.Manager;
using static ReactiveUI.Primitives.LinqExtensions;

namespace v2rayN.Views;

/// <summary>
/// The classic shell in its plainest form. It owns what both shells share (the view models, the tray
/// icon, login, customer service and exit), registers with UiShellManager and shows the shell of the
/// persisted style.
/// </summary>
public partial class MainWindow
{
    private readonly System.Windows.Forms.NotifyIcon _notifyIcon;

    public MainWindowViewModel? ViewModel { get; }
    public ProfilesViewModel? Profiles { get; }

    public MainWindow()
    {
        InitializeComponent();
        ViewModel = new MainWindowViewModel();
        Profiles = new ProfilesViewModel();
        Title = Utils.GetVersion(true);
        Icon = WindowsManager.Instance.GetAppIcon(AppManager.Instance.Config);

        btnSwitchModern.Click += async (_, _) => await UiShellManager.Instance.SwitchTo(EUiStyle.Modern);
        btnExit.Click += async (_, _) => await ExitAppAsync();
        // Like the modern shell, closing only hides the window; the tray icon brings it back.
        Closing += (_, e) =>
        {
            e.Cancel = true;
            UiShellManager.Instance.ShowHideWindow(false);
        };

        // Notices go to the modern shell's snackbar while that shell is active, else to this one's.
        AppEvents.SendSnackMsgRequested.AsObservable()
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(msg =>
            {
                if (!UiShellManager.Instance.TryEnqueueModernSnack(msg))
                {
                    MainSnackbar.MessageQueue?.Enqueue(msg);
                }
            });

        _notifyIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
            Text = "v2rayN",
            Visible = true
        };
        _notifyIcon.MouseClick += (_, _) => UiShellManager.Instance.ShowHideWindow(null);

        // Registered before showing: the modern shell reads this window's view models when it is built.
        UiShellManager.Instance.RegisterClassic(this);
        UiShellManager.Instance.ShowHideWindow(true);
    }

    /// <summary>LoginWindow closes itself by setting DialogResult, which needs ShowDialog.</summary>
    public Task LoginAsync()
    {
        new LoginWindow().ShowDialog();
        return Task.CompletedTask;
    }

    public Task OpenCustomerServiceAsync()
    {
        return ViewModel?.OpenCustomerServiceAsync() ?? Task.CompletedTask;
    }

    public async Task ExitAppAsync()
    {
        UiShellManager.Instance.StorageUI();
        _notifyIcon.Dispose();
        await AppManager.Instance.AppExitAsync(false);
        Application.Current.Shutdown();
    }
}
