using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Platform;
using Avalonia.Themes.Fluent;
using ServiceLib.Manager;
using v2rayN.Desktop.Yak;

namespace YakExample;

/// <summary>
/// The host's part for the Yak controls: the theme and the Yak resources, the config, one window
/// holding YakView and the tray menu YakConnection builds.
/// </summary>
public class YakExampleApp : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        AddYakResources(this);
    }

    /// <summary>Merges the resources the Yak controls look up (brushes, button themes, fonts, classes).</summary>
    public static void AddYakResources(Application app)
    {
        app.Styles.Add(new StyleInclude(new Uri("avares://YakExample/"))
        {
            Source = new Uri("avares://v2rayN/Yak/YakResources.axaml"),
        });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            AppManager.Instance.InitApp();
            YakSettingsTab.ApplyTheme(AppManager.Instance.Config.UiItem.CurrentTheme ?? "");
            // The window's close button hides it to the tray; the tray's or settings' exit ends the program.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var window = new YakHostWindow();
            desktop.MainWindow = window;

            var tray = new TrayIcon
            {
                Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://v2rayN/Assets/NotifyIcon1.ico"))),
                ToolTipText = "Yak VPN",
                Menu = YakConnection.BuildTrayMenu(window.ShowWindow, async () =>
                {
                    await AppManager.Instance.AppExitAsync(false);
                    AppManager.Instance.Shutdown(true);
                }),
            };
            tray.Clicked += (_, _) => window.ShowWindow();
            TrayIcon.SetIcons(this, [tray]);
        }
        base.OnFrameworkInitializationCompleted();
    }
}
