using v2rayN.Desktop.Common;

namespace v2rayN.Desktop;

internal static class Program
{
    /// <summary>Held for the life of the process: one running copy per user.</summary>
    private static Mutex? _mutex;

    [STAThread]
    public static void Main(string[] args)
    {
        _mutex = new Mutex(true, $"TER-{Environment.UserName}", out var createdNew);
        if (!createdNew)
        {
            GalvimexInstanceSignal.OnSecondLaunch();
            return;
        }
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            // Activation of the reactive views and the main-thread scheduler the view models observe on.
            .UseReactiveUI(_ => { })
            .LogToTrace();
    }
}
