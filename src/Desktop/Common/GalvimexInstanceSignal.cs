/*
 * Coordinates a second launch with the instance already running. OnSecondLaunch asks that instance
 * through GalvimexInstanceChannel to show itself; when TrySignalExisting fails, it logs and, on
 * macOS only, shows a warning alert through osascript. The first instance calls Listen with its
 * main window, and each signal is posted to the UI thread to show that window and, on macOS,
 * activate the app through Objective-C runtime calls.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Threading;
using ServiceLib.Services;
using v2rayN.Desktop.Views;

namespace v2rayN.Desktop.Common;

internal static class GalvimexInstanceSignal
{
    private static IDisposable? _listener;
    private const string LibObjC = "/usr/lib/libobjc.dylib";

    [DllImport(LibObjC)]
    private static extern nint objc_getClass(string name);

    [DllImport(LibObjC)]
    private static extern nint sel_registerName(string name);

    [DllImport(LibObjC)]
    private static extern nint objc_msgSend(nint receiver, nint selector);

    /// <summary>
    /// Same objc_msgSend entry point, bound with one bool argument marshalled as a single byte to
    /// match the BOOL that activateIgnoringOtherApps: takes.
    /// </summary>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_bool(nint receiver, nint selector, [MarshalAs(UnmanagedType.I1)] bool arg);

    public static void OnSecondLaunch()
    {
        if (GalvimexInstanceChannel.TrySignalExisting(null, 1500))
        {
            return;
        }

        Logging.SaveLog("TER: another instance holds the mutex but did not answer");
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/usr/bin/osascript")
            {
                UseShellExecute = false,
                ArgumentList =
                {
                    "-e",
                    "display alert \"TER уже запущен\" message \"Работает другая копия TER (возможно, старая или скрытая) — поэтому новое окно не открылось. Закройте её: значок TER в строке меню вверху → «Выход», или «Мониторинг системы» → процесс TER → Завершить. Затем откройте TER снова.\" as warning"
                }
            });
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(GalvimexInstanceSignal), ex);
        }
    }

    public static void Listen(MainWindow window)
    {
        // The static field stops a second call from starting another listener; Windows and the
        // designer never listen.
        if (_listener is not null || Utils.IsWindows() || Design.IsDesignMode)
        {
            return;
        }
        _listener = GalvimexInstanceChannel.StartListener(() =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                window.ShowHideWindow(true);
                if (OperatingSystem.IsMacOS())
                {
                    ActivateMacApp();
                }
            });
        }, null);
    }

    private static void ActivateMacApp()
    {
        try
        {
            // Looks up the shared NSApplication instance, then sends it activateIgnoringOtherApps:
            // with true so the shown window comes forward even while another app is active.
            objc_msgSend_bool(objc_msgSend(objc_getClass("NSApplication"), sel_registerName("sharedApplication")), sel_registerName("activateIgnoringOtherApps:"), true);
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(GalvimexInstanceSignal), ex);
        }
    }
}
