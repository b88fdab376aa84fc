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
