using Avalonia;
using ReactiveUI.Avalonia;
using ServiceLib.Yak;

namespace YakExample;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // A subscription link the program is started with (a deep link) waits for the view to offer it.
        foreach (var arg in args)
        {
            YakLinks.Receive(arg);
        }
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<YakExampleApp>()
            .UsePlatformDetect()
            .UseReactiveUI(_ => { })
            .LogToTrace();
    }
}
