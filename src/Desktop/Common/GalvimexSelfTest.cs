using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using ReactiveUI.Primitives;
using ServiceLib.Common;
using ServiceLib.Services;
using ServiceLib.ViewModels;
using v2rayN.Desktop.Views;

namespace v2rayN.Desktop.Common;

/// <summary>
/// TER-only visual self-test: when `Galvimex:Tour` is set (test-only, never set by a shipped
/// build), walks the Galvimex home screen - login choice -> sign in -> idle -> account ->
/// support and back. Steps go through the ViewModel's commands/properties, plus a few
/// debug handles on the View and the tray.
/// </summary>
internal static class GalvimexSelfTest
{
    /// <summary>
    /// 0 until the first tour start claims it, then 1 for the rest of the process.
    /// </summary>
    private static int _started;

    /// <summary>
    /// Visited in this order by "pages". Ending on "home" leaves the window where the tour expects
    /// it.
    /// </summary>
    private static readonly string[] TourPages = { "servers", "settings", "support", "account", "home" };

    public static void StartOnce(GalvimexHomeView view, GalvimexHomeViewModel vm)
    {
        // The flag is claimed only when a tour is set. It is claimed before the test-instance
        // check, so the "ignored" line is logged at most once.
        if (GalvimexTestHooks.Tour.IsNullOrEmpty() || Interlocked.Exchange(ref _started, 1) == 1)
        {
            return;
        }

        if (!GalvimexTestHooks.IsTestInstance)
        {
            // Same rule as every other TER_TEST_* test knob: no test-instance flag = ignore + log.
            Logging.SaveLog("TER tour: ignored (only on a TER_TEST_INSTANCE)");
            return;
        }

        // Fire-and-forget on the UI thread: every step is async.
        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            // Any exception from a step ends the whole tour: later steps are skipped and "done" is
            // never logged.
            try
            {
                await RunAsync(view, vm, GalvimexTestHooks.Tour!);
            }
            catch (Exception ex)
            {
                Logging.SaveLog($"TER tour: failed ({ex.GetType().Name}: {ex.Message})");
            }
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    private static async Task RunAsync(GalvimexHomeView view, GalvimexHomeViewModel vm, string tour)
    {
        Log($"start '{tour}'");
        // Empty and blank entries are dropped and the rest trimmed, so "shot:a, ,wait:100" is two
        // steps. An arg can never contain a comma.
        foreach (string rawStep in tour.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Splits at the first colon only, so the arg may itself hold colons ("report-text:a:b"
            // gives arg "a:b"). A step that starts with ':' keeps its whole text as the action and
            // falls to the unknown-step branch.
            int colon = rawStep.IndexOf(':');
            string action = colon > 0 ? rawStep.Substring(0, colon) : rawStep;
            string arg = colon > 0 ? rawStep.Substring(colon + 1) : string.Empty;
            Log($"step {rawStep}");

            // Matching is case-sensitive. An unknown action is logged and skipped, not fatal.
            switch (action)
            {
                case "crash":
                    break;

                case "wait":
                    // A missing or non-numeric arg throws and ends the tour. -1 waits forever, and
                    // other negative values throw.
                    await Task.Delay(int.Parse(arg, CultureInfo.InvariantCulture));
                    break;

                case "pages":
                    // No arg means one round and "0" means none. Each round visits five pages with
                    // a 900 ms pause after each, so at least 4.5 s per round.
                    int rounds = arg.Length == 0 ? 1 : int.Parse(arg, CultureInfo.InvariantCulture);
                    for (int round = 1; round <= rounds; round++)
                    {
                        foreach (string page in TourPages)
                        {
                            // Rounds are numbered from 1 in the perf line. Single navigations pass
                            // 0.
                            await NavAsync(view, vm, page, round);
                            await Task.Delay(900);
                        }
                    }

                    break;

                case "nav":
                    await NavAsync(view, vm, arg, 0);
                    break;

                case "login":
                    Exec(vm.LoginTelegramCmd);
                    break;

                // Opt-in checkbox on the first-run login card.
                case "trial-consent":
                    // Anything but "0" ticks the box, including an empty arg.
                    vm.TrialConsent = arg != "0";
                    await Task.Delay(200);
                    break;

                // First-run login card's trial button.
                case "trial":
                    Exec(vm.TrialStartCmd);
                    break;

                case "trial-bind":
                    Exec(vm.TrialBindCmd);
                    break;

                case "trial-bot":
                    Exec(vm.TrialBotCmd);
                    break;

                case "invite":
                    Exec(vm.InviteOpenCmd);
                    await Task.Delay(1200);
                    break;

                case "dump4": // trial-state debug snapshot
                    Log($"dump4 {arg}: {vm.DebugTrialState()}");
                    break;

                case "cancel-login":
                    Exec(vm.CancelLoginCmd);
                    break;

                case "import":
                    // With no TER_TEST_IMPORT_URL set, the import runs with an empty input.
                    vm.SubscriptionInput = GalvimexTestHooks.Env("TER_TEST_IMPORT_URL") ?? string.Empty;
                    Exec(vm.ImportSubscriptionCmd);
                    break;

                // "Check for updates" on the servers screen's Update card. Kept out of the
                // generic `nav` pages above: the refresh goes over the network.
                case "refresh-servers":
                    Exec(vm.RefreshServersCmd);
                    break;

                case "dump-servers":
                    Log($"servers {arg}: refreshing={vm.IsServerRefreshing} count={vm.Locations.Count} status={vm.ServerRefreshStatus}");
                    break;

                case "retry-account":
                    Exec(vm.RetryAccountCmd);
                    break;

                case "retry-support":
                    Exec(vm.RetrySupportCmd);
                    break;

                // Log out opens the TER logout sheet; "logout-confirm" drives the sheet's
                // confirm button.
                case "logout-ask":
                    Exec(vm.LogoutAskCmd);
                    break;

                // TUN Access opens only after TER's own warning sheet.
                case "tun-sheet":
                    vm.TestOpenTunAsk();
                    await Task.Delay(300);
                    break;

                case "tun-skip":
                    Exec(vm.TunAskSkipCmd);
                    await Task.Delay(400);
                    break;

                case "logout-confirm":
                    // Reached via the VM rather than by scrolling the popover to the button.
                    Exec(vm.LogoutConfirmCmd);
                    break;

                case "connect":
                    Exec(vm.ConnectToggleCmd);
                    break;

                case "other-vpn-retry":
                    Exec(vm.OtherVpnRetryCmd);
                    break;

                case "other-vpn-force":
                    Exec(vm.OtherVpnForceCmd);
                    break;

                case "fake-connected":
                    vm.DebugFakeConnected(false);
                    break;

                case "fake-idle":
                    vm.DebugFakeConnected(true);
                    break;

                // Home Top Up.
                case "pay":
                    Exec(vm.PayOpenCmd);
                    break;

                case "pay-start":
                    Exec(vm.PayStartCmd);
                    break;

                case "pay-cancel-wait":
                    Exec(vm.PayCancelWaitCmd);
                    break;

                case "pay-close":
                    Exec(vm.PayCloseCmd);
                    break;

                // Drive the tray icon's real click handler.
                case "tray-click":
                    GalvimexTray.DebugLeftClick();
                    await Task.Delay(700);
                    break;

                // What the tray icon and its popover use (screen + DPI).
                case "tray-geometry":
                    Log($"tray {GalvimexTray.DebugGeometry()}");
                    break;

                case "theme":
                    // ReactiveUI commands run only when their observable is subscribed. The empty
                    // error handler keeps a failing command from throwing out of the subscription.
                    vm.SetThemeCmd.Execute(arg).Subscribe(_ => { }, _ => { });
                    await Task.Delay(500);
                    break;

                // Renders all four tray glyphs to the log dir as PNGs.
                case "tray-icons":
                    // One PNG per state, overwriting files from earlier runs.
                    foreach (string state in new[] { "off", "on", "busy", "warn" })
                    {
                        File.WriteAllBytes(
                            Path.Combine(Utils.GetLogPath(""), $"ter-trayicon-{state}.png"),
                            GalvimexTrayIcon.RenderPng(state));
                    }

                    Log("tray icons written");
                    break;

                case "tray-menu":
                    Log($"tray menu: {GalvimexTray.DebugMenuTitles()}");
                    break;

                // Same code path as clicking the tray's TER row.
                case "tray-pick":
                    GalvimexTray.Execute(arg);
                    break;

                // Renders the popover's own visual tree (its card content), since the popover is
                // a separate native window.
                case "shot-pop":
                    GalvimexPopover? pop = GalvimexTray.Popover;
                    if (pop is not null)
                    {
                        await NextFrameAsync(pop);
                        // When the popover's content is not a Control, the target is null and the
                        // main view is captured under the same label instead.
                        Shot(pop.Content as Avalonia.Controls.Control ?? view, arg, pop.Content as Avalonia.Controls.Control);
                    }
                    else
                    {
                        Log("shot-pop: popover is not open");
                    }

                    break;

                case "dump":
                    Dump(vm, arg);
                    break;

                case "dump2":
                    DumpCheckAndReport(vm, arg);
                    break;

                // Account sheet debug snapshot.
                case "dump3":
                    Log($"dump3 {arg}: {vm.DebugAcctState()}");
                    break;

                // Scroll the signed-in account sheet's scroll viewport to a 0..1 fraction.
                case "scroll-acct":
                    // Parsed with the invariant culture, so the fraction is written "0.5", never
                    // "0,5". A bad value throws and ends the tour.
                    view.DebugScrollAccount(double.Parse(arg, CultureInfo.InvariantCulture));
                    await Task.Delay(400);
                    break;

                // The account sub-screens: devices load, friends and payments are reached by scrolling.
                case "acc-devices":
                    await vm.DebugAcctActionAsync("load", arg);
                    await Task.Delay(600);
                    break;

                case "acc-friends":
                    view.DebugScrollAccount(0.62);
                    await Task.Delay(400);
                    break;

                case "acc-payments":
                    view.DebugScrollAccount(1.0);
                    await Task.Delay(400);
                    break;

                // Drives the account sheet's buttons through a VM helper, named by the step
                // without its "acc-" prefix.
                case "acc-invite":
                case "acc-rotate":
                case "acc-rename":
                case "acc-remove":
                case "acc-manage":
                case "acc-reward":
                case "acc-close":
                case "acc-menu":
                case "acc-invite-pay":
                case "acc-rename-ask":
                case "acc-remove-ask":
                case "acc-rotate-ask":
                case "acc-relogin":
                case "acc-payments-all":
                    // Strips the four-character "acc-" prefix, so "acc-rename-ask:x" calls the
                    // helper with "rename-ask" and "x".
                    await vm.DebugAcctActionAsync(action[4..], arg);
                    await Task.Delay(900);
                    break;

                // Drives the Report flow through the VM's public commands/properties: open
                // (optionally for a specific page, e.g. report:check), pick a chip, type into
                // the text, toggle attach-my-config, press Send, or close.
                case "report":
                    if (arg.Length > 0)
                    {
                        await vm.OpenReportAsync(arg);
                    }
                    else
                    {
                        Exec(vm.ReportOpenCmd);
                    }

                    await Task.Delay(500);
                    break;

                case "report-chip":
                    vm.ReportPickChipCmd.Execute(arg).Subscribe(_ => { }, _ => { });
                    await Task.Delay(300);
                    break;

                case "report-text":
                    // The tour is one line, so a literal backslash-n in the arg stands for a line
                    // break.
                    vm.ReportText = arg.Replace("\\n", "\n");
                    await Task.Delay(300);
                    break;

                case "report-attach":
                    vm.ReportAttach = arg != "0";
                    await Task.Delay(300);
                    break;

                case "report-send":
                    Exec(vm.ReportSendCmd);
                    await Task.Delay(1500);
                    break;

                case "report-close":
                    Exec(vm.ReportCloseCmd);
                    await Task.Delay(300);
                    break;

                case "report-run-check":
                    Exec(vm.ReportRunCheckCmd);
                    await Task.Delay(1500);
                    break;

                // Scroll a page's own scroller to its end.
                case "scroll-end":
                    view.DebugScrollEnd(arg);
                    await Task.Delay(400);
                    break;

                // Expand the inline report preview so more of the message is visible to a
                // screenshot.
                case "report-expand":
                    view.DebugExpandReportPreview();
                    await Task.Delay(400);
                    break;

                case "report-copy":
                    Exec(vm.ReportCopyCmd);
                    await Task.Delay(300);
                    break;

                // Opens the "check" page.
                case "check":
                    // Uses round 0 like "nav", then waits longer, leaving time for the check to
                    // run.
                    await NavAsync(view, vm, "check", 0);
                    await Task.Delay(1800);
                    break;

                case "advice":
                    vm.CheckAdviceCmd.Execute(arg).Subscribe(_ => { }, _ => { });
                    await Task.Delay(1200);
                    break;

                // Drive the connection-error advice window's own buttons.
                case "conn-other":
                    Exec(vm.ConnErrTryOtherCmd);
                    await Task.Delay(1500);
                    break;

                case "conn-dismiss":
                    Exec(vm.ConnErrDismissCmd);
                    break;

                // Self-update card.
                case "update-check":
                    Exec(vm.UpdateCheckCmd);
                    await Task.Delay(1800);
                    break;

                case "update-now":
                    Exec(vm.UpdateNowCmd);
                    await Task.Delay(1500);
                    break;

                case "update-later":
                    Exec(vm.UpdateLaterCmd);
                    break;

                case "update-open":
                    Exec(vm.UpdateOpenCmd);
                    break;

                case "update-close":
                    Exec(vm.UpdateCloseCmd);
                    break;
                case "autoupdate":
                    vm.AutoUpdate = arg != "0";
                    await Task.Delay(300);
                    break;
                case "shot":
                    await NextFrameAsync(view);
                    Shot(view, arg);
                    break;

                case "size":
                    // The step does nothing, and logs nothing, when the view is not hosted in a
                    // Window.
                    Avalonia.Controls.Window? window = TopLevel.GetTopLevel(view) as Avalonia.Controls.Window;
                    if (window is null)
                    {
                        break;
                    }

                    // Only "WIDTHxHEIGHT" with a lowercase x, e.g. "800x600", is applied. Any
                    // other shape is skipped without a log line, and non-numeric parts throw and
                    // end the tour.
                    if (arg.Split('x') is { Length: 2 } parts)
                    {
                        window.WindowState = Avalonia.Controls.WindowState.Normal; // a maximised window ignores Width/Height
                        window.Width = double.Parse(parts[0], CultureInfo.InvariantCulture);
                        window.Height = double.Parse(parts[1], CultureInfo.InvariantCulture);

                        await Task.Delay(600);
                    }

                    break;

                case "quit":
                    Log("quit");
                    (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown(0);
                    // Gives the classic lifetime 5 s to shut down. If it has not ended the process
                    // by then, or the lifetime is not a classic desktop one, the process is forced
                    // to exit.
                    await Task.Delay(5_000);
                    Environment.Exit(0);
                    break;

                default:
                    Log($"unknown step '{action}'");
                    break;
            }
        }

        // Reached only when every step completed without throwing.
        Log("done");
    }

    // Runs a parameterless command, ignoring its result and any error.
    private static void Exec<T>(ReactiveUI.ReactiveCommand<ReactiveUI.Primitives.RxVoid, T> cmd) =>
        cmd.Execute().Subscribe(_ => { }, _ => { });

    /// <summary>
    /// Navigates through the ViewModel's command and logs click-to-frame time plus the counter
    /// diff. The page name is passed through unchecked.
    /// </summary>
    private static async Task NavAsync(GalvimexHomeView view, GalvimexHomeViewModel vm, string page, int round)
    {
        // Per-page "this is why it's slow" evidence: the perf counters from before the click
        // against those after the new page's frame.
        GalvimexPerf.Snapshot before = GalvimexPerf.Snapshot.Take();
        long start = Stopwatch.GetTimestamp();
        GalvimexPerf.Mark($"tour:{page}");
        vm.NavCmd.Execute(page).Subscribe(_ => { }, _ => { });

        // Two frames: the navigation needs at least one more layout pass to show the new page
        // before the screenshot is taken.
        await NextFrameAsync(view);
        await NextFrameAsync(view);
        // The elapsed time spans from just before the command to the second frame. The counter
        // diff covers the same span.
        Logging.SaveLog($"TER perf: tour-click-to-frame:{page}#{round} {GalvimexPerf.Fmt((Stopwatch.GetElapsedTime(start)).TotalMilliseconds)} ms | {GalvimexPerf.Snapshot.Take().Diff(before)}");
    }

    /// <summary>
    /// Completes at once when the visual is not attached to a TopLevel, so callers never wait on a
    /// detached view.
    /// </summary>
    private static Task NextFrameAsync(Avalonia.Visual view)
    {
        TaskCompletionSource tcs = new();
        TopLevel? top = TopLevel.GetTopLevel(view);

        if (top is null)
        {
            tcs.SetResult();
        }
        else
        {
            top.RequestAnimationFrame(_ => tcs.TrySetResult());
        }

        // Completes on the frame or after 3 s, whichever comes first, and never faults. Callers
        // cannot tell a rendered frame from a timeout.
        return Task.WhenAny(tcs.Task, Task.Delay(3_000)); // render loop can stop while the window is hidden
    }

    private static void Dump(GalvimexHomeViewModel vm, string label) =>
        Log($"dump {label}: home={vm.ShowHome} firstRun={vm.ShowFirstRun} choice={vm.ShowLoginChoice} waiting={vm.ShowLoginWaiting} " +
            $"link={vm.ShowLinkPaste} tg={vm.CanUseTelegramLogin} hasSub={vm.HasSubscription} status='{vm.StatusText}' " +
            $"firstRunStatus='{vm.FirstRunStatus}' | account: signedIn={vm.AccountSignedIn} offline={vm.AccountOffline} " +
            $"saved={vm.AccountShowingSaved} title='{vm.AccountStatusTitle}' telegram={(vm.HasTelegram ? $"'{vm.AccountTelegram}'" : "-")} " +
            $"balance='{vm.AccountBalance}' refreshing={vm.IsAccountRefreshing} | support: chat={vm.SupportChatVisible} " +
            $"bot={vm.SupportBotVisible} offline={vm.SupportOffline} canType={vm.SupportCanType} loading={vm.IsSupportLoading} " +
            $"empty={vm.SupportEmpty} msgs={vm.SupportMessages.Count} placeholder='{vm.SupportPlaceholder}' | " +
            $"logoutSheet={vm.ShowLogoutConfirm} loggingOut={vm.IsLoggingOut} servers={vm.Locations.Count} | " +
            $"connected={vm.IsConnected} connecting={vm.IsConnecting} otherVpn={vm.ShowOtherVpn} | live: ping='{vm.LivePingText}' " +
            $"down='{vm.LiveDownText}' up='{vm.LiveUpText}' route='{vm.RouteChipText}' proto='{vm.ProtocolChipText}' | " +
            $"pay: sheet={vm.ShowPay} loading={vm.PayLoading} bot={vm.PayBot} offline={vm.PayOffline} error={vm.PayError} " +
            $"ready={vm.PayReady} waiting={vm.PayWaiting} done={vm.PayDone} problem={vm.PayProblem}('{vm.PayProblemText}') " +
            $"plans={vm.PayPlans.Count} methods={vm.PayMethods.Count} offer={vm.PayHasOffer}");

    // Checkpoints for the last-check rows, the connection-error advice window, the Report
    // screen (chips, text, attachment toggle, preview or error) and the update card.
    private static void DumpCheckAndReport(GalvimexHomeViewModel vm, string label)
    {
        Log($"dump2 {label}: check: running={vm.CheckRunning} results={vm.CheckHasResults} rows={vm.CheckRows.Count} [{string.Join(" | ", vm.CheckRows.Select(r => $"{r.Mark} {r.Title} {r.Protocol} {r.MsText}: {r.Explain}"))}] " +
            $"advice=[{string.Join(" | ", vm.CheckAdvice.Select(a => $"{a.ActionId}: {a.Text}"))}] | connError={vm.ShowConnError} '{vm.ConnErrTitle}' failed='{vm.ConnErrFailed}' works='{vm.ConnErrWorks}' | " +
            $"report: sheet={vm.ShowReport} editing={vm.ReportEditing} sending={vm.ReportSending} sent={vm.ReportSent} offline={vm.ReportOffline} bot={vm.ReportBot} " +
            $"canSend={vm.ReportCanSend} attach={vm.ReportAttach} hasCheck={vm.ReportHasCheck} error='{vm.ReportError}' chips=[{string.Join(",", vm.ReportChips.Where(c => c.IsSelected).Select(c => c.Id))}] " +
            $"| update: banner={vm.ShowUpdateBanner} '{vm.UpdateBannerText}' sheet={vm.ShowUpdateSheet} avail={vm.UpdateAvailableStage} busy={vm.UpdateBusyStage} manual={vm.UpdateManualStage} failed={vm.UpdateFailedStage} " +
            $"status='{vm.UpdateStatusText}' check='{vm.UpdateCheckResult}' auto={vm.AutoUpdate} protocol={GalvimexSettings.Protocol}");
        if (vm.ShowReport)
        {
            // Logged one line per entry so each preview line carries the dump label.
            foreach (string line in vm.ReportPreview.Split('\n'))
            {
                Log($"dump2 {label} preview> {line}");
            }
        }
    }

    private static void Shot(Avalonia.Visual view, string label, Avalonia.Visual? target = null)
    {
        // Rendered offscreen from the visual tree, not from the real window chrome - use these
        // for state/layout/geometry, not as proof of the on-screen look.
        try
        {
            // An explicit target replaces the view for both measuring and rendering.
            view = target ?? view;

            // Measure and name the file from the target itself.
            Avalonia.Size size = view is Avalonia.Controls.Control control ? control.Bounds.Size : default;

            // Truncation to int would turn a sub-pixel size into a zero-sized bitmap, so anything
            // under 1 unit is refused here.
            if (size.Width < 1 || size.Height < 1)
            {
                Log($"shot {label}: view has no size (window hidden?)");
                return;
            }

            const double scale = 1.0;
            using RenderTargetBitmap bitmap = new(new PixelSize((int)(size.Width * scale), (int)(size.Height * scale)), new Avalonia.Vector(96 * scale, 96 * scale));
            bitmap.Render(view);

            // Only ASCII letters and digits survive: "home/dark 1" becomes "homedark1" and an
            // empty result becomes "x". Labels that differ only in punctuation overwrite each
            // other's file.
            string name = new string(label.Where(char.IsAsciiLetterOrDigit).ToArray());
            string path = Path.Combine(Utils.GetLogPath(""), $"ter-shot-{(name.Length == 0 ? "x" : name)}.png");
            bitmap.Save(path);
            Log($"shot {label} -> {Path.GetFileName(path)}");
        }
        catch (Exception ex)
        {
            // A failed screenshot is only logged. The tour goes on with the next step.
            Log($"shot {label} failed ({ex.GetType().Name}: {ex.Message})");
        }
    }

    // Routes into Galvimex's own log (the process's configured sinks), not Debug.WriteLine.
    private static void Log(string msg) => Logging.SaveLog($"TER tour: {msg}");
}
