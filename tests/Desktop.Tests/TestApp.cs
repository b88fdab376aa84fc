using Avalonia;
using Avalonia.Headless;
using ReactiveUI.Avalonia;
using v2rayN.Desktop;

[assembly: AvaloniaTestApplication(typeof(Desktop.Tests.TestApp))]

namespace Desktop.Tests;

/// <summary>The program's own App (its Term* resources and themes) on the headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .UseReactiveUI(_ => { });
    }
}
