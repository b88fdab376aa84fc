using ReactiveUI;
using ReactiveUI.Primitives;
using ServiceLib.Events;
using ServiceLib.Manager;
using v2rayN.Desktop.Common;

namespace v2rayN.Desktop.Views;

/// <summary>The program's window: the Galvimex home view, the tray and the single-instance listener.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        var vm = new GalvimexHomeViewModel();
        homeView.DataContext = vm;
        // The close button hides the window to the tray; Quit ends the program.
        Closing += (_, e) =>
        {
            e.Cancel = true;
            ShowHideWindow(false);
        };
        // ServiceLib has no clipboard: the tray's "copy proxy command" lands here.
        AppEvents.CopyToClipboardRequested.AsObservable()
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(text => _ = AvaUtils.SetClipboardData(this, text));
        GalvimexTray.Start(this, vm);
        GalvimexInstanceSignal.Listen(this);
        AppManager.Instance.ShowInTaskbar = true;
    }

    public void ShowHideWindow(bool blShow)
    {
        if (blShow)
        {
            Show();
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
        }
        else
        {
            Hide();
        }
        AppManager.Instance.ShowInTaskbar = blShow;
    }
}
