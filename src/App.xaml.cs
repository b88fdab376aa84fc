using System.Windows;
using ReactiveUI.Builder;
using v2rayN.Views;

namespace v2rayN;

/// <summary>
/// The WPF program's start: ReactiveUI on the WPF dispatcher, ServiceLib's config and lists, then the
/// classic window, which shows the shell of the persisted style.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        RxAppBuilder.CreateReactiveUIBuilder().WithWpf().BuildApp();
        AppManager.Instance.InitApp();
        new MainWindow();
    }
}
